/*
 * Opens the registration window when run with no arguments, or with the argument Trial silently
 * installs a trial license without showing any window; any other argument does nothing and the
 * process exits.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Desaware.MachineLicense40;
namespace IxteRia.Registration
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Registration());
            }
            else if (args[0] == "Trial")
            {
                try
                {
                    // The trial file is written beside the executable, not into the per-user
                    // Licenses folder that LicenseChecker reads, and any exception is swallowed so
                    // this run never shows an error.
                    string exePath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                    string licensePath = Path.Combine(exePath, string.Format("{0}_{1}.dlsc", "IxteRia20", Environment.MachineName));
                    ClientLicense cl = new ClientLicense("IxteRia20");
                    cl.LicenseFilePath = licensePath;
                    cl.ServerTimeout = 30000;
                    cl.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    cl.InstallDemo(default(InstallationModes));
                }
                catch (Exception)
                { }
            }
        }
    }
}
