using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Extensibility;
using IxteRia.Ribbon;
using Microsoft.Office.Interop.Excel;

namespace IxteRia.ManagedXll
{
    /// <summary>
    /// The COM add-in that xlInit registers so that Excel connects it: its connection hands over
    /// the Excel application that the workbook steps (ExcelApplication.Current) work on, and
    /// closing a workbook runs its assemblies' close hooks.
    /// </summary>
    [ComVisible(true)]
    public class DummyRibbon : XlRibbon
    {
        public override void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            base.OnConnection(application, connectMode, addInInst, ref custom);
            ExcelApplication.Current = applicationObject;
            applicationObject.WorkbookBeforeClose += (Workbook Wb, ref bool Cancel) => Initializer.closeEmbedded(Wb);
        }

        /// <summary>
        /// Assemblies loaded from a workbook's bytes are not found by name by the loader: an
        /// assembly already loaded under the requested name answers.
        /// </summary>
        public static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
        }
    }
}
