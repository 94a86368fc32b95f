/*
 * Makes sure a runtime license exists and is valid for this user and machine, and caches a success
 * in a static flag. When the runtime license file is absent, it installs one and returns without
 * verifying it. That install is a trial if the active workbook yields no key, and otherwise a full
 * license that uses the key. When the file is present, ClientLicense verifies it, and every status
 * other than Valid is reported straight away in a message box. Only HasValidLicense is exposed; it
 * becomes true after a trial install that is not deferred or after a Valid verification.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Desaware.MachineLicense40;
using IxteRia.Ribbon;

namespace IxteRia.Registration
{
    public class RuntimeLicenseChecker
    {
        private static bool _hasValidLicense = false;
        private static bool _isTrial = true;
        private static DateTime _expiry = DateTime.MinValue;
        private static string _licenseeName = "";
        private static string _licensePath = "";

        public static bool HasValidLicense
        {
            get
            {
                return _hasValidLicense;
            }
        }
        private static void ShowErrMsg(string msg, string title)
        {
            MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        public static void VerifyLicense()
        {
            // Once a check has succeeded, later calls return here without touching the disk or the
            // licensing library.
            if (_hasValidLicense) return;

            string user = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(user, @"Bravevex\IxteRia\Licenses");
            // Same folder and naming pattern as the add-in licence, but with the runtime resource
            // name, e.g. "IxteRiaRuntime20_PC01.dlsc".
            string licensePath = Path.Combine(folder, string.Format("{0}_{1}.dlsc", "IxteRiaRuntime20", Environment.MachineName));

            
            if (!File.Exists(licensePath))
            {
                // The key read from the active workbook decides which install runs: null or empty
                // means a trial, and anything else is used as the installation code.
                string header = ExcelApplication.GetActiveWorkbookLicenseKey();
                // The folder is created before either install so the library can write the new
                // file into it.
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                if (string.IsNullOrEmpty(header))
                {
                    ClientLicense clientLicense = new ClientLicense("IxteRiaRuntime20");
                    clientLicense.LicenseFilePath = licensePath;
                    clientLicense.ServerTimeout = 30000;
                    clientLicense.DemoRequireInternet = false;
                    clientLicense.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    // When DeferredLicense is set after NoError, the user is told the file could
                    // not be signed and the flag stays false; otherwise NoError marks the license
                    // valid.
                    InstallErrorResults res = clientLicense.InstallDemo(InstallationModes.OneMachine);
                    switch (res)
                    {
                        case InstallErrorResults.NoError:
                            if (clientLicense.DeferredLicense)
                            {
                                string Message = string.Format("IxteRia runtime license file has been saved in '{0}' but IxteRia could not connect to its licensing server to digitally sign it. Please make sure you have internet connection and Excel process can access 'http://licensing.vendor.example' and try again. Alternatively, please send the unsigned license file (*.dlsc) to support@vendor.example and we will send you back a signed license by email.", licensePath);
                                System.Windows.Forms.MessageBox.Show(Message, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                _hasValidLicense = false;
                                return;
                            }
                            else
                            {
                                _hasValidLicense = true;
                                return;
                            }
                        // Any other install result leaves the flag false and shows no message.
                        default:
                            _hasValidLicense = false;
                            return;

                    }
                }
                else
                {
                    ClientLicense clientLicense = new ClientLicense("IxteRiaRuntime20");
                    clientLicense.LicenseFilePath = licensePath;
                    clientLicense.ServerTimeout = 30000;
                    clientLicense.DemoRequireInternet = false;
                    clientLicense.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    // The install result is not inspected and the flag is left unchanged, so this
                    // license is only verified on a later call, through the verification path, if
                    // the file exists by then.
                    clientLicense.InstallLicense(header, InstallationModes.OneMachine);
                    return;
                }
                
            }

             
            // LicensePath is recorded only on this branch, where the file already exists.
            _licensePath = licensePath;
            ClientLicense lic = new ClientLicense("IxteRiaRuntime20");
            lic.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
            lic.LicenseFilePath = licensePath;
            lic.DemoRequireInternet = false;
            lic.ServerTimeout = 30000;
          
            ValidationStatus vs = lic.VerifyLicense(false);
            // Cleared before the switch so that only a Valid status leaves it true.
            _hasValidLicense = false;
        
            switch (vs)
            {
                case ValidationStatus.Valid:
                {
                   _hasValidLicense = true;
                    break;
                }
                // An unsigned file is reported as information rather than an error, but it still
                // does not count as valid.
                case ValidationStatus.ValidUnsignedLicense:
                {
                    string Message = string.Format("Unsigned IxteRia runtime license has been found in '{0}' but IxteRia could not connect to its licensing server to digitally sign it. Please make sure you have internet connection and Excel process can access 'http://licensing.vendor.example' and try again. Alternatively, please send the unsigned license file (*.dlsc) to support@vendor.example and we will send you back a signed license by email.", licensePath);
                    System.Windows.Forms.MessageBox.Show(Message, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                }
                // Unlike LicenseChecker, each failure here shows its own box at once, so a caller
                // needs only HasValidLicense.
                case ValidationStatus.NoApplication:
                {
                    ShowErrMsg("IxteRia Runtime License verification failed: missing or incorrect application.", "IxteRia License Error");
                    break;
                }
                case ValidationStatus.SignatureVerifyFailed:
                    {
                        ShowErrMsg("IxteRia Runtime License verification failed: signature verification error.", "IxteRia License Error");
                        break;
                    }
                case ValidationStatus.InvalidCertificate:
                    {
                        ShowErrMsg("IxteRia Runtime License verification failed: invalid or missing certificate.", "IxteRia License Error");
                        break;
                    }
                case ValidationStatus.NoInstallKey:
                    {
                        ShowErrMsg("IxteRia Runtime License verification failed: missing install key.", "IxteRia License Error");
                        break;
                    }
                case ValidationStatus.IncorrectSystem:
                    {
                        ShowErrMsg("IxteRia Runtime License verification failed: incorrect system.", "IxteRia License Error");
                        break;
                    }
                case ValidationStatus.DemoExpired:
                    {
                        ShowErrMsg("IxteRia Runtime Trial has expired.", "IxteRia License Error");
                        break;
                    }
                case ValidationStatus.DemoNoInternet:
                    {
                        ShowErrMsg("Demo no internet.", "IxteRia License Error");
                        break;
                    }

                case ValidationStatus.InstallKeyDisabled:
                    {
                        ShowErrMsg("IxteRia Runtime License verification failed: install key disabled.", "IxteRia License Error");
                        break;
                    }
                case ValidationStatus.SubscriptionExpired:
                    {
                        ShowErrMsg("IxteRia Runtime License verification failed: subscription expired.", "IxteRia License Error");
                        break;
                    }
                default:
                    {
                        ShowErrMsg("IxteRia Runtime License verification failed: unknown error.", "IxteRia License Error");
                        break;
                    }
            }
        }
    }
}
