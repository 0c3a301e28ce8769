namespace PeatTestApp.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PeatTestApp.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string ApplicationName {
            get {
                return ResourceManager.GetString("ApplicationName", resourceCulture);
            }
        }
        
        internal static string ColonSpace {
            get {
                return ResourceManager.GetString("ColonSpace", resourceCulture);
            }
        }
        
        internal static string CryptAcquireContext {
            get {
                return ResourceManager.GetString("CryptAcquireContext", resourceCulture);
            }
        }
        
        internal static string CryptCreateHash {
            get {
                return ResourceManager.GetString("CryptCreateHash", resourceCulture);
            }
        }
        
        internal static string CryptExportKey {
            get {
                return ResourceManager.GetString("CryptExportKey", resourceCulture);
            }
        }
        
        internal static string CryptGenKey {
            get {
                return ResourceManager.GetString("CryptGenKey", resourceCulture);
            }
        }
        
        internal static string CryptGetKeyParam {
            get {
                return ResourceManager.GetString("CryptGetKeyParam", resourceCulture);
            }
        }
        
        internal static string CryptGetProvParam {
            get {
                return ResourceManager.GetString("CryptGetProvParam", resourceCulture);
            }
        }
        
        internal static string CryptGetUserKey {
            get {
                return ResourceManager.GetString("CryptGetUserKey", resourceCulture);
            }
        }
        
        internal static string CryptSignHash {
            get {
                return ResourceManager.GetString("CryptSignHash", resourceCulture);
            }
        }
        
        internal static string CspVersion {
            get {
                return ResourceManager.GetString("CspVersion", resourceCulture);
            }
        }
        
        internal static string ErrorContainerDeleteMessage {
            get {
                return ResourceManager.GetString("ErrorContainerDeleteMessage", resourceCulture);
            }
        }
        
        internal static string ErrorEKAE {
            get {
                return ResourceManager.GetString("ErrorEKAE", resourceCulture);
            }
        }
        
        internal static string ErrorException {
            get {
                return ResourceManager.GetString("ErrorException", resourceCulture);
            }
        }
        
        internal static string ErrorLastError {
            get {
                return ResourceManager.GetString("ErrorLastError", resourceCulture);
            }
        }
        
        internal static string ErrorMFANotInstalled {
            get {
                return ResourceManager.GetString("ErrorMFANotInstalled", resourceCulture);
            }
        }
        
        internal static string ErrorMFANotIntegrated {
            get {
                return ResourceManager.GetString("ErrorMFANotIntegrated", resourceCulture);
            }
        }
        
        internal static string ErrorRegPTD {
            get {
                return ResourceManager.GetString("ErrorRegPTD", resourceCulture);
            }
        }
        
        internal static string EventLogEnd {
            get {
                return ResourceManager.GetString("EventLogEnd", resourceCulture);
            }
        }
        
        internal static string EventlogLine {
            get {
                return ResourceManager.GetString("EventlogLine", resourceCulture);
            }
        }
        
        internal static string EventLogStart {
            get {
                return ResourceManager.GetString("EventLogStart", resourceCulture);
            }
        }
        
        internal static string LogFileEnd {
            get {
                return ResourceManager.GetString("LogFileEnd", resourceCulture);
            }
        }
        
        internal static string LogFileStart {
            get {
                return ResourceManager.GetString("LogFileStart", resourceCulture);
            }
        }
        
        internal static string MFATestTitle {
            get {
                return ResourceManager.GetString("MFATestTitle", resourceCulture);
            }
        }
        
        internal static string NoCspDetected {
            get {
                return ResourceManager.GetString("NoCspDetected", resourceCulture);
            }
        }
        
        internal static string NotInstalled {
            get {
                return ResourceManager.GetString("NotInstalled", resourceCulture);
            }
        }
        
        internal static string NotIntegrated {
            get {
                return ResourceManager.GetString("NotIntegrated", resourceCulture);
            }
        }
        
        internal static string OperationLogFormat {
            get {
                return ResourceManager.GetString("OperationLogFormat", resourceCulture);
            }
        }
        
        internal static string PeatCSPMessage {
            get {
                return ResourceManager.GetString("PeatCSPMessage", resourceCulture);
            }
        }
        
        internal static string PeatEKAEMessage {
            get {
                return ResourceManager.GetString("PeatEKAEMessage", resourceCulture);
            }
        }
        
        internal static string PeatFailedMessage {
            get {
                return ResourceManager.GetString("PeatFailedMessage", resourceCulture);
            }
        }
        
        internal static string PeatMFAMessage {
            get {
                return ResourceManager.GetString("PeatMFAMessage", resourceCulture);
            }
        }
        
        internal static string PeatPTDMessage {
            get {
                return ResourceManager.GetString("PeatPTDMessage", resourceCulture);
            }
        }
        
        internal static string PeatWorkingMessage {
            get {
                return ResourceManager.GetString("PeatWorkingMessage", resourceCulture);
            }
        }
        
        internal static string Running {
            get {
                return ResourceManager.GetString("Running", resourceCulture);
            }
        }
        
        internal static string SourceStart {
            get {
                return ResourceManager.GetString("SourceStart", resourceCulture);
            }
        }
        
        internal static string StartAppMessage {
            get {
                return ResourceManager.GetString("StartAppMessage", resourceCulture);
            }
        }
        
        internal static string Success {
            get {
                return ResourceManager.GetString("Success", resourceCulture);
            }
        }
        
        internal static string TestFailed {
            get {
                return ResourceManager.GetString("TestFailed", resourceCulture);
            }
        }
        
        internal static string Testing {
            get {
                return ResourceManager.GetString("Testing", resourceCulture);
            }
        }
        
        internal static string TestPassed {
            get {
                return ResourceManager.GetString("TestPassed", resourceCulture);
            }
        }
        
        internal static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        internal static string VersionSeparator {
            get {
                return ResourceManager.GetString("VersionSeparator", resourceCulture);
            }
        }
    }
}
