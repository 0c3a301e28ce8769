/*
 * Runs UseSmartCardTasks.exe as a child mono process with SMARTCARDTASKS_STORE set to a per-test
 * folder, captures its standard output, and checks that text and the files it leaves. Each test
 * starts empty, so card_create must run before any certificate command, and the order of commands
 * within a test builds the state that later commands see, such as request ids and pending
 * requests. Dispose removes the folder with the store and CA inside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Security.Tests {

  /// <summary>
  /// Runs the built UseSmartCardTasks.exe under mono as a user would, with the stand-in's store and
  /// CA folder in a temporary folder.
  /// </summary>
  public sealed class UseSmartCardTasksTests : IDisposable {
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public UseSmartCardTasksTests() {
      Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// The store folder does not exist until a command creates it, which the help and missing-dll
    /// tests use to show that nothing ran.
    /// </summary>
    string Store {
      get { return Path.Combine(folder, "store"); }
    }

    string Run(params string[] args) {
      return RunIn(AppDomain.CurrentDomain.BaseDirectory, args);
    }

    string RunIn(string directory, params string[] args) {
      ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(directory, "UseSmartCardTasks.exe") + "\" " + string.Join(" ", args)) {
        UseShellExecute = false,
        RedirectStandardOutput = true
      };
      // The variable is set only for the child process, not for the test process.
      start.EnvironmentVariables["SMARTCARDTASKS_STORE"] = Store;
      using (Process process = Process.Start(start)) {
        // Output is read to the end before WaitForExit; otherwise a full output pipe could block
        // the child while the test waits for it to exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
      }
    }

    public void Dispose() {
      Directory.Delete(folder, true);
    }

    [Fact]
    public void CardCreate_MakesTheReaderOnce() {
      Assert.Contains("result : Success", Run("-c", "card_create"));
      Assert.Contains("result : ReaderExists", Run("-c", "card_create"));
    }

    [Fact]
    public void CardRemove_RemovesTheReaderAndItsCertificates() {
      Run("-c", "card_create");
      Run("-c", "create_cert", "-a", "vpn", "-t", "User", "-u", Path.Combine(folder, "ca"), "-i", "yes");
      Assert.Contains("result : Success", Run("-c", "card_remove"));
      Assert.Contains("result : NoReader", Run("-c", "card_remove"));
      Assert.Contains("no card reader", Run("-c", "create_cert", "-a", "vpn", "-t", "User", "-u", Path.Combine(folder, "ca")));
    }

    [Fact]
    public void CreateCertInteractive_InstallsACertificateSignedByTheCa() {
      Run("-c", "card_create");
      // The CA is given as a file URI here and as a plain path in other tests. The expected expiry
      // is one year from now in short date form, written in the test's own culture.
      string output = Run("-c", "create_cert", "-a", "vpn", "-t", "User", "-u", new Uri(Path.Combine(folder, "ca")).AbsoluteUri, "-i", "yes");
      Assert.Contains("certificate created and installed , expiration date " + DateTime.Now.AddYears(1).ToString("d"), output);
      // An installed certificate lands at store/reader/<action>.cer.
      var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(Path.Combine(Store, "reader", "vpn.cer"));
      Assert.Contains("CN=vpn", certificate.Subject);
      Assert.Contains("OU=User", certificate.Subject);
      Assert.Equal("CN=SmartCardTasks CA", certificate.Issuer);
    }

    [Fact]
    public void CreateCertNotInteractive_LeavesARequestThatGetCertCollects() {
      string ca = Path.Combine(folder, "ca");
      Run("-c", "card_create");
      // Without "-i yes", a request is left pending, and ids run from 1 in order: wifi gets 1,
      // then vpn gets 2.
      Assert.Contains("certificate request submimted\nID: 1", Run("-c", "create_cert", "-a", "wifi", "-t", "Machine", "-u", ca));
      Assert.Contains("ID: 2", Run("-c", "create_cert", "-a", "vpn", "-t", "User", "-u", ca, "-i", "no"));
      Assert.False(File.Exists(Path.Combine(Store, "reader", "wifi.cer")));

      // get_cert installs the pending wifi request and consumes it, so asking again finds none.
      Assert.Contains("certificate installed , expiration date ", Run("-c", "get_cert", "-a", "wifi"));
      Assert.True(File.Exists(Path.Combine(Store, "reader", "wifi.cer")));
      Assert.Contains("no certificate request for action wifi", Run("-c", "get_cert", "-a", "wifi"));
    }

    [Fact]
    public void CreateCert_WithoutATemplate_SaysWhatIsMissing() {
      Run("-c", "card_create");
      Assert.Contains("template missing", Run("-c", "create_cert", "-a", "vpn", "-u", Path.Combine(folder, "ca")));
    }

    [Fact]
    public void GetCert_ForAnActionWithNoRequest_SaysSo() {
      Run("-c", "card_create");
      Assert.Contains("no certificate request for action mail", Run("-c", "get_cert", "-a", "mail"));
    }

    [Fact]
    public void Upgrade_MarksTheStoreWithTheCurrentVersion() {
      Assert.Contains("Upgrade end", Run("-c", "upgrade"));
      // The version file holds exactly "2", with no trailing newline.
      Assert.Equal("2", File.ReadAllText(Path.Combine(Store, "version")));
    }

    [Theory]
    [InlineData()]
    [InlineData("-c", "format_card")]
    [InlineData("-c", "card_create", "-a")]
    [InlineData("-c", "card_create", "--help")]
    public void Help_IsPrintedAndNothingRuns(params string[] args) {
      string output = Run(args);
      Assert.StartsWith("Usage: UseSmartCardTasks -c COMMAND", output);
      Assert.DoesNotContain("call with", output);
      Assert.False(Directory.Exists(Store));
    }

    [Fact]
    public void Start_WithoutSmartCardTasksDll_AsksForAReinstall() {
      string bare = Path.Combine(folder, "bare");
      Directory.CreateDirectory(bare);
      // Only the exe and Authenticode.dll are copied, so SmartCardTasks.dll is absent when the exe
      // runs from this folder.
      foreach (string file in new[] { "UseSmartCardTasks.exe", "Authenticode.dll" }) {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(bare, file));
      }
      // The whole output must match exactly, including its single trailing newline.
      Assert.Equal("reinstall product SmartCardTasks.dll missing\n", RunIn(bare, "-c", "card_create"));
      Assert.False(Directory.Exists(Store));
    }
  }
}
