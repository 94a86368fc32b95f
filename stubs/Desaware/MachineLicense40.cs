// Stand-in for the licensing client Desaware.MachineLicense40. It plays a licence server that
// knows no application: every install is refused and writes nothing, no verification returns
// Valid or ValidUnsignedLicense, and the code entry control judges no code valid.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Desaware.MachineLicense40
{
    public enum InstallErrorResults
    {
        NoError,
        DemoErrorAttemptingToContactServer,
        DemoServerUnavailable,
        ServerDemoExists,
        ServerNewInstallSuccess,
        ServerDisabled,
        ServerInvalidInstallationCode,
        CertificateError,
        ServerError,
        ServerInvalidApplication,
        FileA_SingleInstall,
        DemoExpired,
        DemoErrorSavingLicenseFile,
        ServerSubscriptionExpired,
        ServerDBUpdateConflict,
        PluginBlock,
        ServerInstallationCodeInUse,
        ServerExceededInstalls,
        ServerReinstallSuccessAfterReset,
    }

    public enum ValidationStatus
    {
        Valid,
        ValidUnsignedLicense,
        NoApplication,
        SignatureVerifyFailed,
        InvalidCertificate,
        NoInstallKey,
        IncorrectSystem,
        DemoExpired,
        DemoNoInternet,
        InstallKeyDisabled,
        SubscriptionExpired,
    }

    public enum InstallationModes { OneMachine }
    public enum MatchAlgorithms { Common }
    public enum TimeServerOptions { UseCloseInTime }
    public enum VerificationModes { AutomaticCheckSignedFirst }

    public partial class ClientLicense : Component
    {
        public ClientLicense(string resourceName)
        {
            ResourceName = resourceName;
        }

        public ClientLicense(IContainer container)
        {
            container.Add(this);
        }

        public string ResourceName { get; set; }
        public string LicenseFilePath { get; set; }
        public int ServerTimeout { get; set; }
        public ICredentials Credentials { get; set; }
        public bool DemoRequireInternet { get; set; }
        public string ApplicationName { get; set; }
        public string CustomData { get; set; }
        public string ExtraInstallData { get; set; }
        public string[] LicenseServers { get; set; }
        public string PublicKey { get; set; }
        public MatchAlgorithms DefaultMatchAlgorithm { get; set; }
        public int SubscriptionExpiration { get; set; }
        public TimeServerOptions TimerServerSettings { get; set; }
        public VerificationModes VerificationMode { get; set; }

        /// <summary>Nothing is ever installed, so there is no trial, expiry or deferred licence.</summary>
        public bool DemoVersion { get { return false; } }
        public DateTime ExpirationDate { get { return DateTime.MinValue; } }
        public bool DeferredLicense { get { return false; } }

        /// <summary>The server knows no application: a trial is refused.</summary>
        public InstallErrorResults InstallDemo(InstallationModes mode)
        {
            return InstallErrorResults.ServerInvalidApplication;
        }

        /// <summary>No installation code is known to the server.</summary>
        public InstallErrorResults InstallLicense(string installCode, InstallationModes mode)
        {
            return InstallErrorResults.ServerInvalidInstallationCode;
        }

        /// <summary>No file: no install key. A file: no signature of it can be verified.</summary>
        public ValidationStatus VerifyLicense(bool checkServer)
        {
            return File.Exists(LicenseFilePath) ? ValidationStatus.SignatureVerifyFailed : ValidationStatus.NoInstallKey;
        }
    }

    public class CodeEntryEventArgs : EventArgs
    {
        public CodeEntryEventArgs(bool isValid)
        {
            IsValid = isValid;
        }

        public bool IsValid { get; }
    }

    /// <summary>A text box for the installation code; every code entered is judged invalid.</summary>
    public partial class CodeEntryControl : UserControl
    {
        public delegate void LicenseCodeEnteredEventHandler(object sender, CodeEntryEventArgs e);

        public event LicenseCodeEnteredEventHandler LicenseCodeEntered;

        private readonly TextBox _text = new TextBox { Dock = DockStyle.Fill };

        public CodeEntryControl()
        {
            Controls.Add(_text);
            _text.TextChanged += (s, e) => LicenseCodeEntered?.Invoke(this, new CodeEntryEventArgs(false));
        }

        /// <summary>The valid code entered, or null (a trial): no code is valid.</summary>
        public string InstallCode { get { return null; } }

        public ClientLicense License { get; set; }
        public ToolTip ToolTip { get; set; }
    }
}
