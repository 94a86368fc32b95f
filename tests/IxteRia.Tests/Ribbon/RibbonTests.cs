/*
 * Covers the ribbon support: per-user COM registration of a type, connecting an embedded ribbon to
 * a running Excel instance, and the helpers that read custom XML parts of the active workbook.
 * TestRibbon exposes the application object its base class holds, and it creates a TestPane task
 * pane once the task pane factory is available. Each Excel test sets ExcelApplication.Current to
 * its new instance before calling the ribbon or workbook helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IxteRia.Ribbon;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxteRia.Tests
{
    /// <summary>
    /// An empty user control, used both as the type registered for COM and as the content of the
    /// test task pane.
    /// </summary>
    public class TestPane : UserControl
    {
    }

    public class TestRibbon : XlRibbon
    {
        /// <summary>
        /// Exposes the base class's applicationObject so the test can compare it with the Excel
        /// instance it started.
        /// </summary>
        public static Excel.Application Application { get { return applicationObject; } }
        public static CustomTaskPane Pane;

        /// <summary>
        /// Runs once the custom task pane factory is ready, and Pane stays null until then.
        /// </summary>
        public override void OnCTPFactoryAvailable()
        {
            Pane = CreateCustomTaskPane(typeof(TestPane), "Test pane");
        }
    }

    public class RibbonTests
    {
        [Fact]
        public void ComRegistrationWritesAndRemovesThePerUserKeys()
        {
            var progId = ComRegistration.GetProgId(typeof(TestPane));
            Assert.Equal("IxteRia.Tests.TestPane.0.0.0.0.", progId);

            var clsid = ComRegistration.RegisterTypeForCOM(typeof(TestPane));
            // Registration writes under HKCU\Software\Classes: the ProgID's CLSID value, and an
            // InprocServer32 key that names the class and its assembly.
            Assert.Equal(clsid, Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId + @"\CLSID").GetValue(""));
            var server = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32");
            Assert.Equal(typeof(TestPane).FullName, server.GetValue("Class"));
            Assert.Equal(typeof(TestPane).Assembly.FullName, server.GetValue("Assembly"));

            ComRegistration.UnregisterTypeForCOM(typeof(TestPane), clsid);
            // Unregistering deletes both the ProgID key and the CLSID key.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid));
        }

        [Fact]
        public void EmbeddedRibbonConnectsToTheRunningExcelAndCreatesItsTaskPane()
        {
            var app = new Excel.Application();
            ExcelApplication.Current = app;
            app.Workbooks.Add();

            // The reload runs inside Boxes.Closing, so any box would be closed and recorded. None
            // is expected.
            var boxes = Boxes.Closing(() => ExcelApplication.ReloadEmbeddedRibbons(new[] { typeof(TestRibbon) }));

            Assert.Empty(boxes);
            Assert.Same(app, TestRibbon.Application);
            Assert.IsType<TestPane>(TestRibbon.Pane.ContentControl);
            // The ribbon is connected in Excel's COMAddIns, yet no Office add-in key is left under
            // HKCU, and the reload caused exactly one calculation.
            Assert.True(app.COMAddIns.Item(ComRegistration.GetProgId(typeof(TestRibbon))).Connect);
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins\" + ComRegistration.GetProgId(typeof(TestRibbon))));
            Assert.Equal(1, app.CalculationCount);
        }

        [Fact]
        public void WorkbookHelpersReadTheActiveWorkbooksParts()
        {
            var app = new Excel.Application();
            ExcelApplication.Current = app;
            var parts = app.Workbooks.Add().CustomXMLParts;
            // The same assembly's bytes, base64-encoded, go into both the references part and the
            // customization part.
            var dll = Convert.ToBase64String(File.ReadAllBytes(typeof(Desaware.MachineLicense40.ClientLicense).Assembly.Location));
            parts.Add("<IxteRiaRuntimeLicenseKey>AAAA-BBBB</IxteRiaRuntimeLicenseKey>");
            parts.Add("<IxteRiaRefs><Item FileName=\"Lic.dll\">" + dll + "</Item></IxteRiaRefs>");
            parts.Add("<csdlld571f522217a4bae9adf9d0d6088ecb9>" + dll + "</csdlld571f522217a4bae9adf9d0d6088ecb9>");

            Assert.Equal("AAAA-BBBB", ExcelApplication.GetActiveWorkbookLicenseKey());
            Assert.Equal("Desaware.MachineLicense40", ExcelApplication.GetActiveWorkbookRefAssemblies().Single().GetName().Name);
            // The virtual reference keeps the item's FileName and places it under C:\.
            Assert.Equal("C:\\Lic.dll", ExcelApplication.GetActiveWorkbookVirtualRefAssemblies().Single().Item1);
            Assert.Equal("Desaware.MachineLicense40", ExcelApplication.GetActiveWorkbookCustomizationAssemblies().Single().GetName().Name);

            // A new workbook calculates automatically, so this call recalculates. After the switch
            // to manual, the second call does nothing, which leaves a count of one.
            ExcelApplication.ForceCalculateIfAutomatic();
            app.Calculation = Excel.XlCalculation.xlCalculationManual;
            ExcelApplication.ForceCalculateIfAutomatic();
            Assert.Equal(1, app.CalculationCount);
        }
    }
}
