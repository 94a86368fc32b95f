/*
 * Dialog through which the user installs either a full license from an installation code or a
 * trial license into the per-user Licenses folder. On load it creates that folder and shows the
 * fixed file path. The code entry control's event switches the Install button between full and
 * trial wording. Clicking Install configures the designer-made ClientLicense, runs the matching
 * install call and shows at most one message for the result before closing the form.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Desaware.MachineLicense40;
using System.Diagnostics;

namespace IxteRia.Registration
{
    public class Registration : System.Windows.Forms.Form
    {

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created in InitializeComponent with its resource name; cmdInstall_Click sets the file
        /// path, timeout and credentials before each install.
        /// </summary>
        private Desaware.MachineLicense40.ClientLicense clientLicense;
        internal Desaware.MachineLicense40.CodeEntryControl codeEntryControl;
        internal System.Windows.Forms.Label label1;
        /// <summary>
        /// Read-only in the designer, so the install always targets the path Registration_Load
        /// builds, which is the same path LicenseChecker later verifies.
        /// </summary>
        internal System.Windows.Forms.TextBox txtLicensePath;
        internal System.Windows.Forms.Button cmdCancel;
        internal System.Windows.Forms.Label label2;
        internal System.Windows.Forms.Button cmdInstall;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
        private System.Windows.Forms.LinkLabel linkLabelBuyLicense;
        private ErrorProvider errorProvider;

        public Registration()
        {


            InitializeComponent();
        }

        private void cmdCancel_Click(System.Object sender, System.EventArgs e)
        {
            Close();
        }
        private void cmdInstall_Click(System.Object sender, System.EventArgs e)
        {

            // Starts as CertificateError, so if the install call throws, the swallowed exception
            // still produces the certificate error message instead of nothing.
            Desaware.MachineLicense40.InstallErrorResults result = Desaware.MachineLicense40.InstallErrorResults.CertificateError;
            // Errors collect here and information goes into Message; the switch fills at most one
            // of the two, and an empty one is not shown.
            System.Text.StringBuilder ErrorMessage = new System.Text.StringBuilder();

            string code = this.codeEntryControl.InstallCode;

            // The installation process requires internet access.
            this.Cursor = Cursors.WaitCursor;
            // Both buttons are disabled because the install call below runs on the UI thread while
            // it contacts the server; they are enabled again after the result switch.
            cmdCancel.Enabled = false;
            cmdInstall.Enabled = false;

            clientLicense.LicenseFilePath = this.txtLicensePath.Text;
            clientLicense.ServerTimeout = 30000;
            clientLicense.DemoRequireInternet = false;
            clientLicense.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;

            // A null InstallCode selects the trial path; the button caption set in
            // codeEntryControl_LicenseCodeEntered shows the user which path will run.
            if (code == null)
            {
                // Trial install request.
                try
                {
                    result = clientLicense.InstallDemo(InstallationModes.OneMachine);
                }
                catch (System.Exception)
                {
                }
            }
            else
            {
                // Full License bound by one machine.

                try
                {
                    result = clientLicense.InstallLicense(code, InstallationModes.OneMachine);
                }
                catch (System.Exception)
                {
                }
            }
            this.Cursor = Cursors.Arrow;
            // Display an appropriate status message.
            string Message = "";
            // Each result maps to either an information or an error text;
            // ServerReinstallSuccessAfterReset and any result without a case show nothing, and the
            // form still closes.
            switch (result)
            {
                case Desaware.MachineLicense40.InstallErrorResults.NoError:

                    Message = "Signed license file has been saved.";
                    break;

                // These three results share one message: the license file was written but the
                // server did not sign it.
                case Desaware.MachineLicense40.InstallErrorResults.DemoErrorAttemptingToContactServer:
                   
                case Desaware.MachineLicense40.InstallErrorResults.DemoServerUnavailable:
                case Desaware.MachineLicense40.InstallErrorResults.ServerDemoExists:

                    Message = "License file has been saved but IxteRia could not connect to its licensing server to digitally sign it. Please make sure you have internet connection and Excel process can access 'http://licensing.vendor.example' and try again. Alternatively, please send the unsigned license file (*.dlsc) to support@vendor.example and we will send you back a signed license by email.";

                    break;

                case Desaware.MachineLicense40.InstallErrorResults.ServerNewInstallSuccess:

                    Message = "License file has been saved.";
                    break;

                case Desaware.MachineLicense40.InstallErrorResults.ServerDisabled:

                    ErrorMessage.Append("Installation key is disabled.");
                    break;

                case Desaware.MachineLicense40.InstallErrorResults.ServerInvalidInstallationCode:

                    ErrorMessage.Append("The installation code is invalid.");
                    break;

                case Desaware.MachineLicense40.InstallErrorResults.CertificateError:

                    ErrorMessage.Append("The certificate public key is invalid.");
                    break;

                case Desaware.MachineLicense40.InstallErrorResults.ServerError:

                    ErrorMessage.Append("Installation failed due to server error.");
                    ErrorMessage.Append("\r\n");
                    ErrorMessage.Append("Please contact support@vendor.example");
                    break;

                case Desaware.MachineLicense40.InstallErrorResults.ServerInvalidApplication:

                    ErrorMessage.Append("Installation failed. No application found");
                    break;

                case Desaware.MachineLicense40.InstallErrorResults.FileA_SingleInstall:

                    ErrorMessage.Append("Installation failed. Full license exists on machine.");
                    break;
                case Desaware.MachineLicense40.InstallErrorResults.DemoExpired:

                    ErrorMessage.Append("Trial has expired.");
                    break;
                case Desaware.MachineLicense40.InstallErrorResults.DemoErrorSavingLicenseFile:
                    ErrorMessage.Append("Unable to save license. Please make sure that your user account has write access to the folder.");
                    break;

                case Desaware.MachineLicense40.InstallErrorResults.ServerSubscriptionExpired:
                    ErrorMessage.Append("Subscription expired.");
                    break;

                 case Desaware.MachineLicense40.InstallErrorResults.ServerDBUpdateConflict:
                    ErrorMessage.Append("Update DB conflict.");
                    break;

                 case Desaware.MachineLicense40.InstallErrorResults.PluginBlock:
                    ErrorMessage.Append("Plugin block.");
                    break;

                // Although this text says the installation was allowed, it is shown in the error
                // box because it is appended to ErrorMessage.
                case Desaware.MachineLicense40.InstallErrorResults.ServerInstallationCodeInUse:

                    ErrorMessage.Append("The installation code you have specified has been used on multiple systems.");
                    ErrorMessage.Append("\r\n");
                    ErrorMessage.Append("The installation has been allowed, but you should verify the terms on your license ");
                    ErrorMessage.Append("and check that you are in compliance.");
                    break;


                case Desaware.MachineLicense40.InstallErrorResults.ServerExceededInstalls:


                    ErrorMessage.Append("The number of systems on which this installation code can be use has been exceeded.");
                    ErrorMessage.Append("\r\n");
                    ErrorMessage.Append("Please contact support@vendor.example for information on purchasing additional licenses.");
                    break;

                case Desaware.MachineLicense40.InstallErrorResults.ServerReinstallSuccessAfterReset:

                    // Skip this.
                    break;

            }
            cmdCancel.Enabled = true;
            cmdInstall.Enabled = true;
            // The information box comes first, then the error box; after the switch at most one of
            // them has text.
            if (!string.IsNullOrEmpty(Message))
            {
                System.Windows.Forms.MessageBox.Show(Message, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                 
            }
            if (!string.IsNullOrEmpty(ErrorMessage.ToString()))
            {
                System.Windows.Forms.MessageBox.Show(ErrorMessage.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                
            }
            // The form closes after every attempt, success or failure, so trying again means
            // reopening the dialog.
            Close();


           
        }


        #region Code Entry Control Events

        /// <summary>
        /// A valid code enables Install and gives it the full-license caption; any other code only
        /// restores the trial caption and leaves the button's Enabled state unchanged.
        /// </summary>
        private void codeEntryControl_LicenseCodeEntered(object Sender, Desaware.MachineLicense40.CodeEntryEventArgs e)
        {
            if (e.IsValid)
            {
                this.cmdInstall.Enabled = true;
                this.cmdInstall.Text = "Install";
            }
            else
            {
                this.cmdInstall.Text = "Install Trial";
            }
        }

        /// <summary>
        /// Creates the Licenses folder if it is absent so the install can write there, then builds
        /// the file name from the resource name and machine name; on machine PC01, for example, the
        /// name ends in _PC01.dlsc.
        /// </summary>
        private void Registration_Load(object sender, EventArgs e)
        {
            string user = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(user, @"Bravevex\IxteRia\Licenses");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
 
            string licensePath = Path.Combine(folder, string.Format("{0}_{1}.dlsc", "IxteRia20", Environment.MachineName));
            txtLicensePath.Text = licensePath;
        }

        private void linkLabelBuyLicense_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            
            try
            {
                // A failure to start the browser is ignored, and the link does nothing else.
                System.Diagnostics.Process.Start("http://www.vendor.example");
            }
            catch(Exception){

            }
            
        }

        #endregion

  

        #region Windows Form Designer generated code

        /// <summary>
        /// Disposing components also disposes the ClientLicense and ErrorProvider, because both
        /// were created with this container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// clientLicense.ResourceName below must stay "IxteRia20" to match the name LicenseChecker
        /// verifies.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.clientLicense = new Desaware.MachineLicense40.ClientLicense(this.components);
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.codeEntryControl = new Desaware.MachineLicense40.CodeEntryControl();
            this.label1 = new System.Windows.Forms.Label();
            this.txtLicensePath = new System.Windows.Forms.TextBox();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.cmdInstall = new System.Windows.Forms.Button();
            this.linkLabelBuyLicense = new System.Windows.Forms.LinkLabel();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // clientLicense
            // 
            this.clientLicense.ApplicationName = null;
            this.clientLicense.CustomData = null;
            this.clientLicense.DefaultMatchAlgorithm = Desaware.MachineLicense40.MatchAlgorithms.Common;
            this.clientLicense.ExtraInstallData = null;
            this.clientLicense.LicenseServers = null;
            this.clientLicense.PublicKey = null;
            this.clientLicense.ResourceName = "IxteRia20";
            this.clientLicense.SubscriptionExpiration = -1;
            this.clientLicense.TimerServerSettings = Desaware.MachineLicense40.TimeServerOptions.UseCloseInTime;
            this.clientLicense.VerificationMode = Desaware.MachineLicense40.VerificationModes.AutomaticCheckSignedFirst;
            // 
            // codeEntryControl
            // 
            this.codeEntryControl.BackColor = System.Drawing.SystemColors.Control;
            this.codeEntryControl.Font = new System.Drawing.Font("Courier New", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.codeEntryControl.License = null;
            this.codeEntryControl.Location = new System.Drawing.Point(14, 52);
            this.codeEntryControl.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.codeEntryControl.Name = "codeEntryControl";
            this.codeEntryControl.Size = new System.Drawing.Size(280, 20);
            this.codeEntryControl.TabIndex = 41;
            this.codeEntryControl.ToolTip = null;
            this.codeEntryControl.LicenseCodeEntered += new Desaware.MachineLicense40.CodeEntryControl.LicenseCodeEnteredEventHandler(this.codeEntryControl_LicenseCodeEntered);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(11, 85);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(409, 33);
            this.label1.TabIndex = 38;
            this.label1.Text = "License Path (for current user, the same installation code can be used by other u" +
    "sers on this computer)";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtLicensePath
            // 
            this.txtLicensePath.Location = new System.Drawing.Point(15, 128);
            this.txtLicensePath.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.txtLicensePath.Name = "txtLicensePath";
            this.txtLicensePath.ReadOnly = true;
            this.txtLicensePath.Size = new System.Drawing.Size(450, 22);
            this.txtLicensePath.TabIndex = 37;
            // 
            // cmdCancel
            // 
            this.cmdCancel.CausesValidation = false;
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdCancel.Location = new System.Drawing.Point(266, 163);
            this.cmdCancel.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(86, 24);
            this.cmdCancel.TabIndex = 36;
            this.cmdCancel.Text = "Close";
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(11, 24);
            this.label2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(429, 26);
            this.label2.TabIndex = 34;
            this.label2.Text = "Enter your installation code to install full license or install trial.";
            // 
            // cmdInstall
            // 
            this.cmdInstall.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdInstall.Location = new System.Drawing.Point(376, 162);
            this.cmdInstall.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.cmdInstall.Name = "cmdInstall";
            this.cmdInstall.Size = new System.Drawing.Size(89, 25);
            this.cmdInstall.TabIndex = 33;
            this.cmdInstall.Text = "Install Trial";
            this.cmdInstall.Click += new System.EventHandler(this.cmdInstall_Click);
            // 
            // linkLabelBuyLicense
            // 
            this.linkLabelBuyLicense.AutoSize = true;
            this.linkLabelBuyLicense.CausesValidation = false;
            this.linkLabelBuyLicense.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkLabelBuyLicense.Location = new System.Drawing.Point(170, 168);
            this.linkLabelBuyLicense.Name = "linkLabelBuyLicense";
            this.linkLabelBuyLicense.Size = new System.Drawing.Size(69, 15);
            this.linkLabelBuyLicense.TabIndex = 42;
            this.linkLabelBuyLicense.TabStop = true;
            this.linkLabelBuyLicense.Text = "Buy License";
            this.linkLabelBuyLicense.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelBuyLicense_LinkClicked);
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // Registration
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(476, 204);
            this.Controls.Add(this.linkLabelBuyLicense);
            this.Controls.Add(this.codeEntryControl);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtLicensePath);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cmdInstall);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Registration";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "IxteRia License";
            this.Load += new System.EventHandler(this.Registration_Load);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
