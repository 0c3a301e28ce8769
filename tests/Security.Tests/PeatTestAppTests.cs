/*
 * Drives the PeatTestApp form end to end from xunit. Each test sets registry values and
 * environment variables, starts the program's entry point on one shared STA thread, and waits for
 * the form to go idle. It then clicks buttons and reads labels and list views through
 * Control.Invoke. The constructor points the working folder and EVENTLOG_STORE at a fresh
 * temporary folder. Dispose closes the form, waits for Main to return, undoes registry changes
 * newest first, clears the environment variables and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using PeatTestApp;
using PeatTestApp.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Runs PeatTestApp as Program starts it, on the stand-ins in stubs/, with the working folder and
    /// the stand-in event store in a temporary folder, and drives the form through its own controls.
    /// </summary>
    public sealed class PeatTestAppTests : IDisposable
    {
        private const string PolicyKey = @"SOFTWARE\Policies\Intel\Intel IPT with PKI";
        private const string EngineKey = @"SOFTWARE\Intel\Intel Authenticate\Engine";
        /// <summary>
        /// The order matters: label text is compared in this order, and the error tests index the
        /// first CSP as [0] and the KSP as [2].
        /// </summary>
        private static readonly string[] Providers = { "Intel IPT CSP - Non-Exportable Keys", "Intel IPT CSP - Exportable Keys", "Intel IPT KSP" };
        /// <summary>
        /// xunit makes a new instance for every test, so each test gets its own random folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Captured before the constructor changes it, so Dispose can move back out of the folder
        /// it deletes.
        /// </summary>
        private readonly string startFolder = Environment.CurrentDirectory;
        private readonly List<Action> restore = new List<Action>();
        /// <summary>
        /// Set on the UI thread once Main returns, meaning the form's message loop has ended.
        /// </summary>
        private readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        private PeatTestApplication form;

        /// <summary>
        /// Mono posts every BackgroundWorker completion to the first thread that ran a message loop,
        /// so each test runs Program.Main on this one thread.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        /// <summary>
        /// A single background STA thread runs queued actions one at a time, forever, so each Main
        /// call starts only after the previous one has returned; IsBackground keeps it from holding
        /// the test host open.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                // GetConsumingEnumerable blocks while the queue is empty and never ends, because
                // nothing calls CompleteAdding.
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public PeatTestAppTests()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            Environment.SetEnvironmentVariable("EVENTLOG_STORE", folder);
        }

        public void Dispose()
        {
            // Closing must finish before the next test starts, or that test's Start would find two
            // open forms and fail at Single.
            if (form != null)
            {
                form.Invoke((Action)form.Close);
                closed.Wait();
            }
            // Undo runs newest first. Example: if the key was missing, the first SetRegistry
            // records a subtree delete and a second one on the same key records a rewrite;
            // reversed, the rewrite runs before the delete.
            restore.Reverse();
            restore.ForEach(action => action());
            Environment.CurrentDirectory = startFolder;
            // Every variable a test may set is cleared, whether or not this test set it.
            foreach (string name in new[] { "EVENTLOG_STORE", "WINCRYPT_NO_PROVIDERS", "WINCRYPT_EPID_GROUP_ID" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Sets (or, for null, deletes) a value in Mono's registry, and puts back what was there at the end.
        /// </summary>
        private void SetRegistry(string key, string name, object value)
        {
            // When the loop ends, created holds the highest missing ancestor of key, or null if
            // key already exists.
            string created = null;
            // Walks up one level at a time. Example: for A\B\C where only A exists, it visits
            // A\B\C (missing), then A\B (missing), then stops at A, so created is A\B.
            for (string k = key; k != null && Registry.LocalMachine.OpenSubKey(k) == null; k = k.Contains('\\') ? k.Substring(0, k.LastIndexOf('\\')) : null)
            {
                created = k;
            }
            // The old value is read before writing; an absent value reads as null, so restoring it
            // deletes the value again.
            object old = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, name, null);
            // If any level was created, the undo deletes that whole subtree, which also removes
            // the value; otherwise it writes the old value back.
            restore.Add(created != null ? () => Registry.LocalMachine.DeleteSubKeyTree(created) : (Action)(() => WriteRegistry(key, name, old)));
            WriteRegistry(key, name, value);
        }

        private static void WriteRegistry(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                if (value == null)
                {
                    // Passing false to DeleteValue means deleting an absent value does nothing
                    // instead of throwing.
                    k.DeleteValue(name, false);
                }
                else
                {
                    // The registry kind follows the CLR type: the int 0 in the pin-protection test
                    // is stored as a DWORD, and strings as string values.
                    k.SetValue(name, value);
                }
            }
        }

        private static T Wait<T>(Func<T> read)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds. false, null and 0 all count as
            // not ready, so callers wait for a value that is true or non-null.
            for (int i = 0; i < 300; i++)
            {
                T value = read();
                if (!EqualityComparer<T>.Default.Equals(value, default(T)))
                {
                    return value;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException();
        }

        private void Start()
        {
            // The message loop goes idle once Load has run and the rows that it posted are in.
            ManualResetEventSlim idle = new ManualResetEventSlim();
            EventHandler onIdle = (sender, e) => idle.Set();
            UiThread.Add(() =>
            {
                // Subscribed on the UI thread before Main runs, so the first idle after Load is
                // caught.
                Application.Idle += onIdle;
                typeof(PeatTestApplication).Assembly.EntryPoint.Invoke(null, null);
                // Runs only after Main returns, which happens when Dispose closes the form.
                closed.Set();
            });
            Assert.True(idle.Wait(TimeSpan.FromSeconds(30)));
            Application.Idle -= onIdle;
            // Exactly one PeatTestApplication must be open; a form left from an earlier test would
            // make Single throw.
            form = Application.OpenForms.OfType<PeatTestApplication>().Single();
            // An empty Invoke waits until the UI thread has processed everything posted before it,
            // so later reads see those updates.
            form.Invoke((Action)(() => { }));
        }

        private T OnForm<T>(Func<T> read)
        {
            return (T)form.Invoke(read);
        }

        /// <summary>
        /// Searches only the form's direct children by Name; a control nested in a container gives
        /// null.
        /// </summary>
        private Control Find(string name)
        {
            return form.Controls[name];
        }

        private string[] Rows(string list)
        {
            // Each item is flattened into its subitem texts joined by "|", and the first subitem
            // is the item's own text; an item "a" with subitems "b" and "c" becomes "a|b|c".
            return OnForm(() => ((ListView)Find(list)).Items.Cast<ListViewItem>().Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))).ToArray());
        }

        /// <summary>
        /// Clicks a test button and waits until the worker's completion handler has run.
        /// </summary>
        private string RunTest(string button)
        {
            form.Invoke((Action)(() => ((Button)Find(button)).PerformClick()));
            // The progress bar's visibility is the done signal; the bool is false by default, so
            // Wait polls until it becomes true.
            Wait(() => OnForm(() => !Find("TestProgressBar").Visible));
            // Flushes whatever the completion handler posted before StatusLabel is read.
            form.Invoke((Action)(() => { }));
            return OnForm(() => Find("StatusLabel").Text);
        }

        [Fact]
        public void Start_ListsTheProvidersWithTheirVersions()
        {
            Start();
            string providers = OnForm(() => Find("csp1Label").Text);
            // Each provider contributes its name, CspVersion, a version and a newline: the KSP
            // gets 3.1, and the two CSPs get 2, VersionSeparator, 1.
            Assert.Equal(string.Join("", Providers.Select(p => p + Resources.CspVersion + (p.Contains("KSP") ? "3.1" : "2" + Resources.VersionSeparator + "1") + "\n")), providers);
            Assert.StartsWith("Intel(R) IPT with PKI Validation Tool" + Resources.Version, OnForm(() => form.Text));
            Assert.True(OnForm(() => Find("PeatTestButton").Enabled && Find("TrueCoveButton").Visible && Find("EkaeButton").Enabled));
        }

        [Fact]
        public void Start_WithNoProviders_ShowsNoCspInRedAndDisablesTheTests()
        {
            // Set before Start so the provider lookup at load sees none.
            Environment.SetEnvironmentVariable("WINCRYPT_NO_PROVIDERS", "1");
            Start();
            Assert.Equal(Resources.NoCspDetected, OnForm(() => Find("csp1Label").Text));
            Assert.Equal(Color.Red, OnForm(() => Find("csp1Label").ForeColor));
            Assert.False(OnForm(() => Find("PeatTestButton").Enabled || Find("TrueCoveButton").Enabled || Find("EkaeButton").Enabled || Find("btnMfa").Enabled));
        }

        [Fact]
        public void OperationLog_GoesIntoTheListNewestFirstAndIntoLogTxt()
        {
            // Deleting AppletPath makes the not-installed error the newest row.
            SetRegistry(EngineKey, "AppletPath", null);
            Start();
            string[] rows = Rows("listView_opLogLocal");
            Assert.EndsWith(Resources.ErrorMFANotInstalled, rows[0]);
            Assert.Contains(Resources.StartAppMessage + Resources.Version, rows[1]);
            // log.txt in the working folder lists oldest first, so it must equal the newest-first
            // list reversed, line for line.
            Assert.Equal(Enumerable.Reverse(rows), File.ReadAllLines(Path.Combine(folder, "log.txt")));
        }

        [Fact]
        public void RegistryPolicy_PinProtectionOff_HidesTheProtectedPinButton()
        {
            SetRegistry(PolicyKey, "EnablePinProtection", 0);
            Start();
            Assert.False(OnForm(() => Find("TrueCoveButton").Visible));
        }

        [Theory]
        [InlineData("applet.bin", "policy-1", true, "")]
        [InlineData(null, "policy-1", false, "NotInstalled")]
        [InlineData("applet.bin", null, false, "NotIntegrated")]
        public void RegistryPolicy_DecidesTheMfaButton(string appletPath, string mfaPolicyId, bool enabled, string suffix)
        {
            SetRegistry(EngineKey, "AppletPath", appletPath);
            SetRegistry(PolicyKey, "MFAPolicyID", mfaPolicyId);
            Start();
            Assert.Equal(enabled, OnForm(() => Find("btnMfa").Enabled));
            Assert.Equal(Resources.MFATestTitle + Resources.ResourceManager.GetString(suffix), OnForm(() => Find("btnMfa").Text));
            if (!enabled)
            {
                Assert.EndsWith(Resources.ResourceManager.GetString("ErrorMFA" + suffix), Rows("listView_opLogLocal")[0]);
            }
        }

        [Theory]
        [InlineData("PeatTestButton", "PeatCSPMessage")]
        [InlineData("TrueCoveButton", "PeatPTDMessage")]
        [InlineData("EkaeButton", "PeatEKAEMessage")]
        [InlineData("btnMfa", "PeatMFAMessage")]
        public void Test_PassesOverEveryProvider(string button, string message)
        {
            SetRegistry(EngineKey, "AppletPath", "applet.bin");
            SetRegistry(PolicyKey, "MFAPolicyID", "policy-1");
            Environment.SetEnvironmentVariable("WINCRYPT_EPID_GROUP_ID", "4321");
            Start();
            Assert.Equal(Resources.ResourceManager.GetString(message) + Resources.TestPassed, RunTest(button));
            Assert.Equal(Color.Green, OnForm(() => Find("StatusLabel").ForeColor));
            string[] log = Rows("listView_opLogLocal");
            Assert.All(Providers, provider => Assert.Contains(log, row => row.EndsWith("Testing provider: " + provider)));
            // Only the EKAE test logs the group id, once per provider, which gives 3.
            Assert.Equal(message == "PeatEKAEMessage" ? 3 : 0, log.Count(row => row.EndsWith("EPID Group ID is: 4321")));
        }

        [Fact]
        public void EventLogView_ShowsTheEventsSinceTheClickNewestOnTop()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Intel-IPT with PKI-Crypto"));
            // A line is an ISO timestamp, source, level and message separated by tabs. This event
            // is a minute before the click, so the view must leave it out.
            File.WriteAllText(Path.Combine(folder, "Intel-IPT with PKI-Crypto", "Audit"), DateTime.UtcNow.AddMinutes(-1).ToString("o") + "\tIntel-IPT with PKI-Crypto\tInformation\tbefore the click\n");
            Start();
            RunTest("PeatTestButton");
            string[] rows = Rows("listView_EventLog");
            // Nine events come from the test run alone, with the KSP delete newest on top and the
            // non-exportable CSP create oldest at the bottom.
            Assert.Equal(9, rows.Length);
            Assert.StartsWith("Intel-IPT with PKI-Crypto/Audit|", rows[0]);
            Assert.EndsWith("Key deleted: container " + form.PszContainer + ", provider Intel IPT KSP", rows[0]);
            Assert.EndsWith("Key created: container " + form.PszContainer + ", provider Intel IPT CSP - Non-Exportable Keys", rows[8]);
        }

        [Fact]
        public void Export_WritesTheOperationLogAndTheEventsOfTheLastTest()
        {
            string file = Path.Combine(folder, "export.log");
            Start();
            RunTest("PeatTestButton");
            // BeginInvoke is used because the click opens a modal Save As dialog; Invoke would not
            // return until the dialog closed, and the test thread would block.
            form.BeginInvoke((Action)(() => ((Button)Find("btnExport")).PerformClick()));
            Form dialog = Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Save As"));
            dialog.Invoke((Action)(() =>
            {
                // The file-name box is found by its default name prefix and replaced with the full
                // path.
                dialog.Controls.OfType<ComboBox>().First(box => box.Text.StartsWith("IPTwPKI_ValTool_")).Text = file;
                dialog.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
            }));
            // Waits until the file ends with EventLogEnd and a newline, which shows the write has
            // finished; returning null keeps Wait polling.
            string text = Wait(() => File.Exists(file) && File.ReadAllText(file).EndsWith(Resources.EventLogEnd + "\n") ? File.ReadAllText(file) : null);

            // The expected head is LogFileStart, the operation rows oldest first, LogFileEnd, two
            // blank lines and EventLogStart, joined by newlines; the final empty string makes it
            // end with a newline.
            string log = string.Join("\n", new[] { Resources.LogFileStart }.Concat(Enumerable.Reverse(Rows("listView_opLogLocal"))).Concat(new[] { Resources.LogFileEnd, "", "", Resources.EventLogStart, "" }));
            Assert.StartsWith(log, text);
            string[] events = text.Substring(log.Length).Split('\n');
            // The 11 parts are the 9 events at indices 0 to 8, EventLogEnd at 9, and an empty
            // string after the trailing newline at 10.
            Assert.Equal(11, events.Length);
            Assert.EndsWith("\tIntel-IPT with PKI-Crypto/Audit\tInformation\tKey deleted: container " + form.PszContainer + ", provider Intel IPT KSP", events[0]);
            Assert.Equal(Resources.EventLogEnd, events[9]);
        }

        [Fact]
        public void ErrorPath_ProviderThatCannotBeOpened_FailsWithTheLastErrorName()
        {
            Start();
            // Set after Start, so the form loads with providers and the button enabled, and only
            // the test's own CryptAcquireContext call fails.
            Environment.SetEnvironmentVariable("WINCRYPT_NO_PROVIDERS", "1");
            Assert.Equal(Resources.PeatCSPMessage + Resources.TestFailed, RunTest("PeatTestButton"));
            Assert.Equal(Color.Red, OnForm(() => Find("StatusLabel").ForeColor));
            Assert.Contains(Rows("listView_opLogLocal"), row => row.EndsWith(Resources.ErrorLastError + Providers[0] + " " + Resources.CryptAcquireContext + Resources.ColonSpace + "NTE_KEYSET_NOT_DEF"));
        }

        [Fact]
        public void ErrorPath_AttestationNotOfTheExpectedStructure_FailsTheAttestationTest()
        {
            // A group id that the EKAE parse rejects; the exception row is the second newest.
            Environment.SetEnvironmentVariable("WINCRYPT_EPID_GROUP_ID", "1099511627776");
            Start();
            Assert.Equal(Resources.PeatEKAEMessage + Resources.TestFailed, RunTest("EkaeButton"));
            Assert.EndsWith(Resources.ErrorException + "Error parsing EKAE structure.", Rows("listView_opLogLocal")[1]);
        }

        [Fact]
        public void ErrorPath_KeyNameThatAlreadyExists_FailsTheCngTest()
        {
            Start();
            SafeNCryptProviderHandle provider;
            SafeNCryptKeyHandle key;
            CryptoCNG.NCryptOpenStorageProvider(out provider, Providers[2], 0);
            // A key is created on the KSP under the container name the form will use, so the
            // form's own create call hits an existing name.
            CryptoCNG.NCryptCreatePersistedKey(provider, out key, "RSA", form.PszContainer, CryptoCNG.KeyTypeFlags.NONE, CryptoCNG.KeyCreationFlags.NONE);
            Assert.Equal(Resources.PeatCSPMessage + Resources.TestFailed, RunTest("PeatTestButton"));
            // The status is written through the enum's ToString, which for a value with no named
            // member prints its decimal number.
            Assert.EndsWith("NCryptCreatePersistedKey error : " + (CryptoCNG.SecurityStatus)0x8009000F, Rows("listView_opLogLocal")[1]);
            CryptoCNG.NCryptDeleteKey(key, 0);
        }
    }
}
