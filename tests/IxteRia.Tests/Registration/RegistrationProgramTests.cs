/*
 * Runs the registration program's non-public Main through reflection, with and without arguments,
 * while Boxes.Closing closes message boxes and drives the form from its timer. With no argument,
 * Main shows the Registration form. The tick callbacks act on that form once, guarded by a flag,
 * and post clicks with BeginInvoke because the timer does not tick again while tick runs. The
 * tests check the form's defaults, a refused trial install, a buy link whose failure shows no box,
 * and that the Trial and other arguments show nothing.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IxteRia.Tests
{
    public class RegistrationProgramTests
    {
        /// <summary>
        /// With params, Main() passes an empty array. Wrapping the array in an object[] makes
        /// Invoke pass it as the single string[] argument instead of spreading its elements.
        /// </summary>
        static void Main(params string[] args)
        {
            typeof(IxteRia.Registration.Registration).Assembly.GetType("IxteRia.Registration.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void NoArgumentOpensTheFormWhoseTrialInstallIsRefused()
        {
            var appData = Boxes.FreshLocalAppData();
            string title = null, path = null, label = null;
            var boxes = Boxes.Closing(() => Main(), () =>
            {
                var form = Application.OpenForms["Registration"] as IxteRia.Registration.Registration;
                // The title guard makes the form be read and the click be posted only on the first
                // tick while the form is open.
                if (form == null || title != null) return;
                title = form.Text;
                path = form.txtLicensePath.Text;
                // Types a made-up code into the first control of the code entry.
                form.codeEntryControl.Controls[0].Text = "ABCD-1234";
                label = form.cmdInstall.Text;
                // The click is posted rather than performed here, so the error box it raises opens
                // outside tick and is closed on a later tick.
                form.BeginInvoke((System.Action)form.cmdInstall.PerformClick);
            });

            Assert.Equal("IxteRia License", title);
            // The form proposes the same per-machine license path under local app data that the
            // license checker uses.
            Assert.Equal(Path.Combine(appData, @"Bravevex\IxteRia\Licenses", "IxteRia20_" + System.Environment.MachineName + ".dlsc"), path);
            Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
            Assert.Equal("Install Trial", label);
            Assert.Equal(new[] { "Error: Installation failed. No application found" }, boxes);
            Assert.False(File.Exists(path));
        }
    
        [Fact]
        public void BuyLinkIgnoresAFailedBrowserAndCloseClosesTheForm()
        {
            Boxes.FreshLocalAppData();
            bool clicked = false;
            var boxes = Boxes.Closing(() => Main(), () =>
            {
                var form = Application.OpenForms["Registration"];
                if (form == null || clicked) return;
                clicked = true;
                var link = (LinkLabel)form.Controls["linkLabelBuyLicense"];
                // Invokes OnLinkClicked directly to raise the link's click as a user would. A
                // failed browser launch in the handler must show no box.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                ((Button)form.Controls["cmdCancel"]).PerformClick();
            });

            Assert.True(clicked);
            Assert.Empty(boxes);
        }

        [Fact]
        public void TrialArgumentInstallsNothingAndOtherArgumentsDoNothing()
        {
            // The trial argument must not leave a license file beside the test runner's
            // executable.
            var beside = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "IxteRia20_" + System.Environment.MachineName + ".dlsc");

            var boxes = Boxes.Closing(() => { Main("Trial"); Main("Other"); });

            Assert.Empty(boxes);
            Assert.False(File.Exists(beside));
        }
    }
}
