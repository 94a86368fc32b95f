// Plays Excel's part for the IxteRia add-in (IxteRia.UI) on the Office stand-in, and nothing more: starts
// Excel with a workbook, connects the add-in through COMAddIns as Excel connects a registered COM
// add-in, loads its ribbon, then opens, saves, activates and closes workbooks so that the add-in's
// handlers run. Message boxes are answered with OK, as a user would.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

static class Program
{
    const string ProgId = "IxteRia.UI.ComAddIn";
    const string AddinsKey = @"Software\Microsoft\Office\Excel\Addins\" + ProgId;

    [STAThread]
    static void Main()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var boxes = new System.Windows.Forms.Timer { Interval = 200 };
        boxes.Tick += (s, e) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                Console.WriteLine("Message box: " + box.Text);
                box.Close();
            }
        };
        boxes.Start();

        // What the add-in's installer leaves: its assembly beside Excel and its Addins key.
        Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxteRia.UI.dll"));
        using (var key = Registry.CurrentUser.CreateSubKey(AddinsKey))
            key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
        try
        {
            var excel = new Excel.Application();
            var book1 = excel.Workbooks.Add();
            excel.COMAddIns.Update();
            var addIn = excel.COMAddIns.Item(ProgId);
            addIn.Connect = true;
            Console.WriteLine("Connected " + ProgId);

            var customUI = XDocument.Parse(((IRibbonExtensibility)addIn.Object).GetCustomUI("Microsoft.Excel.Workbook")).Root;
            var ribbon = new RibbonUI();
            Call(addIn.Object, (string)customUI.Attribute("onLoad"), ribbon);
            foreach (var button in customUI.Descendants(customUI.Name.Namespace + "button"))
            {
                var enabled = (string)button.Attribute("getEnabled");
                Console.WriteLine("Ribbon button " + (string)button.Attribute("label")
                    + (enabled == null || (bool)Call(addIn.Object, enabled, null) ? "" : " (disabled)"));
            }

            var book2 = excel.Workbooks.Add();
            book2.Save();
            book1.Activate();
            book2.Close();
            Application.DoEvents();
            // With no editor pane open the add-in's handlers run through: they save and load the
            // workbooks' code and invalidate the ribbon. One that throws is listed here.
            foreach (var error in excel.HandlerErrors)
                Console.WriteLine("Add-in handler failed: " + error.GetType().Name + ": " + error.Message);
            Console.WriteLine("Workbooks open: " + excel.Workbooks.Count + ", ribbon invalidated " + ribbon.InvalidateCount + " times");
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(AddinsKey, false);
        }
    }

    /// <summary>Calls a ribbon callback by the name the ribbon XML gives, as Excel does.</summary>
    static object Call(object addIn, string callback, object argument)
    {
        return addIn.GetType().GetMethod(callback).Invoke(addIn, new[] { argument });
    }
}
