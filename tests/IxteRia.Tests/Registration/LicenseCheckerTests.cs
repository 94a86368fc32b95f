/*
 * Runs the add-in and runtime license checks against a fresh, empty local application data folder,
 * closing any message boxes they show and comparing their text. Each test first verifies with no
 * license file, then writes a minimal unsigned file at the expected path and verifies again. Both
 * checks end with HasValidLicense false. The add-in check records its signature failure in
 * VerificationError, while the runtime check reports it in a box.
 */
using System;
using System.IO;
using IxteRia.Registration;
using IxteRia.Ribbon;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace IxteRia.Tests
{
    public class LicenseCheckerTests
    {
        static string LicenseFile(string appData, string resource)
        {
            // Builds the per-machine license path under the app data folder: the resource name, an
            // underscore, the machine name and .dlsc.
            return Path.Combine(appData, @"Bravevex\IxteRia\Licenses", resource + "_" + Environment.MachineName + ".dlsc");
        }

        [Fact]
        public void AddInLicenseIsNotFoundThenRefusedVerification()
        {
            var file = LicenseFile(Boxes.FreshLocalAppData(), "IxteRia20");

            var boxes = Boxes.Closing(LicenseChecker.VerifyLicense);
            // With no file present, the add-in check shows a single box that points the user to
            // the License Key command.
            Assert.Equal(new[] { "IxteRia License: IxteRia license not found. Please go to Excel->IxteRia->License Key" }, boxes);
            Assert.False(LicenseChecker.HasValidLicense);

            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // An empty License element has no signature. The file is found but fails verification
            // silently, and the reason goes to VerificationError.
            File.WriteAllText(file, "<License />");
            boxes = Boxes.Closing(LicenseChecker.VerifyLicense);
            Assert.Empty(boxes);
            Assert.Equal("License verification failed: signature verification error.", LicenseChecker.VerificationError);
            Assert.False(LicenseChecker.HasValidLicense);
        }

        [Fact]
        public void RuntimeLicenseInstallsTheWorkbookKeyWhichIsRefusedThenVerificationFails()
        {
            var file = LicenseFile(Boxes.FreshLocalAppData(), "IxteRiaRuntime20");
            var app = new Microsoft.Office.Interop.Excel.Application();
            ExcelApplication.Current = app;
            // The active workbook carries a runtime key in a custom XML part, which the runtime
            // check reads.
            app.Workbooks.Add().CustomXMLParts.Add("<IxteRiaRuntimeLicenseKey>AAAA-BBBB-CCCC</IxteRiaRuntimeLicenseKey>");

            var boxes = Boxes.Closing(RuntimeLicenseChecker.VerifyLicense);
            Assert.Empty(boxes);
            // Verification creates the license folder, but the key is refused, so no license file
            // is written.
            Assert.True(Directory.Exists(Path.GetDirectoryName(file)));
            Assert.False(File.Exists(file));
            Assert.False(RuntimeLicenseChecker.HasValidLicense);

            File.WriteAllText(file, "<License />");
            boxes = Boxes.Closing(RuntimeLicenseChecker.VerifyLicense);
            // Unlike the add-in check, a bad runtime license file is reported in an error box.
            Assert.Equal(new[] { "IxteRia License Error: IxteRia Runtime License verification failed: signature verification error." }, boxes);
            Assert.False(RuntimeLicenseChecker.HasValidLicense);
        }
    }
}
