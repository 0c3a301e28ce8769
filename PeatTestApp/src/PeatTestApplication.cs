/*
 * Windows Forms tool that finds the vendor CSPs and CNG key storage providers on the machine and
 * runs a key generation, signing and optional attestation test against each one. At load, FormLoad
 * probes the two named CSPs and the CNG provider list, fills _providersToTest and the provider
 * label, then reads registry policy to decide which test buttons can be used. A button click
 * disables the buttons, records the chosen test in testToRun and hands a TestArgs to a
 * BackgroundWorker. The worker runs ExecuteCSPTest or ExecuteCNGTest for each provider and stops
 * at the first failure. On completion, the UI thread restores the buttons, shows pass or fail, and
 * pulls Windows event log records created since lastRun. LogMessage is static and is called from
 * both threads: it appends to log.txt and queues list updates onto the UI thread with BeginInvoke.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using Microsoft.Win32.SafeHandles;
using PeatTestApp.Properties;

namespace PeatTestApp
{
    /// <summary>
    /// Single form holding both the UI and the test logic. Provider calls go through the Crypto and
    /// CryptoCNG interop classes, with test state kept partly in instance fields and partly in
    /// static fields.
    /// </summary>
    public class PeatTestApplication : BaseForm
    {
        #region Data
        /// <summary>
        /// Relative path, so log.txt is written in the process's current working directory.
        /// LogMessage opens and closes it for every message.
        /// </summary>
        private const string LogFileName = "log.txt";
        /// <summary>
        /// Key spec passed to CryptGenKey, CryptSignHash and CryptGetUserKey. The three calls must
        /// use the same value so that signing and attestation address the key pair just generated.
        /// </summary>
        private const uint DwKeySpec = 2;
        private const string PEAT_LOG_PATH = "Intel-IPT with PKI-Crypto";
        private readonly BackgroundWorker _workerThread;
        private readonly List<ProviderItem> _providersToTest;
        /// <summary>
        /// Native window handle as raw bytes: 8 bytes long in a 64-bit process and 4 in a 32-bit
        /// one. FormLoad sets it, and it is later passed as the CNG "HWND Handle" property value,
        /// so FormLoad must run before any CNG test.
        /// </summary>
        private byte[] _hWnd;
        /// <summary>
        /// Static copy of listView_opLogLocal so the static LogMessage can reach it. It stays null
        /// until the constructor runs, and until then LogMessage writes only to the file.
        /// </summary>
        private static ListView listView_opLog = null;
        /// <summary>
        /// One GUID-suffixed container name per form instance, reused by every test run. Each test
        /// removes its key afterwards so the next CryptNewkeyset or NCryptCreatePersistedKey under
        /// this same name does not find an existing container.
        /// </summary>
        internal readonly string PszContainer = "TestContainer_"+Guid.NewGuid();
        /// <summary>
        /// Fonts swapped onto the action buttons to show their state: regular when enabled, italic
        /// when disabled.
        /// </summary>
        readonly Font fontEnabled = new Font("Tahoma", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
        readonly Font fontDisabled = new Font("Tahoma", 8.25f, FontStyle.Italic, GraphicsUnit.Point, 0);
        
        
        /// <summary>
        /// Set by RunTest and read in WorkerThreadRunWorkerCompleted to choose the status text,
        /// which then resets it to NoTest.
        /// </summary>
        private static TestArgs.TestsToRun testToRun = TestArgs.TestsToRun.NoTest;
        /// <summary>
        /// Cached outcome of DetermineIfPtdIsEnabled. The worker thread reads it to pick key
        /// protection settings. The completion handler uses it to restore btnMfa, because
        /// SetButtonsEnabled(true) enables that button unconditionally.
        /// </summary>
        private static bool mfaEnabled = false;
        /// <summary>
        /// Holds the start of today until the first test. Each test click sets it to the click
        /// time, so event log reads and exports then cover only records from that moment on.
        /// </summary>
        private static DateTime lastRun = DateTime.Today;
        
        /// <summary>
        /// Toggles all five action buttons together, btnMfa included. Callers that must keep btnMfa
        /// disabled have to set it again afterwards.
        /// </summary>
        void SetButtonsEnabled(bool flag)
        {
            PeatTestButton.Enabled = TrueCoveButton.Enabled = EkaeButton.Enabled = btnMfa.Enabled = btnExport.Enabled = flag;
        }

        /// <summary>
        /// Applies one font to the same five buttons so their look matches the enabled state set by
        /// SetButtonsEnabled.
        /// </summary>
        void SetButtonsFont(Font font)
        {
            PeatTestButton.Font = TrueCoveButton.Font = EkaeButton.Font = btnMfa.Font = btnExport.Font = font;
        }
        #endregion

        /// <summary>
        /// Selects which API a provider is driven through; ExecuteTest dispatches on it.
        /// </summary>
        public enum ProviderType
        {
            CSP,
            CNG
        }

        /// <summary>
        /// Entry of _providersToTest: the provider name plus the API used to open it.
        /// </summary>
        public class ProviderItem
        {
            public ProviderType _type;
            public string _name;
        }
        /// <summary>
        /// Wires the worker's events once, so RunTest reuses this single BackgroundWorker for every
        /// test. It also points the static log list at this form's list view.
        /// </summary>
        public PeatTestApplication()
        {
            InitializeComponent();
            _workerThread = new BackgroundWorker();
            _workerThread.DoWork += WorkerThreadDoWork;
            _workerThread.RunWorkerCompleted += WorkerThreadRunWorkerCompleted;
            _providersToTest = new List<ProviderItem>();
            listView_opLog = this.listView_opLogLocal;
        }

        #region Events

        /// <summary>
        /// Order matters here. The handle bytes and the client window parameter are set before
        /// probing providers, and DetermineIfPtdIsEnabled runs only when at least one provider was
        /// found.
        /// </summary>
        private void FormLoad(object sender, EventArgs e)
        {
            if (Environment.Is64BitProcess)
            {
                // Reading Handle creates the window handle if it does not exist yet. The byte
                // width follows the pointer size of the process.
                _hWnd = BitConverter.GetBytes(Handle.ToInt64());
            }
            else
            {
                _hWnd = BitConverter.GetBytes(Handle.ToInt32());
            }

            // Sets the HwndParent Cookie (PP_CLIENT_HWND)
            Crypto.CryptSetProvParam(IntPtr.Zero, 1, _hWnd, 0);

            // The window title and the first log line both carry the product version.
            string appLabel = Resources.Version + Application.ProductVersion;
            Text += appLabel;
            LogMessage(Resources.StartAppMessage + appLabel);
            

            // A blank StatusLabel hides lbl_lastTest until a test has produced a result.
            StatusLabel.Text = "";
            csp1Label.Text = "";
            StringBuilder sb = new StringBuilder("");
            lbl_lastTest.Visible = !String.IsNullOrEmpty(StatusLabel.Text);

            string data;
            string version;

            //Non-Exportable
            if (GetProvParamData(out data, out version, TestConstants.intelEnhancedProviderName))
            {
                _providersToTest.Add(new ProviderItem { _type = ProviderType.CSP, _name = TestConstants.intelEnhancedProviderName });

                csp1Label.Text += data + Resources.CspVersion + version;
                csp1Label.Text += "\n";
            }

            //Exportable
            if (GetProvParamData(out data, out version, TestConstants.intelSecureProviderName))
            {
                _providersToTest.Add(new ProviderItem { _type = ProviderType.CSP, _name = TestConstants.intelSecureProviderName });

                csp1Label.Text += data + Resources.CspVersion + version;
                csp1Label.Text += "\n";
            }

            // Get CNG
            List<String> cngProviders = CryptoCNG.GetIntelCngProviders();

            // Every CNG provider is added to the test list even if its version query fails; in
            // that case its label line simply has no version suffix. These lines follow the CSP
            // lines in the label.
            foreach (string cngProv in cngProviders)
            {
                _providersToTest.Add(new ProviderItem { _type = ProviderType.CNG, _name = cngProv });

                string cngVersion;
                sb.Append(cngProv);
                if (GetKSPVersion(cngProv, out cngVersion)) 
                {
                    sb.Append(Resources.CspVersion + cngVersion);
                }
                sb.AppendLine();
            }

            csp1Label.Text += sb.ToString();


            // With no provider found, the test buttons are disabled and bold red text is shown.
            // btnExport stays enabled so logs can still be saved. The event log view is filled
            // from lastRun, which is still the start of today.
            if (_providersToTest.Count == 0)
            {
                csp1Label.Text = Resources.NoCspDetected;
                PeatTestButton.Enabled = TrueCoveButton.Enabled = EkaeButton.Enabled = btnMfa.Enabled = mfaEnabled = false;
                PeatTestButton.Font = TrueCoveButton.Font = EkaeButton.Font = btnMfa.Font = fontDisabled;
                StatusLabel.ForeColor = csp1Label.ForeColor = Color.Red;
                csp1Label.Font = new Font("Tahoma", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
                lbl_lastTest.Visible = !String.IsNullOrEmpty(StatusLabel.Text);
                LogMessage(Resources.NoCspDetected);
                UpdateEventLogView();
                return;
            }
            DetermineIfPtdIsEnabled();
        }

        /// <summary>
        /// Reads policy and install markers from HKLM to set TrueCoveButton's visibility and
        /// btnMfa's state, text and font.
        /// </summary>
        private void DetermineIfPtdIsEnabled()
        {
            Object ptdEnable;
            try {
                // GetValue returns the default 1 when the value is missing, but null when the key
                // is missing. A null key makes the cast throw; the exception is caught and logged,
                // and the button stays visible. A value that is not an integer also throws at the
                // cast.
                ptdEnable = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Intel\Intel IPT with PKI", "EnablePinProtection", 1);
                if ((int)ptdEnable == 0)
                {
                    TrueCoveButton.Visible = false;
                }
            } catch (Exception) {
                LogMessage(Resources.ErrorRegPTD);
            }
            bool authenticateInstalled = false;
            bool authenticateIntegrated = false;
            try {
                // A missing key gives null, so Length throws into the outer catch and
                // authenticateInstalled stays false. An empty path also counts as not installed.
                string authenticatePath = (String)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Intel\Intel Authenticate\Engine", "AppletPath", string.Empty);
                authenticateInstalled = authenticatePath.Length > 0;
                if (authenticateInstalled) {
                    try {
                        // Read only when the applet path is present. A non-empty policy ID is what
                        // marks integration.
                        string mfaPolicyId = (String)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Intel\Intel IPT with PKI", "MFAPolicyID", string.Empty);
                        authenticateIntegrated = mfaPolicyId.Length > 0;
                    }
                    catch(Exception) {
                        LogMessage("Failed reading registry value.");
                    }
                }
            } catch (Exception) {
                LogMessage("Failed reading registry value.");
            }
            // There are three outcomes. Installed and integrated enables the button. Installed but
            // not integrated, or not installed at all, disables it and adds a matching suffix and
            // log line.
            if (authenticateInstalled && authenticateIntegrated)
            {
                btnMfa.Enabled = true;
                btnMfa.Text = Resources.MFATestTitle;
                btnMfa.Font = fontEnabled;            
            }
            else {
                btnMfa.Enabled = false;
                if (authenticateInstalled)
                {
                    LogMessage(Resources.ErrorMFANotIntegrated);
                    btnMfa.Text = Resources.MFATestTitle + Resources.NotIntegrated;
                }
                else
                {
                    btnMfa.Text = Resources.MFATestTitle + Resources.NotInstalled;
                    LogMessage(Resources.ErrorMFANotInstalled);
                }
                btnMfa.Font = fontDisabled;
            }
            // Copied after the button state is settled, so the worker thread and the completion
            // handler act on the same decision.
            mfaEnabled = btnMfa.Enabled;
        }

        /// <summary>
        /// Opens the CSP with a verify context, so no key container is needed. It reads the
        /// provider name with a size call followed by a data call, then reads the version. A failed
        /// API call returns false without logging, while exceptions are logged. The buffer and the
        /// context are released in finally on every path.
        /// </summary>
        internal bool GetProvParamData(out string name, out string version, string provider)
        {
            IntPtr pbData = IntPtr.Zero;
            IntPtr hCsp = IntPtr.Zero;
            name = "";
            version = "";

            try
            {
                bool fSuccess = Crypto.CryptAcquireContext(
                    out hCsp,
                    null,
                    provider,
                    TestConstants.providerType, // PROV_RSA_AES
                    TestConstants.CryptVerifyContext);
                if (!fSuccess)
                {
                    return false;
                }

                // The first call passes a null buffer and only reports the required size in
                // pdwBuffer.
                uint pdwBuffer = 0;
                fSuccess = Crypto.CryptGetProvParam(
                    hCsp,
                    TestConstants.PpName,
                    IntPtr.Zero,
                    ref pdwBuffer,
                    0);
                if (!fSuccess)
                {
                    return false;
                }

                pbData = Marshal.AllocHGlobal((int)pdwBuffer);
                fSuccess = Crypto.CryptGetProvParam(
                    hCsp,
                    TestConstants.PpName,
                    pbData,
                    ref pdwBuffer,
                    0);
                if (!fSuccess)
                {
                    return false;
                }

                name = Marshal.PtrToStringAnsi(pbData);

                // The version is a 4-byte value, read into the same buffer that held the name.
                pdwBuffer = 4;
                fSuccess = Crypto.CryptGetProvParam(
                    hCsp,
                    TestConstants.PpVersion,
                    pbData,
                    ref pdwBuffer,
                    0);
                if (!fSuccess)
                {
                    return false;
                }
                // The two bytes within each 16-bit half are swapped, and the string lists the low
                // half first. Example: dwVersion 0x02000100 has low half 0x0100, which swaps to 1,
                // and high half 0x0200, which swaps to 2, so version is 1, the separator, then 2.
                uint dwVersion = (uint)Marshal.ReadInt32(pbData);
                uint minorVersion = dwVersion & 0xFFFF;
                minorVersion = ((minorVersion & 0xFF) << 8) + ((minorVersion & 0xFF00) >> 8);
                uint majorVersion = (dwVersion & 0xFFFF0000) >> 16;
                majorVersion = ((majorVersion & 0xFF) << 8) + ((majorVersion & 0xFF00) >> 8);
                version = minorVersion + Resources.VersionSeparator + majorVersion;
            }
            catch (Exception exception)
            {
                LogMessage(Resources.ErrorException + exception.Message);
                return false;
            }
            finally
            {
                if (pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbData);
                }
                if (hCsp != IntPtr.Zero)
                {
                    Crypto.CryptReleaseContext(hCsp, 0);
                }
            }

            return true;    
        }

        /// <summary>
        /// Reads the provider's 4-byte "Version" property. The upper 16 bits give the major part
        /// and the lower 16 bits the minor part. Example: bytes 05 00 0A 00 give "10.5". Failures
        /// are logged and return false with version left empty.
        /// </summary>
        private bool GetKSPVersion(string provider,out string version)
        {
            version = "";
            SafeNCryptProviderHandle phProvider;
          
            CryptoCNG.SecurityStatus secStatus = CryptoCNG.NCryptOpenStorageProvider(out phProvider, provider, 0);
            if (secStatus != CryptoCNG.SecurityStatus.ErrorSuccess)
            {
                LogMessage("NCryptOpenStorageProvider error : " + secStatus);
                return false;
            }

            byte[] value = new byte[4];
            int resultSize;
            secStatus = CryptoCNG.NCryptGetProperty(phProvider, "Version", value, value.Length, out resultSize, CryptoCNG.CNGPropertyFlags.NONE);
            if (secStatus != CryptoCNG.SecurityStatus.ErrorSuccess)
            {
                LogMessage("NCryptGetProperty Version error : " + secStatus);
                return false;
            }
            
            Int16 iMajor = BitConverter.ToInt16(value, 2);
            Int16 iMinor = BitConverter.ToInt16(value, 0);
            version = String.Format("{0}.{1}", iMajor, iMinor);
            return true;
        }

        /// <summary>
        /// Each test button logs a header, stamps lastRun so later event log reads start from this
        /// click, and starts the worker with its own test kind.
        /// </summary>
        private void TestPeatClick(object sender, EventArgs e)
        {
            // start and log test
            LogMessage("\n\r\n\r" + string.Format(Resources.Testing, Resources.PeatCSPMessage));
            lastRun = DateTime.Now;
            RunTest(TestArgs.TestsToRun.TestWithPKI);
        }

        private void TrueCoveClick(object sender, EventArgs e)
        {
            // start and log test
            LogMessage("\n\r\n\r" + string.Format(Resources.Testing, Resources.PeatPTDMessage));
            lastRun = DateTime.Now;
            RunTest(TestArgs.TestsToRun.TestWithPTD);
        }

        private void EkaeButtonClick(object sender, EventArgs e)
        {
            // start and log test
            LogMessage("\n\r\n\r" + string.Format(Resources.Testing, Resources.PeatEKAEMessage));
            lastRun = DateTime.Now;
            RunTest(TestArgs.TestsToRun.TestWithEkae);
        }
        
        private void btnMfa_Click(object sender, EventArgs e)
        {
            LogMessage("\n\r\n\r" + string.Format(Resources.Testing, Resources.PeatMFAMessage));
            lastRun = DateTime.Now;
            RunTest(TestArgs.TestsToRun.TestWithMFA);
        }

        /// <summary>
        /// The buttons are disabled before starting because RunWorkerAsync throws while the worker
        /// is busy. The shared provider list is handed to the worker inside TestArgs.
        /// </summary>
        private void RunTest(TestArgs.TestsToRun test)
        {
            SetButtonsEnabled(false);
            SetButtonsFont(fontDisabled);

            TestProgressBar.Visible = true;
            StatusLabel.Text = "";
            lbl_lastTest.Visible = false;

            testToRun = test;
            TestArgs testArgs = new TestArgs(test, _providersToTest);

            _workerThread.RunWorkerAsync(testArgs);
        }
      
        /// <summary>
        /// Runs on a pool thread. A false result means either the argument was not a TestArgs or a
        /// provider test failed.
        /// </summary>
        private void WorkerThreadDoWork(object sender, DoWorkEventArgs e)
        {
            TestArgs testArgs = e.Argument as TestArgs;

            // Any stops at the first provider whose test returns false, so providers after it are
            // not tested in that run. The order is the enhanced CSP, the secure CSP, then the CNG
            // providers as listed.
            if (testArgs == null)
            {
                e.Result = false;
                return;
            }

            //Stop testing if either csp fails.  Can also expand to stop CSPs on first test.  Currently stops on the same test.
            if (testArgs.ProvidersToTest.Any(provider => ExecuteTest(testArgs, provider) == false))
            {
                //Failed test
                e.Result = false;
                return;
            }

            e.Result = true;
        }

        /// <summary>
        /// Dispatches on the provider type; an unrecognised type counts as a failure.
        /// </summary>
        internal bool ExecuteTest(TestArgs test, ProviderItem provider)
        {
            switch (provider._type)
            {
                case ProviderType.CNG:
                    return ExecuteCNGTest(test, provider._name);

                case ProviderType.CSP:
                    return ExecuteCSPTest(test, provider._name);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Deletes the persisted key together with its container. A failure here is only logged and
        /// never changes the test result.
        /// </summary>
        void DeleteCNGKey(SafeNCryptKeyHandle hKey)
        {
            CryptoCNG.SecurityStatus errCode = CryptoCNG.NCryptDeleteKey(hKey, 0);
            if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
            {
                LogMessage("NCryptDeleteKey error : " + errCode);
            }
        }

        /// <summary>
        /// Creates a persisted RSA key under PszContainer and may set its UI policy and parent
        /// window. It then finalizes the key, signs a SHA-256 digest, verifies the signature with
        /// the same key, and may read attestation data. At the first failing call it logs the
        /// status and returns false.
        /// </summary>
        internal bool ExecuteCNGTest(TestArgs test, string provider)
        {

            LogMessage("Testing provider: " + provider);

            SafeNCryptProviderHandle hCng;
            SafeNCryptKeyHandle hKey;

            // Open the specified storage provider.
            CryptoCNG.SecurityStatus errCode = CryptoCNG.NCryptOpenStorageProvider(out hCng, provider, 0);
            if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
            {
                LogMessage("NCryptOpenStorageProvider error : "+errCode);
                return false;
            }

            // Create a persisted RSA key in the test key container.
            errCode = CryptoCNG.NCryptCreatePersistedKey(
                hCng,
                out hKey,
                "RSA",
                PszContainer,
                CryptoCNG.KeyTypeFlags.NONE,
                CryptoCNG.KeyCreationFlags.NONE);

            if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
            {
                LogMessage("NCryptCreatePersistedKey error : " + errCode);
                return false;
            }

            // Set the UI Policy to force a user dialog for each use of the private key.
            if (test.UseWys)
            {
                // 32-byte UI policy buffer with every other byte zero. This branch and the MFA
                // branch below differ only in the value at byte 4. The window bytes from FormLoad
                // are attached so that any prompt has a parent window.
                byte[] cngUIPolicy = new byte[32];
                cngUIPolicy[0] = 1;
                cngUIPolicy[4] = 2;
                errCode = CryptoCNG.NCryptSetProperty(
                    hKey,
                    "UI Policy",
                    cngUIPolicy,
                    32,
                    CryptoCNG.CNGPropertyFlags.NONE);

                if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
                {
                    LogMessage("NCryptSetProperty UI Policy error : " + errCode);
                    return false;
                }

                errCode = CryptoCNG.NCryptSetProperty(
                    hKey,
                    "HWND Handle",
                    _hWnd,
                    _hWnd.Length,
                    CryptoCNG.CNGPropertyFlags.NONE);

                if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
                {
                    LogMessage("NCryptSetProperty HWND Handle error : " + errCode);
                    return false;
                }
            }
            else if (mfaEnabled && test.UseIntelAuthenticate)
            {
                byte[] cngUIPolicy = new byte[32];
                cngUIPolicy[0] = 1;
                cngUIPolicy[4] = 0x01;
                errCode = CryptoCNG.NCryptSetProperty(
                    hKey,
                    "UI Policy",
                    cngUIPolicy,
                    32,
                    CryptoCNG.CNGPropertyFlags.NONE);

                if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
                {
                    LogMessage("NCryptSetProperty UI Policy error : " + errCode);
                    return false;
                }

                errCode = CryptoCNG.NCryptSetProperty(
                    hKey,
                    "HWND Handle",
                    _hWnd,
                    _hWnd.Length,
                    CryptoCNG.CNGPropertyFlags.NONE);

                if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
                {
                    LogMessage("NCryptSetProperty HWND Handle error : " + errCode);
                    return false;
                }
            }
            
            // Finalize the key by generating the key in the cryptographic hardware.
            LogMessage("Generating Key");
            // Property changes must come before finalization; after this call the key exists and
            // can sign.
            errCode = CryptoCNG.NCryptFinalizeKey(hKey, CryptoCNG.FinalizeKeyFlags.NONE);
            if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
            {
                LogMessage("NCryptFinalizeKey error : " + errCode);
                return false;
            }

            // Hash some data.
            byte[] pbData = 
            { 
                0x04,
                0x87,
                0xec,
                0x66,
                0xa8,
                0xbf,
                0x17,
                0xa6,
                0xe3,
                0x62,
                0x6f,
                0x1a,
                0x55,
                0xe2,
                0xaf,
                0x5e,
                0xbc,
                0x54,
                0xa4,
                0xdc,
                0x68,
                0x19,
                0x3e,
                0x94
            };

            // Hash the data
            HashAlgorithm hasher = new SHA256Cng();
            // The input bytes are a fixed test vector; only their 32-byte SHA-256 digest is
            // signed.
            byte[] data = hasher.ComputeHash(pbData);
            hasher.Dispose();

            // Sign the hash.
            CryptoCNG.BCRYPT_PKCS1_PADDING_INFO padInfo = new CryptoCNG.BCRYPT_PKCS1_PADDING_INFO();
            padInfo.pszAlgId = "SHA256";

            // The padding info is copied to unmanaged memory because NCryptSignHash takes a
            // pointer. Each exit path below frees it once.
            IntPtr  pPadInfo = Marshal.AllocHGlobal(Marshal.SizeOf(padInfo));
            Marshal.StructureToPtr(padInfo, pPadInfo, false);

            int signedHashLength = 0;

            LogMessage("Signing Hash");
            // Size query: with a null output buffer, the call only reports the signature length in
            // signedHashLength.
            errCode = CryptoCNG.NCryptSignHash(
                hKey,
                pPadInfo,
                data,
                data.Length,
                null,
                0,
                out signedHashLength,
                TestConstants.BcryptPadPkcs1);

            if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
            {
                LogMessage("NCryptSignHash error : " + errCode);
                Marshal.FreeHGlobal(pPadInfo);
                // Delete the key pair and the key container.
                DeleteCNGKey(hKey);
                return false;
            }

            byte[] signedHash = new byte[signedHashLength];

            // Obtain the signature BLOB.
            errCode = CryptoCNG.NCryptSignHash(
                hKey,
                pPadInfo,
                data,
                data.Length,
                signedHash,
                signedHash.Length,
                out signedHashLength,
                TestConstants.BcryptPadPkcs1);

            if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
            {
                LogMessage("NCryptSignHash error : " + errCode);
                Marshal.FreeHGlobal(pPadInfo);
                // Delete the key pair and the key container.
                DeleteCNGKey(hKey);
                return false;
            }

            // Verify the signature.
            LogMessage("Verifying Signature");
            // Verification uses the same key handle and padding info as signing, so a successful
            // round trip is the core check of this test.
            errCode = CryptoCNG.NCryptVerifySignature(
                hKey,
                pPadInfo,
                data,
                data.Length,
                signedHash,
                signedHash.Length,
                TestConstants.BcryptPadPkcs1);

            if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
            {
                LogMessage("NCryptVerifySignature error : " + errCode);
                Marshal.FreeHGlobal(pPadInfo);
                // Delete the key pair and the key container.
                DeleteCNGKey(hKey);
                return false;
            }

            Marshal.FreeHGlobal(pPadInfo);

            // Attestation is read only when the test requests it, and before the key is deleted,
            // since it is a property of this key.
            if (test.CreateEkae && !GetCNGEkae(hKey))
            {
                DeleteCNGKey(hKey);
                return false;
            }

            DeleteCNGKey(hKey);

            return true;
        }

        /// <summary>
        /// Acquires a new key container, generates a key, creates and signs a hash, and may read
        /// attestation data. The finally block runs on every path: it destroys the hash, releases
        /// the context and deletes the container, so the fixed PszContainer name is free for the
        /// next run.
        /// </summary>
        internal bool ExecuteCSPTest(TestArgs test, string provider)
        {
            IntPtr hProv = IntPtr.Zero;
            IntPtr hHash = IntPtr.Zero;
            

            try
            {
                LogMessage("Testing provider: " + provider);

                bool fSuccess = Crypto.CryptAcquireContext(
                    out hProv,
                    PszContainer,
                    provider,
                    TestConstants.providerType, // PROV_RSA_AES
                    TestConstants.CryptNewkeyset);                
                
                // CryptNewkeyset fails if the container already exists, which is why the finally
                // block deletes it.
                if (!fSuccess)
                {
                    LogError(Resources.CryptAcquireContext, provider);
                    return false;
                }

                if (!GenerateKey(hProv, test, provider))
                {
                    return false;
                }

                if (!CreateHash(hProv, provider, ref hHash))
                {
                    return false;
                }
                
                if (!SignHash(provider, hHash))
                {
                    return false;
                }

                if (test.CreateEkae && !GetEkae(hProv,provider))
                {
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                LogMessage(Resources.ErrorException + exception.Message);
                return false;
            }
            finally
            {
                Crypto.CryptDestroyHash(hHash);
                if (hProv != IntPtr.Zero)
                {
                    Crypto.CryptReleaseContext(hProv, 0);
                }
                // Delete key container
                Crypto.CryptAcquireContext(
                    out hProv,
                    PszContainer,
                    provider,
                    TestConstants.providerType, // PROV_RSA_AES
                    TestConstants.CryptDeletekeyset);
            }
        }
               
        /// <summary>
        /// Runs on the UI thread. It restores the buttons, then sets btnMfa again from mfaEnabled,
        /// refreshes the event log view, and writes pass or fail into StatusLabel in green or red.
        /// </summary>
        private void WorkerThreadRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetButtonsEnabled(true);
            SetButtonsFont(fontEnabled);
            PeatTestButton.Font = TrueCoveButton.Font = EkaeButton.Font = btnMfa.Font = fontEnabled;
            if (mfaEnabled)
            {
                btnMfa.Enabled = true;
                btnMfa.Font = fontEnabled;
            }
            else
            {
                btnMfa.Enabled = false;
                btnMfa.Font = fontDisabled;
            }
            
            TestProgressBar.Visible = false;
            UpdateEventLogView();

            switch (testToRun)
            {
                case TestArgs.TestsToRun.TestWithPKI:
                    StatusLabel.Text = Resources.PeatCSPMessage;
                    break;
                case TestArgs.TestsToRun.TestWithPTD:
                    StatusLabel.Text = Resources.PeatPTDMessage;
                    break;
                case TestArgs.TestsToRun.TestWithEkae:
                    StatusLabel.Text = Resources.PeatEKAEMessage;
                    break;
                case TestArgs.TestsToRun.TestWithMFA:
                    StatusLabel.Text = Resources.PeatMFAMessage;
                    break;
                default:
                    StatusLabel.Text = "";
                    break;
            }

            // The bool comes from WorkerThreadDoWork. The pass or fail suffix is appended to the
            // test name chosen above, and the combined text is also logged.
            bool testPassed = (bool)e.Result;
            if (testPassed) {
                StatusLabel.ForeColor = Color.Green;
                StatusLabel.Text += Resources.TestPassed; 
            }
            else
            {
                StatusLabel.ForeColor = Color.Red;
                StatusLabel.Text += Resources.TestFailed;    
            }

            LogMessage(StatusLabel.Text);

            testToRun = TestArgs.TestsToRun.NoTest;
            lbl_lastTest.Visible = !String.IsNullOrEmpty(StatusLabel.Text);
        }

        /// <summary>
        /// Does nothing until the list view's handle exists. Records are read on the calling thread
        /// and then queued to the UI thread for insertion.
        /// </summary>
        private void UpdateEventLogView()
        {
            if (listView_EventLog != null && listView_EventLog.IsHandleCreated)
            {
                List<EventRecord> logs = ReadEventLogs(lastRun);
                // ReadEventLogs returns each log newest first, one log after another. After the
                // reverse, inserting each record at index 0 leaves every log newest first again,
                // with the logs in their query order from top to bottom. Existing rows are kept,
                // and new rows go above them.
                logs.Reverse();
                //Repopulate event log viewer
                listView_EventLog.BeginInvoke((MethodInvoker)(() =>
                {
                    foreach (EventRecord er in logs)
                    {
                        // At 2000 rows the bottom row is dropped before each insert, which keeps
                        // the list bounded.
                        if (listView_EventLog.Items.Count >= 2000)
                        {
                            listView_EventLog.Items.RemoveAt(listView_EventLog.Items.Count - 1);
                        }
                        var lvItem = new ListViewItem(er.LogName);
                        lvItem.SubItems.Add(string.Format(Resources.OperationLogFormat, er.TimeCreated.GetValueOrDefault().ToString("h:mm:ss.fff"), er.FormatDescription()));
                        listView_EventLog.Items.Insert(0, lvItem);
                    }
                }));

                int tmp = Col2.Width;

                //Resize the columns to fit the contents
                Col2.Width = -2;
                if(tmp > Col2.Width)
                {
                    Col2.Width = tmp;
                }
            }
        }

        /// <summary>
        /// After a resize, Col2 is fitted the same way and then capped 10 pixels inside the event
        /// list. Col1 is set to the operation log list's width minus 10 pixels.
        /// </summary>
        private void PeatTestApplication_ResizeEnd(object sender, EventArgs e)
        {
            int tmp = Col2.Width;

            //Resize the columns to fit the contents
            Col2.Width = -2;
            if (tmp > Col2.Width)
            {
                Col2.Width = tmp;
            }
            //If HScroll bar appears, fix width 
            if (Col2.Width > listView_EventLog.Width - 10)
            {
                Col2.Width = listView_EventLog.Width - 10;
            }
            
            Col1.Width = listView_opLog.Width - 10;
        }
        #endregion 

        #region CSPMethods

        /// <summary>
        /// Generates the key pair inside the container held by hProv and destroys only the handle
        /// in finally. The key itself stays in the container for SignHash and GetEkae. UseWys takes
        /// priority over the MFA setting when choosing the protection flag.
        /// </summary>
        private bool GenerateKey(IntPtr hProv, TestArgs test, string provider)
        {
            IntPtr hKey = IntPtr.Zero;

            try
            {
                uint dwKeyGenParams = 0;

                //only one or the other
                if (test.UseWys)
                {
                    // Use CRYPT_FORCE_KEY_PROTECTION_HIGH to trigger UI prompt.           
                    dwKeyGenParams = TestConstants.CryptForceKeyProtectionHigh;
                }
                else if (mfaEnabled && test.UseIntelAuthenticate)
                {
                    dwKeyGenParams = 2;
                }

                LogMessage("Generating Key");
                // The fixed upper bits are combined with the chosen protection flag. That flag
                // stays 0 when neither option applies.
                if (!Crypto.CryptGenKey(
                    hProv,
                    DwKeySpec,
                    (0x04000000 | dwKeyGenParams),    //1024 bit keys.
                    out hKey)
                    )
                {
                    LogError(Resources.CryptGenKey, provider);
                    return false;
                }
                
                return true;
            }
            catch (Exception exception)
            {
                LogMessage(Resources.ErrorException + exception.Message);
                return false;
            }
            finally
            {
                Crypto.CryptDestroyKey(hKey);
            }
        }

        /// <summary>
        /// Creates a hash object on the container's provider. The handle is returned through ref so
        /// that ExecuteCSPTest can destroy it in its finally block.
        /// </summary>
        private bool CreateHash(IntPtr hProv, string provider, ref IntPtr hHash)
        {
            try
            {
                LogMessage("Creating Hash");
                if (!Crypto.CryptCreateHash(
                    hProv,
                    0x8004, // CALG_SHA1
                    IntPtr.Zero,
                    0,
                    out hHash))
                {
                    LogError(Resources.CryptCreateHash, provider);
                    return false;
                }

                return true;
            }
            catch(Exception exception)
            {
                LogMessage(Resources.ErrorException + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Signs the hash with the container's key into a fixed 256-byte buffer. The signature is
        /// discarded; only the call's success decides the result.
        /// </summary>
        private bool SignHash(string provider, IntPtr hHash)
        {
            IntPtr pbSignature = IntPtr.Zero;

            try
            {
                LogMessage("Signing Hash");
                uint dwSig = 256;
                pbSignature = Marshal.AllocHGlobal((int)dwSig);
                if (!Crypto.CryptSignHash(
                    hHash,
                    DwKeySpec,
                    null,
                    0,
                    pbSignature,
                    ref dwSig))
                {
                    LogError(Resources.CryptSignHash, provider);
                    return false;
                }

                return true;
            }
            catch(Exception exception)
            {
                LogMessage(Resources.ErrorException + exception.Message);
                return false;
            }
            finally
            {
                if (pbSignature != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbSignature);
                }
            }
        }

        /// <summary>
        /// Reopens the generated key by its key spec and reads the attestation blob with a size
        /// call then a data call. It copies the blob into managed memory and parses it. A parse
        /// error throws and ends in the catch as a logged false.
        /// </summary>
        private bool GetEkae(IntPtr hProv, string provider)
        {
            IntPtr hKey = IntPtr.Zero;
            IntPtr pEkae = IntPtr.Zero;

            try
            {
                LogMessage("Getting Attestation Data");

                if (!Crypto.CryptGetUserKey(
                    hProv,
                    DwKeySpec,
                    out hKey)
                    )
                {
                    LogError(Resources.CryptGetUserKey, provider);
                    return false;
                }

                uint pdwDataLen = 0;
                if (!Crypto.CryptGetKeyParam(
                    hKey,
                    0x90000004,
                    IntPtr.Zero,
                    ref pdwDataLen,
                    0))
                {
                    LogError(Resources.CryptGetKeyParam, provider);
                    return false;
                }

                pEkae = Marshal.AllocHGlobal((int)pdwDataLen);
                if (!Crypto.CryptGetKeyParam(
                    hKey,
                    0x90000004,
                    pEkae,
                    ref pdwDataLen,
                    0))
                {
                    LogError(Resources.CryptGetKeyParam, provider);
                    return false;
                }

                var certBytes = new byte[pdwDataLen];
                Marshal.Copy(pEkae, certBytes, 0, (int)pdwDataLen);
                ParseEkae(certBytes);

                return true;
            }
            catch (Exception exception)
            {
                LogMessage(Resources.ErrorException + exception.Message);
                return false;
            }
            finally
            {
                Crypto.CryptDestroyKey(hKey);
                if (pEkae != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pEkae);
                }
            }
        }
        #endregion

        #region CNGMethods

        /// <summary>
        /// Uses the same size-then-data pattern as GetEkae, but through the "Intel Attestation" key
        /// property. The first call passes a null buffer of length 0 only to learn numBytes.
        /// </summary>
        private bool GetCNGEkae(SafeNCryptKeyHandle hKey)
        {
            try
            {
                LogMessage("Getting Attestation Data");

                int numBytes;
                byte[] pbBuffer = null;

                CryptoCNG.SecurityStatus errCode = CryptoCNG.NCryptGetProperty(
                    hKey,
                    "Intel Attestation", 
                    pbBuffer, 
                    0,
                    out numBytes,
                    CryptoCNG.CNGPropertyFlags.NONE);

                if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
                {
                    LogMessage("NCryptGetProperty Intel Attestation error : " + errCode);
                    return false;
                }

                pbBuffer = new byte[numBytes];

                errCode = CryptoCNG.NCryptGetProperty(
                    hKey,
                    "Intel Attestation",
                    pbBuffer,
                    pbBuffer.Length,
                    out numBytes,
                    CryptoCNG.CNGPropertyFlags.NONE);

                if (errCode != CryptoCNG.SecurityStatus.ErrorSuccess)
                {
                    LogMessage("NCryptGetProperty Intel Attestation error : " + errCode);
                    return false;
                }

                ParseEkae(pbBuffer);

                return true;
            }
            catch (Exception exception)
            {
                LogMessage(Resources.ErrorException + exception.Message);
                return false;
            }
        }
        #endregion

        #region EKAE structure parsing methods

        /// <summary>
        /// Walks a fixed DER path. The outer sequence must have exactly 6 elements, and element 5
        /// is a sequence of 2. Its element 0 is an octet string wrapping a sequence, whose element
        /// 0 is an octet string wrapping a sequence of exactly 10. Element 1 of that last sequence
        /// is an integer, which is logged. A count mismatch throws.
        /// </summary>
        private void ParseEkae(byte[] ekaeBytes)
        {
            // EKAE security properties from Intel® Authenticate
            var ekaeSequence = ParseSequence(ekaeBytes);
            if (ekaeSequence.Count != 6)
            {
                throw new Exception("Error parsing EKAE structure.");
            }

            var identitySequence = ParseSequence(ekaeSequence[5]);
            if (identitySequence.Count != 2)
            {
                throw new Exception("Error parsing EKAE structure.");
            }

            var epidSecurityPropertiesOc = ParseOctetString(identitySequence[0]);
            var epidSecurityProperties = ParseSequence(epidSecurityPropertiesOc);
            if (identitySequence.Count != 2)
            {
                throw new Exception("Error parsing EKAE structure.");
            }

            var epidSecurityPropertiesOcOc = ParseOctetString(epidSecurityProperties[0]);
            var epidDevicePropSequence = ParseSequence(epidSecurityPropertiesOcOc);
            if (epidDevicePropSequence.Count != 10)
            {
                throw new Exception("Error parsing EKAE structure.");
            }

            int groupId = ParseInt(epidDevicePropSequence[1]);

            //Data is not used at this time, but logged
            LogMessage("EPID Group ID is: " + groupId);
        }

        /// <summary>
        /// Decodes a DER SEQUENCE OF ANY with two CryptDecodeObject calls, the first for the output
        /// size and the second into a buffer of that size. It returns the encoded bytes of each
        /// element as a separate array.
        /// </summary>
        private List<byte[]> ParseSequence(byte[] sequenceBytes)
        {
            IntPtr pvStructInfo = IntPtr.Zero;
            var blobBytes = new List<byte[]>();

            IntPtr pbEncoded = IntPtr.Zero;
            try
            {
                pbEncoded = Marshal.AllocHGlobal(sequenceBytes.Length);
                Marshal.Copy(sequenceBytes, 0, pbEncoded, sequenceBytes.Length);

                uint cbStructInfo = 0;
                if (!Crypto.CryptDecodeObject(
                    TestConstants.X509AsnEncoding,
                    TestConstants.X509SequenceOfAny,
                    pbEncoded,
                    (uint)sequenceBytes.Length,
                    0,
                    IntPtr.Zero,
                    out cbStructInfo))
                {
                    throw new Exception("Error parsing EKAE structure.");
                }

                pvStructInfo = Marshal.AllocHGlobal((int)cbStructInfo);

                if (!Crypto.CryptDecodeObject(
                    TestConstants.X509AsnEncoding,
                    TestConstants.X509SequenceOfAny,
                    pbEncoded,
                    (uint)sequenceBytes.Length,
                    0,
                    pvStructInfo,
                    out cbStructInfo))
                {
                    throw new Exception("Error parsing EKAE structure.");
                }

                // This PtrToStructure overload fills an existing object, so the CRYPT types it is
                // given must be classes.
                var structure = new Crypto.CRYPT_SEQUENCE_OF_ANY();
                Marshal.PtrToStructure(pvStructInfo, structure);

                // The CRYPT_SEQUENCE_OF_ANY read above points into pvStructInfo, which stays
                // allocated until the blobs are copied.
                int size = Marshal.SizeOf(new Crypto.CRYPT_DER_BLOB());

                for (int i = 0; i < structure.Count; i++)
                {
                    var blob = new Crypto.CRYPT_DER_BLOB();

                    // Blobs points at a packed array of CRYPT_DER_BLOB records, so element i
                    // starts i * size bytes after it.
                    var pBlob = new IntPtr(structure.Blobs.ToInt64() + i * size);
                    Marshal.PtrToStructure(pBlob, blob);

                    // Each payload is copied into managed memory here because pvStructInfo is
                    // freed in finally.
                    var bytes = new byte[blob.Length];
                    Marshal.Copy(blob.Payload, bytes, 0, (int)blob.Length);

                    blobBytes.Add(bytes);
                }

                return blobBytes;
            }
            finally
            {
                if (pbEncoded != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbEncoded);
                }
                if (pvStructInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pvStructInfo);
                }
            }
        }


        /// <summary>
        /// Decodes a DER OCTET STRING and returns its content bytes, copied out before the decode
        /// buffer is freed.
        /// </summary>
        private byte[] ParseOctetString(byte[] octetBytes)
        {
            IntPtr pvStructInfo = IntPtr.Zero;
            var blob = new Crypto.CRYPT_DER_BLOB();

            IntPtr pbEncoded = IntPtr.Zero;
            try
            {
                pbEncoded = Marshal.AllocHGlobal(octetBytes.Length);
                Marshal.Copy(octetBytes, 0, pbEncoded, octetBytes.Length);

                uint cbStructInfo = 0;
                if (!Crypto.CryptDecodeObject(
                    TestConstants.X509AsnEncoding,
                    TestConstants.X509OctetString,
                    pbEncoded,
                    (uint)octetBytes.Length,
                    0,
                    IntPtr.Zero,
                    out cbStructInfo))
                {
                    throw new Exception("Error parsing EKAE structure.");
                }

                pvStructInfo = Marshal.AllocHGlobal((int)cbStructInfo);

                if (!Crypto.CryptDecodeObject(
                   TestConstants.X509AsnEncoding,
                   TestConstants.X509OctetString,
                   pbEncoded,
                   (uint)octetBytes.Length,
                   0,
                   pvStructInfo,
                   out cbStructInfo))
                {
                    throw new Exception("Error parsing EKAE structure.");
                }

                Marshal.PtrToStructure(pvStructInfo, blob);

                var bytes = new byte[blob.Length];
                Marshal.Copy(blob.Payload, bytes, 0, (int)blob.Length);

                return bytes;
            }
            finally
            {
                if (pvStructInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pvStructInfo);
                }

                if (pbEncoded != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbEncoded);
                }
            }
        }

        /// <summary>
        /// Decodes a DER INTEGER. The decoded output starts with the value as a 32-bit int, which
        /// is read straight from the buffer.
        /// </summary>
        private int ParseInt(byte[] intBytes)
        {
            IntPtr pvStructInfo = IntPtr.Zero;
            IntPtr pbEncoded = IntPtr.Zero;
            try
            {
                pbEncoded = Marshal.AllocHGlobal(intBytes.Length);
                Marshal.Copy(intBytes, 0, pbEncoded, intBytes.Length);

                uint cbStructInfo = 0;
                if (!Crypto.CryptDecodeObject(
                    TestConstants.X509AsnEncoding,
                    TestConstants.X509Int,
                    pbEncoded,
                    (uint)intBytes.Length,
                    0,
                    IntPtr.Zero,
                    out cbStructInfo))
                {
                    throw new Exception("Error parsing EKAE structure.");
                }

                pvStructInfo = Marshal.AllocHGlobal((int)cbStructInfo);

                if (!Crypto.CryptDecodeObject(
                    TestConstants.X509AsnEncoding,
                    TestConstants.X509Int,
                    pbEncoded,
                    (uint)intBytes.Length,
                    0,
                    pvStructInfo,
                    out cbStructInfo))
                {
                    throw new Exception("Error parsing EKAE structure.");
                }

                return Marshal.ReadInt32(pvStructInfo);
            }
            finally
            {
                if (pvStructInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pvStructInfo);
                }
                if (pbEncoded != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbEncoded);
                }
            }
        }
        #endregion

        #region Log error and msgs
        /// <summary>
        /// Reads the error saved by the most recent interop call, so it has to be called before any
        /// other interop call runs. The mask keeps the low 32 bits so that negative codes map onto
        /// the unsigned enum; for example, int -1 becomes 0xFFFFFFFF, which is 4294967295.
        /// </summary>
        private static void LogError(string function, string provider)
        {
            long err = Marshal.GetLastWin32Error();
            err &= 0x00000000FFFFFFFF;
            LogMessage(Resources.ErrorLastError + provider + " " + function + Resources.ColonSpace + (TestConstants.ErrorCodes)err);
        }

        /// <summary>
        /// Can be called from any thread. The file write happens on the caller's thread, and the
        /// list update is queued to the UI thread with BeginInvoke. Newest entries go to index 0;
        /// once the list holds 2000 rows, the bottom row is removed before each insert.
        /// </summary>
        private static void LogMessage(string message)
        {
            string logMessage = string.Format(Resources.OperationLogFormat, DateTime.Now.ToString("h:mm:ss.fff"), message);
            using (StreamWriter w = File.AppendText(LogFileName))
            {
                w.WriteLine(logMessage);
                w.Close();
            }
            
            if (listView_opLog != null && listView_opLog.IsHandleCreated)
            {
                listView_opLog.BeginInvoke((MethodInvoker)(() =>
                {
                    //Remove if there are more than 2k items in textBoxStatus, scrolling gets laggy after ~2.5/3k entries
                    if (listView_opLog.Items.Count >= 2000)
                    {
                        listView_opLog.Items.RemoveAt(listView_opLog.Items.Count - 1);
                    }

                    listView_opLog.Items.Insert(0, logMessage);
                }));
            }
        }

        /// <summary>
        /// Collects records created at or after lastupdate from five named logs, and from four
        /// named sources in the Application log. Each query reads newest first. A log that is
        /// missing or unreadable is skipped without a message.
        /// </summary>
        private static List<EventRecord> ReadEventLogs(DateTime lastupdate)
        {
            var eventLogItems = new List<EventRecord>();
            var eventLogNames = new List<string>
            {
                "Intel-IPT with PKI-Crypto/Audit",
                "IntelAuthenticateAdmin",
                "IntelAuthenticateAudit",
                "IntelAuthenticateTrace",
                "Intel(R) Biometric and Context Agent"
            };

            // The XPath filter compares SystemTime as UTC text with nine fractional digits. The
            // literal 00 pads the seven digits from fffffff, and K produces Z for a UTC time. For
            // example, 14:05:07.1234567 becomes 14:05:07.123456700Z.
            string timecreated = lastupdate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff00K", CultureInfo.InvariantCulture);
            foreach (string logName in eventLogNames)
            {
                try
                {
                    var queryEvents = new EventLogQuery(logName, PathType.LogName, $"*[System/TimeCreated/@SystemTime >='{timecreated}']") { ReverseDirection = true };
                    using (var reader = new EventLogReader(queryEvents))
                    {
                        EventRecord eventInstance = null;

                        while ((eventInstance = reader.ReadEvent()) != null)
                        {
                            eventLogItems.Add(eventInstance);
                        }
                    }
                }
                catch (Exception)
                {
                    //Event logs may not exist on the system while IPT and Authenticate are installed.
                }
            }
            
            //OS logs
            //Install: MsiInstaller
            //Upgrade: IntelDalJhi
            //Uninstall: AuthenticatePlugin 
            //--Registration: HostSolutionManager
            var eventSources = new List<string>
            {
                "MsiInstaller",
                "IntelDalJhi",
                "AuthenticatePlugin",
                "HostSolutionManager"
            };

            foreach (string source in eventSources)
            {
                try
                {
                    // Applies the same time filter plus a provider name match, and is restricted
                    // to the Application log.
                    var queryEvents = new EventLogQuery("Application", PathType.LogName, $"*[System/TimeCreated/@SystemTime >='{timecreated}'][System/Provider/@Name ='{source}']") { ReverseDirection = true };
                    using (var reader = new EventLogReader(queryEvents))
                    {
                        EventRecord eventInstance = null;

                        while ((eventInstance = reader.ReadEvent()) != null)
                        {
                            eventLogItems.Add(eventInstance);
                        }
                    }
                }
                catch (Exception)
                {
                    //This shouldn't happen, in case it does the test will still run.
                }
            }

            return eventLogItems;
        }

        /// <summary>
        /// Writes the operation log oldest first, then re-reads the event logs from lastRun instead
        /// of copying the event list view. An existing file with the chosen name is overwritten.
        /// </summary>
        private void btnExport_Click(object sender, EventArgs e)
        {
            saveFileExport.FileName = $"IPTwPKI_ValTool_{DateTime.Now.ToString("h-mm-ss")}.log";
            if (saveFileExport.ShowDialog() == DialogResult.OK)
            {
                var myStream = new StreamWriter(saveFileExport.FileName,false);

                try
                {
                    myStream.WriteLine(Resources.LogFileStart);
                    // Counting down from the last index reverses the newest-first order that
                    // LogMessage builds.
                    for (int i = listView_opLogLocal.Items.Count; i > 0; i--)
                    {
                        myStream.WriteLine(listView_opLogLocal.Items[i-1].Text);
                    }
                    myStream.WriteLine(Resources.LogFileEnd);

                    myStream.WriteLine("{0}{0}{1}", Environment.NewLine, Resources.EventLogStart);
                    var eventLogItems = ReadEventLogs(lastupdate: lastRun);
                    for (int i = 0; i < eventLogItems.Count; i++)
                    {
                        myStream.WriteLine("{0}\t{1}\t{2}\t{3}", eventLogItems[i].TimeCreated, eventLogItems[i].LogName, eventLogItems[i].LevelDisplayName, eventLogItems[i].FormatDescription());
                    }
                    myStream.WriteLine(Resources.EventLogEnd);
                }
                finally
                {
                    // Runs even when a write throws, so the file is closed on that path too.
                    myStream?.Dispose();
                }
            }
        }

        #endregion
        #region Windows Form Code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Designer fields. listView_opLogLocal with Col1 shows LogMessage output.
        /// listView_EventLog with col3 and Col2 shows event records as source and text.
        /// </summary>
        private System.Windows.Forms.Label lblCspName;
        private System.Windows.Forms.Button TrueCoveButton;
        private System.Windows.Forms.Button PeatTestButton;
        private System.Windows.Forms.Label StatusLabel;
        private System.Windows.Forms.Label csp1Label;
        private System.Windows.Forms.Button EkaeButton;
        private System.Windows.Forms.ListView listView_opLogLocal;
        private System.Windows.Forms.ListView listView_EventLog;
        private System.Windows.Forms.Label lbl_lastTest;
        private System.Windows.Forms.ProgressBar TestProgressBar;
        private System.Windows.Forms.ColumnHeader Col1;
        private System.Windows.Forms.ColumnHeader Col2;
        private System.Windows.Forms.Button btnMfa;
        private System.Windows.Forms.SaveFileDialog saveFileExport;
        private System.Windows.Forms.Button btnExport;
        private System.Windows.Forms.ColumnHeader col3;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. It also connects the four test buttons, btnExport, Load and ResizeEnd
        /// to their handlers, so FormLoad runs only through the Load event wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblCspName = new System.Windows.Forms.Label();
            this.TrueCoveButton = new System.Windows.Forms.Button();
            this.PeatTestButton = new System.Windows.Forms.Button();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.csp1Label = new System.Windows.Forms.Label();
            this.EkaeButton = new System.Windows.Forms.Button();
            this.listView_EventLog = new System.Windows.Forms.ListView();
            this.col3 = new System.Windows.Forms.ColumnHeader();
            this.Col2 = new System.Windows.Forms.ColumnHeader();
            this.lbl_lastTest = new System.Windows.Forms.Label();
            this.TestProgressBar = new System.Windows.Forms.ProgressBar();
            this.Col1 = new System.Windows.Forms.ColumnHeader();
            this.listView_opLogLocal = new System.Windows.Forms.ListView();
            this.btnMfa = new System.Windows.Forms.Button();
            this.saveFileExport = new System.Windows.Forms.SaveFileDialog();
            this.btnExport = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblCspName
            // 
            this.lblCspName.AutoSize = true;
            this.lblCspName.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.lblCspName.Location = new System.Drawing.Point(15, 15);
            this.lblCspName.Name = "lblCspName";
            this.lblCspName.Size = new System.Drawing.Size(177, 13);
            this.lblCspName.TabIndex = 18;
            this.lblCspName.Text = "Intel(R) IPT with PKI CSPs/KSPs detected:";
            // 
            // TrueCoveButton
            // 
            this.TrueCoveButton.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(141)))), ((int)(((byte)(208)))));
            this.TrueCoveButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.TrueCoveButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(174)))), ((int)(((byte)(239)))));
            this.TrueCoveButton.FlatAppearance.BorderSize = 3;
            this.TrueCoveButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.TrueCoveButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.TrueCoveButton.ForeColor = System.Drawing.Color.White;
            this.TrueCoveButton.Location = new System.Drawing.Point(260, 89);
            this.TrueCoveButton.Name = "TrueCoveButton";
            this.TrueCoveButton.Size = new System.Drawing.Size(235, 46);
            this.TrueCoveButton.TabIndex = 17;
            this.TrueCoveButton.Text = "Test Protected PIN functionality";
            this.TrueCoveButton.UseVisualStyleBackColor = false;
            this.TrueCoveButton.Click += new System.EventHandler(this.TrueCoveClick);
            // 
            // PeatTestButton
            // 
            this.PeatTestButton.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(141)))), ((int)(((byte)(208)))));
            this.PeatTestButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.PeatTestButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(174)))), ((int)(((byte)(239)))));
            this.PeatTestButton.FlatAppearance.BorderSize = 3;
            this.PeatTestButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.PeatTestButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.PeatTestButton.ForeColor = System.Drawing.Color.White;
            this.PeatTestButton.Location = new System.Drawing.Point(15, 89);
            this.PeatTestButton.Name = "PeatTestButton";
            this.PeatTestButton.Size = new System.Drawing.Size(235, 46);
            this.PeatTestButton.TabIndex = 14;
            this.PeatTestButton.Text = "Test key generation functionality";
            this.PeatTestButton.UseVisualStyleBackColor = false;
            this.PeatTestButton.Click += new System.EventHandler(this.TestPeatClick);
            // 
            // StatusLabel
            // 
            this.StatusLabel.AutoSize = true;
            this.StatusLabel.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.StatusLabel.ForeColor = System.Drawing.Color.Red;
            this.StatusLabel.Location = new System.Drawing.Point(25, 221);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(41, 14);
            this.StatusLabel.TabIndex = 23;
            this.StatusLabel.Text = "TODO";
            // 
            // csp1Label
            // 
            this.csp1Label.Cursor = System.Windows.Forms.Cursors.Default;
            this.csp1Label.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.csp1Label.Location = new System.Drawing.Point(25, 35);
            this.csp1Label.Name = "csp1Label";
            this.csp1Label.Size = new System.Drawing.Size(459, 43);
            this.csp1Label.TabIndex = 24;
            this.csp1Label.Text = "label1 text\r\nspace\r\nmore data";
            // 
            // EkaeButton
            // 
            this.EkaeButton.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(141)))), ((int)(((byte)(208)))));
            this.EkaeButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.EkaeButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(174)))), ((int)(((byte)(239)))));
            this.EkaeButton.FlatAppearance.BorderSize = 3;
            this.EkaeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.EkaeButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.EkaeButton.ForeColor = System.Drawing.Color.White;
            this.EkaeButton.Location = new System.Drawing.Point(15, 144);
            this.EkaeButton.Name = "EkaeButton";
            this.EkaeButton.Size = new System.Drawing.Size(235, 46);
            this.EkaeButton.TabIndex = 25;
            this.EkaeButton.Text = "Test attestation functionality";
            this.EkaeButton.UseVisualStyleBackColor = false;
            this.EkaeButton.Click += new System.EventHandler(this.EkaeButtonClick);
            // 
            // listView_EventLog
            // 
            this.listView_EventLog.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listView_EventLog.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.col3,
            this.Col2});
            this.listView_EventLog.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.listView_EventLog.Location = new System.Drawing.Point(15, 425);
            this.listView_EventLog.Name = "listView_EventLog";
            this.listView_EventLog.Size = new System.Drawing.Size(480, 160);
            this.listView_EventLog.TabIndex = 29;
            this.listView_EventLog.UseCompatibleStateImageBehavior = false;
            this.listView_EventLog.View = System.Windows.Forms.View.Details;
            // 
            // col3
            // 
            this.col3.Text = "Source";
            // 
            // Col2
            // 
            this.Col2.Text = "Event Logs";
            this.Col2.Width = 410;
            // 
            // lbl_lastTest
            // 
            this.lbl_lastTest.AutoSize = true;
            this.lbl_lastTest.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.lbl_lastTest.Location = new System.Drawing.Point(15, 203);
            this.lbl_lastTest.Name = "lbl_lastTest";
            this.lbl_lastTest.Size = new System.Drawing.Size(83, 13);
            this.lbl_lastTest.TabIndex = 32;
            this.lbl_lastTest.Text = "Last test result:";
            // 
            // TestProgressBar
            // 
            this.TestProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TestProgressBar.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(141)))), ((int)(((byte)(208)))));
            this.TestProgressBar.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(141)))), ((int)(((byte)(208)))));
            this.TestProgressBar.Location = new System.Drawing.Point(15, 208);
            this.TestProgressBar.Name = "TestProgressBar";
            this.TestProgressBar.Size = new System.Drawing.Size(480, 25);
            this.TestProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.TestProgressBar.TabIndex = 33;
            this.TestProgressBar.Visible = false;
            // 
            // Col1
            // 
            this.Col1.Text = "Operation Log";
            this.Col1.Width = 470;
            // 
            // listView_opLogLocal
            // 
            this.listView_opLogLocal.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listView_opLogLocal.AutoArrange = false;
            this.listView_opLogLocal.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.Col1});
            this.listView_opLogLocal.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.listView_opLogLocal.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listView_opLogLocal.Location = new System.Drawing.Point(15, 251);
            this.listView_opLogLocal.Name = "listView_opLogLocal";
            this.listView_opLogLocal.Size = new System.Drawing.Size(480, 160);
            this.listView_opLogLocal.TabIndex = 29;
            this.listView_opLogLocal.UseCompatibleStateImageBehavior = false;
            this.listView_opLogLocal.View = System.Windows.Forms.View.Details;
            // 
            // btnMfa
            // 
            this.btnMfa.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(141)))), ((int)(((byte)(208)))));
            this.btnMfa.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnMfa.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(174)))), ((int)(((byte)(239)))));
            this.btnMfa.FlatAppearance.BorderSize = 3;
            this.btnMfa.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnMfa.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.btnMfa.ForeColor = System.Drawing.Color.White;
            this.btnMfa.Location = new System.Drawing.Point(260, 145);
            this.btnMfa.Name = "btnMfa";
            this.btnMfa.Size = new System.Drawing.Size(235, 46);
            this.btnMfa.TabIndex = 34;
            this.btnMfa.Text = "Test integration with Intel® Authenticate ";
            this.btnMfa.UseVisualStyleBackColor = false;
            this.btnMfa.Click += new System.EventHandler(this.btnMfa_Click);
            // 
            // saveFileExport
            // 
            this.saveFileExport.DefaultExt = "log";
            this.saveFileExport.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
            // 
            // btnExport
            // 
            this.btnExport.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(141)))), ((int)(((byte)(208)))));
            this.btnExport.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnExport.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(174)))), ((int)(((byte)(239)))));
            this.btnExport.FlatAppearance.BorderSize = 3;
            this.btnExport.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnExport.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(  0)));
            this.btnExport.ForeColor = System.Drawing.Color.White;
            this.btnExport.Location = new System.Drawing.Point(15, 593);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(97, 32);
            this.btnExport.TabIndex = 35;
            this.btnExport.Text = "Export logs...";
            this.btnExport.UseVisualStyleBackColor = false;
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            // 
            // PeatTestApplication
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(514, 635);
            this.Controls.Add(this.btnExport);
            this.Controls.Add(this.btnMfa);
            this.Controls.Add(this.lbl_lastTest);
            this.Controls.Add(this.listView_EventLog);
            this.Controls.Add(this.EkaeButton);
            this.Controls.Add(this.csp1Label);
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.lblCspName);
            this.Controls.Add(this.TrueCoveButton);
            this.Controls.Add(this.PeatTestButton);
            this.Controls.Add(this.TestProgressBar);
            this.Controls.Add(this.listView_opLogLocal);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.MinimumSize = new System.Drawing.Size(530, 670);
            this.Name = "PeatTestApplication";
            this.ShowInTaskbar = true;
            this.Text = "Intel(R) IPT with PKI Validation Tool";
            this.Load += new System.EventHandler(this.FormLoad);
            this.ResizeEnd += new System.EventHandler(this.PeatTestApplication_ResizeEnd);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
