/*
 * Checks the add-in license file for this user and machine and keeps the outcome in static fields
 * that the read-only properties expose. A success is cached for the life of the process.
 * VerifyLicense builds the file path and stops with an error box if the file is absent. Otherwise
 * it asks the licensing library's ClientLicense to validate the file. A valid result sets
 * HasValidLicense, IsTrial and Expiry, and a valid but unsigned file sets HasUnsignedLicense
 * instead. Every other status only fills VerificationError, which callers must read themselves
 * because no message box is shown for it.
 */
using System;
using System.IO;
using Desaware.MachineLicense40;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace IxteRia.Registration
{
    internal class LicenseChecker
    {
        private static bool _hasValidLicense = false;
        private static bool _hasUnsignedLicense = false;
        /// <summary>
        /// Starts true, and only a non-demo license, whether signed or unsigned, sets it to false.
        /// </summary>
        private static bool _isTrial = true;
        /// <summary>
        /// Stays MinValue until a valid or unsigned license is read; a full license sets MaxValue
        /// and a trial sets its expiration date converted to UTC.
        /// </summary>
        private static DateTime _expiry = DateTime.MinValue;
        /// <summary>
        /// Empty until a verification returns a status other than the two valid ones; the
        /// missing-file path leaves it untouched.
        /// </summary>
        private static string _verificationError = "";
        private static string _licensePath = "";

        public static string VerificationError
        {
            get
            {
                return _verificationError;
            }
        }
        public static bool HasValidLicense
        {
            get
            {
                return _hasValidLicense;
            }
        }
        public static bool HasUnsignedLicense
        {
            get
            {
                return _hasUnsignedLicense;
            }
        }
        public static string LicensePath
        {
            get
            {
                return _licensePath;
            }
        }
        public static DateTime Expiry
        {
            get
            {
                return _expiry;
            }
        }
        public static bool IsTrial
        {
            get
            {
                return _isTrial;
            }
        }
        private static void ShowErrMsg(string msg, string title)
        {
            MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void VerifyLicense()
        {
            // Only a success is kept, so repeat calls after it skip the file check and the
            // library, while failed or unsigned outcomes are checked again on every call.
            if (_hasValidLicense) return;


            string user = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(user, @"Bravevex\IxteRia\Licenses");
            // The file name joins resource and machine name, e.g. "IxteRia20_PC01.dlsc" on machine
            // PC01. It must match the path Registration_Load shows for installation.
            string licensePath = Path.Combine(folder, string.Format("{0}_{1}.dlsc", "IxteRia20", Environment.MachineName));
            // A missing file shows a box and returns before LicensePath or VerificationError
            // change, so callers see only HasValidLicense still false.
            if (!File.Exists(licensePath))
            {
                ShowErrMsg("IxteRia license not found. Please go to Excel->IxteRia->License Key", "IxteRia License");
                return;
            }

            _licensePath = licensePath;

            ClientLicense clientLicense = new ClientLicense("IxteRia20");
            clientLicense.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
            clientLicense.LicenseFilePath = _licensePath;
            clientLicense.DemoRequireInternet = false;
            clientLicense.ServerTimeout = 30000;
            // The returned status alone decides every field set below, and the ClientLicense
            // object is not kept once this method returns.
            ValidationStatus vs = clientLicense.VerifyLicense(false);
          
            switch (vs)
            {
                case ValidationStatus.Valid:
                    // DemoVersion chooses between trial and full license: a trial's local
                    // expiration date is stored in UTC in Expiry, while a full license gets
                    // MaxValue, the latest possible date.
                    if (clientLicense.DemoVersion)
                    {
                        DateTime t = clientLicense.ExpirationDate;
                        _expiry = t.ToUniversalTime();
                        _isTrial = true;
                    }
                    else
                    {
                        _expiry = DateTime.MaxValue;
                        _isTrial = false;
                    }
                    _hasValidLicense = true;
                    break;

                // An unsigned but otherwise valid file fills in trial and expiry data just like
                // the valid case, yet HasValidLicense stays false, so callers tell the two apart
                // through HasUnsignedLicense.
                case ValidationStatus.ValidUnsignedLicense:
                    _hasValidLicense = false;
                    _hasUnsignedLicense = true;
                    if (clientLicense.DemoVersion)
                    {
                        _expiry = clientLicense.ExpirationDate.ToUniversalTime();
                        _isTrial = true;
                    }
                    else
                    {
                        _expiry = DateTime.MaxValue;
                        _isTrial = false;
                    }
                    break;

                // The failure statuses from here on only record a message; nothing is shown, and
                // HasValidLicense keeps its earlier value.
                case ValidationStatus.NoApplication:
                    _verificationError = "License verification failed: missing or incorrect application.";
                    break;

                case ValidationStatus.SignatureVerifyFailed:
                    _verificationError = "License verification failed: signature verification error.";
               	break;

                case ValidationStatus.InvalidCertificate:
                    _verificationError = "License verification failed: invalid or missing certificate.";
                	break;

                case ValidationStatus.NoInstallKey:
                    _verificationError = "License verification failed: missing install key.";
                	break;

                case ValidationStatus.IncorrectSystem:
                    _verificationError = "License verification failed: incorrect system.";
               	    break;

                case ValidationStatus.DemoExpired:
                    _verificationError = "License verification failed: trial has expired.";
                	break;

                case ValidationStatus.DemoNoInternet:
                    _verificationError = "License verification failed: no internet.";
                    break;

                case ValidationStatus.InstallKeyDisabled:
                    _verificationError = "License verification failed: install key disabled.";
                break;
                case ValidationStatus.SubscriptionExpired:
                    _verificationError = "License verification failed: subscription expired.";
                    break;

                // Any status without its own case gets this generic message.
                default:
                    _verificationError = "License verification failed: unknown error.";
					break;
            }
        }

    }
}
