using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using IxteRia.ManagedXll;
using IxteRia.UI;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxteRia.Tests
{
    /// <summary>
    /// Excel as the add-in tests need it: the stand-in with one workbook and no licence (a fresh
    /// per-user data folder), the add-in connected through COMAddIns as Excel connects it, and its
    /// ribbon loaded on a Windows Forms context, as on Excel's UI thread. Dispose detaches what
    /// the add-in attached to the process and restores the UDF settings.
    /// </summary>
    sealed class ExcelWithAddIn : IDisposable
    {
        const string ProgId = "IxteRia.UI.ComAddIn";
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        public readonly Excel.Application Excel = new Excel.Application();
        public readonly Excel.Workbook Book;
        public readonly ComAddIn AddIn;
        public readonly RibbonUI Ribbon = new RibbonUI();
        public readonly List<string> ConnectBoxes;
        public readonly string LicenseFolder;
        readonly SynchronizationContext _context = SynchronizationContext.Current;
        readonly string _files = IxteRiaUserSettings.Instance.UdfFileSources;
        readonly string _folders = IxteRiaUserSettings.Instance.UdfFolderSources;

        public ExcelWithAddIn()
        {
            LicenseFolder = Path.Combine(Boxes.FreshLocalAppData(), "Bravevex", "IxteRia", "Licenses");
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            Book = Excel.Workbooks.Add();
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Excel\Addins\" + ProgId))
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            Excel.COMAddIns.Update();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\Excel\Addins\" + ProgId, false);
            var comAddIn = Excel.COMAddIns.Item(typeof(ComAddIn).FullName);
            ConnectBoxes = Boxes.Closing(() => comAddIn.Connect = true);
            AddIn = (ComAddIn)comAddIn.Object;
            AddIn.OnLoad(Ribbon);
        }

        /// <summary>Calls one of the add-in's private steps.</summary>
        public object Call(string method, params object[] args)
        {
            return typeof(ComAddIn).GetMethod(method, Private).Invoke(AddIn, args);
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= (ResolveEventHandler)Delegate.CreateDelegate(
                typeof(ResolveEventHandler), AddIn, typeof(ComAddIn).GetMethod("currentDomain_AssemblyResolve", Private));
            AppDomain.CurrentDomain.UnhandledException -= (UnhandledExceptionEventHandler)Delegate.CreateDelegate(
                typeof(UnhandledExceptionEventHandler), AddIn, typeof(ComAddIn).GetMethod("currentDomain_UnhandledException", Private));
            ((FileSystemWatcher)typeof(ComAddIn).GetField("_licenseWatcher", Private).GetValue(AddIn)).Dispose();
            IxteRiaUserSettings.Instance.UdfFileSources = _files;
            IxteRiaUserSettings.Instance.UdfFolderSources = _folders;
            SynchronizationContext.SetSynchronizationContext(_context);
        }
    }
}
