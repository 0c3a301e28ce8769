// Stand-in for the SmartCardTasks library, which drives a virtual smart-card reader (a device) and
// enrolls certificates from a certificate authority (a server); neither can be had here. The reader
// is a folder in the store that SMARTCARDTASKS_STORE names (default: SmartCardTasks under the local
// application data). The CA is the local folder that the CA URL names (a path or a file: URL): it
// keeps its own key and self-signed certificate there, and its pending requests.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.X509;
using Mono.Security.X509.Extensions;

namespace SmartCardTasks {

  public enum Status {
    Success,
    ReaderExists,
    NoReader
  }

  public static class Calls {
    const string CurrentVersion = "2";
    const string NoReaderMessage = "no card reader, run card_create first";

    static string Store {
      get {
        return Environment.GetEnvironmentVariable("SMARTCARDTASKS_STORE") ??
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartCardTasks");
      }
    }

    static string Reader {
      get { return Path.Combine(Store, "reader"); }
    }

    public static Status CreateCardReader() {
      if (Directory.Exists(Reader)) {
        return Status.ReaderExists;
      }
      Directory.CreateDirectory(Reader);
      return Status.Success;
    }

    public static Status DeleteCardReader() {
      if (!Directory.Exists(Reader)) {
        return Status.NoReader;
      }
      Directory.Delete(Reader, true);
      return Status.Success;
    }

    // An interactive request is issued at once; any other is left pending at the CA under its next
    // request number, and the reader records where it went.
    public static bool EnrollCertificate(string action, string template, string caUrl, bool interactive, out int requestID, out DateTime expiration, out string message) {
      requestID = 0;
      expiration = DateTime.MinValue;
      message = !Directory.Exists(Reader) ? NoReaderMessage
        : string.IsNullOrEmpty(action) ? "action missing (-a)"
        : string.IsNullOrEmpty(template) ? "template missing (-t)"
        : string.IsNullOrEmpty(caUrl) ? "CA URL missing (-u)" : "";
      if (message.Length > 0) {
        return false;
      }

      string ca = caUrl.StartsWith("file:") ? new Uri(caUrl).LocalPath : Path.GetFullPath(caUrl);
      RSA key = RSA.Create();
      File.WriteAllText(Path.Combine(Reader, action + ".key"), key.ToXmlString(true));
      if (interactive) {
        requestID = -1;
        expiration = Issue(ca, action, template, key);
        return true;
      }

      CaKey(ca);
      string next = Path.Combine(ca, "next");
      requestID = int.Parse(File.ReadAllText(next));
      File.WriteAllText(next, (requestID + 1).ToString());
      File.WriteAllLines(Path.Combine(ca, "requests", requestID.ToString()), new[] { action, template, key.ToXmlString(false) });
      File.WriteAllLines(Path.Combine(Reader, action + ".req"), new[] { ca, requestID.ToString() });
      return true;
    }

    public static bool GetcertificateFromCA(string action, out DateTime expiration, out string message) {
      expiration = DateTime.MinValue;
      string pending = Path.Combine(Reader, action + ".req");
      if (!File.Exists(pending)) {
        message = Directory.Exists(Reader) ? "no certificate request for action " + action : NoReaderMessage;
        return false;
      }

      string[] sent = File.ReadAllLines(pending);
      string request = Path.Combine(sent[0], "requests", sent[1]);
      string[] fields = File.ReadAllLines(request);
      RSA key = RSA.Create();
      key.FromXmlString(fields[2]);
      expiration = Issue(sent[0], fields[0], fields[1], key);
      File.Delete(request);
      File.Delete(pending);
      message = "";
      return true;
    }

    public static void Upgrade() {
      Directory.CreateDirectory(Store);
      File.WriteAllText(Path.Combine(Store, "version"), CurrentVersion);
    }

    // The CA's key, made with its self-signed certificate on first use.
    static RSA CaKey(string ca) {
      RSA key = RSA.Create();
      string keyFile = Path.Combine(ca, "ca.key");
      if (File.Exists(keyFile)) {
        key.FromXmlString(File.ReadAllText(keyFile));
        return key;
      }
      Directory.CreateDirectory(Path.Combine(ca, "requests"));
      File.WriteAllBytes(Path.Combine(ca, "ca.cer"), Sign(key, "CN=SmartCardTasks CA", key));
      File.WriteAllText(Path.Combine(ca, "next"), "1");
      File.WriteAllText(keyFile, key.ToXmlString(true));
      return key;
    }

    static byte[] Sign(RSA caKey, string subject, RSA subjectKey) {
      X509CertificateBuilder builder = new X509CertificateBuilder(3);
      byte[] serial = Guid.NewGuid().ToByteArray();
      serial[0] &= 0x7F;
      builder.SerialNumber = serial;
      builder.IssuerName = "CN=SmartCardTasks CA";
      builder.SubjectName = subject;
      builder.SubjectPublicKey = subjectKey;
      builder.NotBefore = DateTime.UtcNow;
      builder.NotAfter = DateTime.UtcNow.AddYears(1);
      builder.Hash = "SHA256";
      if (subjectKey == caKey) {
        builder.Extensions.Add(new BasicConstraintsExtension { CertificateAuthority = true });
      }
      return builder.Sign(caKey);
    }

    // Signs the action's certificate, the template recorded as its OU, and installs it on the reader.
    static DateTime Issue(string ca, string action, string template, RSA key) {
      byte[] certificate = Sign(CaKey(ca), "CN=" + action + ", OU=" + template, key);
      File.WriteAllBytes(Path.Combine(Reader, action + ".cer"), certificate);
      return new X509Certificate2(certificate).NotAfter;
    }
  }
}
