/*
 * Turns the argument array into an Options object and returns true only once a valid command was
 * given. A bad command name, a flag with no value after it, a missing command or a help flag all
 * throw into the catch, which prints the help text and returns false.
 */
using System;
using SmartCardTasks;

partial class Program {
  static bool ParseCommandLine(string[] args, out UseSmartCardTasks.Options options) {
    bool validparameters = false;
    options = new UseSmartCardTasks.Options();
    try {
      // Each flag takes the next argument as its value. Unknown arguments are skipped silently,
      // and a repeated flag overwrites the earlier value.
      for (int i = 0; i < args.Length; i++) {
        switch (args[i]) {
          case "-c":
          case "--command":
            i++;
            options.Command = (UseSmartCardTasks.CommandFor)Enum.Parse(typeof(UseSmartCardTasks.CommandFor), args[i],true);
            // Enum.Parse also takes numbers and comma-separated lists; only a single command name,
            // all of which are lower case, selects a command.
            if (!Enum.IsDefined(typeof(UseSmartCardTasks.CommandFor), args[i].ToLower())) {
              throw new Exception();
            }
            validparameters = true;
            break;

          case "-a":
          case "--action":
            i++;
            options.Action = args[i];
            break;
            
          case "-t":
          case "--template":
            i++;
            options.Template = args[i];
            break;

          case "-u":
          case "--ca_url":
            i++;
            options.CaUrl = args[i];
            break;

          case "-i":
          case "--interactive":
            i++;
            // Only "yes", in any letter case, turns interactive mode on; any other value turns it
            // off.
            options.Interactive = args[i].ToLower() == "yes";
            break;

          case "--h":
          case "--help":
            throw new Exception();
        }
      }
      if (!validparameters) {
        throw new Exception();
      }
      return true;
    }
    catch {
    }
    Console.WriteLine(UseSmartCardTasks.Resource.HelpString);
    return false;
  }
}
