/*
 * Console entry point: it checks the Authenticode signature of SmartCardTasks.dll next to the
 * executable, parses the command line and runs the chosen command. Each command method calls one
 * Calls method and prints the outcome. Only create_cert and get_cert use the parsed Action,
 * Template, CaUrl and Interactive values.
 */
using System;

using SmartCardTasks;
using Intel.SBA.Security.Authenticode;

partial class Program {

  static void CreateCertificate(string ca_url,string action_name, string template_name,bool interactive) {
    Console.WriteLine("call with create cert.");
    string message;
    DateTime expiration;
    int requestID;

    // On success, a requestID of -1 is reported as a certificate created and installed at once,
    // with its expiration; any other ID is printed as a submitted request.
    if (Calls.EnrollCertificate(action_name,template_name,ca_url,interactive,out requestID, out expiration, out message)) {
      if (requestID == -1) {
        Console.WriteLine("certificate created and installed , expiration date " + expiration.ToString());
      }
      else {
        Console.WriteLine("certificate request submimted\nID: " + requestID);
      }
    }
    else {
      Console.WriteLine(message);
    }
  }

  static void GetCertificate(string action_name) {
    Console.WriteLine("call with get_cert.");
    string message;
    DateTime expiration;

    if (Calls.GetcertificateFromCA(action_name,out expiration, out message)) {
      // A successful call with an empty message is reported as an installed certificate; a
      // successful call with a message prints only that message.
      if (string.IsNullOrEmpty(message)) {
        Console.WriteLine("certificate installed , expiration date " + expiration.ToString());
      }
      else {
        Console.WriteLine(message);    
      }
    }
    else {
      Console.WriteLine(message);
    }      
  }

  static void CardCreate() {
    Console.WriteLine("call with card_create.");
    Status status = Calls.CreateCardReader();
    Console.WriteLine("result : " + status.ToString());
  }

  static void CardRemove() {
    Console.WriteLine("call with card_remove.");
    Status status = Calls.DeleteCardReader();
    Console.WriteLine("result : " + status.ToString());
  }

  static void Upgrade() {
    Console.WriteLine("call Upgrade");
    Calls.Upgrade();
    Console.WriteLine("Upgrade end");
  }
  
  static void Main(string[] args) {
    string fn = AppDomain.CurrentDomain.BaseDirectory + "SmartCardTasks.dll";
    // The signature check runs before the arguments are parsed, so when it returns false no
    // command runs and no help text is printed.
    bool valid = Authenticode.VerifyFileTrust(fn);
    if (!valid) {
      Console.WriteLine("reinstall product SmartCardTasks.dll missing");
      return;
    }

    UseSmartCardTasks.Options options;
    if (ParseCommandLine(args,out options) == true) {
      // No default branch is needed, since ParseCommandLine returns true only after matching a
      // command name defined in CommandFor.
      switch (options.Command) {
        case UseSmartCardTasks.CommandFor.create_cert:
          CreateCertificate(options.CaUrl,options.Action,options.Template,options.Interactive);
          break;

        case UseSmartCardTasks.CommandFor.get_cert:
          GetCertificate(options.Action);
          break;
        case UseSmartCardTasks.CommandFor.card_create:
          CardCreate();
          break;
        case UseSmartCardTasks.CommandFor.card_remove:
          CardRemove();
          break;
        case UseSmartCardTasks.CommandFor.upgrade:
          Upgrade();
          break;
      }
    }
  }
}
