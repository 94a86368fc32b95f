using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IxteRia.Tests
{
    public class RegistrationProgramTests
    {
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
                if (form == null || title != null) return;
                title = form.Text;
                path = form.txtLicensePath.Text;
                form.codeEntryControl.Controls[0].Text = "ABCD-1234";
                label = form.cmdInstall.Text;
                form.BeginInvoke((System.Action)form.cmdInstall.PerformClick);
            });

            Assert.Equal("IxteRia License", title);
            Assert.Equal(Path.Combine(appData, @"Bravevex\IxteRia\Licenses", "IxteRia20_" + System.Environment.MachineName + ".dlsc"), path);
            Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
            Assert.Equal("Install Trial", label);
            Assert.Equal(new[] { "Error: Installation failed. No application found" }, boxes);
            Assert.False(File.Exists(path));
        }
    }
}
