/*
 * Finds the running Excel application and works on its active workbook: it reads text and
 * base64-encoded assemblies from the workbook's custom XML parts, registers a bootstrap XLL, and
 * connects ribbon types as COM add-ins for each workbook. Current is either set from outside
 * (DummyRibbon does so on connection) or found by TryGetExcelApp, which walks the main window's
 * children; the other members read it and do nothing, or return empty results, while it is null. A
 * workbook gets its index when it is first seen as active, and that index keys the add-ins
 * connected for it, so a later reload or unload for the same workbook disconnects what an earlier
 * reload connected. Several methods end by recalculating when calculation is automatic and ignore
 * any error from Calculate.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Linq;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace IxteRia.Ribbon
{
    // Many kudos to 
    // https://stackoverflow.com/questions/18721610/vsto-addin-how-to-get-reference-of-current-excel-application-excel-instance
    // https://stackoverflow.com/questions/419136/ihooksite-callwndprocret-excel-add-ins-com-and-the-unbound-problem-is-back

    public class ExcelApplication
    {
        /// <summary>
        /// Shared by every member; it stays null until TryGetExcelApp finds a window or the Current
        /// setter is called.
        /// </summary>
        static Application _current = null;

        /// <summary>
        /// Signature of the EnumChildWindows callback: returning false stops the enumeration, and
        /// lParam carries the found handle back out by reference.
        /// </summary>
        public delegate bool EnumChildCallback(int hwnd, ref int lParam);
        [DllImport("Oleacc.dll")]
        public static extern int AccessibleObjectFromWindow(int hwnd, uint dwObjectID, byte[] riid, ref Window ptr);
        [DllImport("User32.dll")]
        public static extern bool EnumChildWindows(int hWndParent, ExcelApplication.EnumChildCallback lpEnumFunc, ref int lParam);
        [DllImport("User32.dll")]
        public static extern int GetClassName(int hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Stops at the first child whose window class name is "EXCEL7" and stores that child's
        /// handle in lParam; every other window returns true so the enumeration goes on.
        /// </summary>
        public static bool EnumChildProc(int hwndChild, ref int lParam)
        {
            StringBuilder buf = new StringBuilder(128);
            GetClassName(hwndChild, buf, 128);
            if (buf.ToString() == "EXCEL7")
            {
                lParam = hwndChild;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A workbook's position in this list is its workbook index; this class only ever adds
        /// entries, so an index handed out earlier keeps pointing at the same entry.
        /// </summary>
        static private readonly List<Workbook> _workbooks = new List<Workbook>();
        /// <summary>
        /// Keyed by workbook index; holds the COM add-ins that ReloadEmbeddedRibbons connected for
        /// that workbook, so that a later reload or unload can disconnect them.
        /// </summary>
        static private readonly Dictionary<int, List<Microsoft.Office.Core.COMAddIn>> _addinsPerWbk = new Dictionary<int, List<Microsoft.Office.Core.COMAddIn>>();

        /// <summary>
        /// If there is no main window or no "EXCEL7" child, or if the accessibility call returns a
        /// negative result, Current is left unchanged.
        /// </summary>
        public static void TryGetExcelApp()
        {
            int hwnd = (int)Process.GetCurrentProcess().MainWindowHandle;
            int hwndChild = 0;
            if (hwnd != 0)
            {
                // Keeping the delegate in a static field means it stays reachable while native
                // code holds the callback.
                cb = new EnumChildCallback(EnumChildProc);
                EnumChildWindows(hwnd, cb, ref hwndChild);
                if (hwndChild != 0)
                {
                    Guid guid_win = new Guid("{00020400-0000-0000-C000-000000000046}");
                    Window win = null;
                    // A negative return is a failure code, and win is read only when the result is
                    // zero or above.
                    int err_win = AccessibleObjectFromWindow(hwndChild, 0xFFFFFFF0, guid_win.ToByteArray(), ref win);
                    if (err_win >= 0)
                    {
                        _current = win.Application;
                    }
                }
            }
        }

        private static EnumChildCallback cb;

        /// <summary>
        /// Adds the active workbook on first sight. For example, if workbook A and then workbook B
        /// become active, A gets 0 and B gets 1. Matching uses Contains and IndexOf on the COM
        /// wrapper objects. The result is -1 when there is no Excel or no active workbook.
        /// </summary>
        public static int ActiveWorkbookIndex
        {
            get
            {
                Workbook wb = ActiveWorkbook;
                if (wb == null)
                    return -1;
                if (_workbooks.Contains(wb))
                    return _workbooks.IndexOf(wb);
                _workbooks.Add(wb);
                return _workbooks.IndexOf(wb);
            }
        }

        /// <summary>
        /// Unlike ActiveWorkbookIndex this never adds, so a workbook that has not yet been seen as
        /// active gives -1.
        /// </summary>
        public static int GetWorkbookIndex(Workbook wbk)
        {
            if (_workbooks.Contains(wbk))
                return _workbooks.IndexOf(wbk);
            else
                return -1;
        }

        /// <summary>
        /// The setter simply replaces the shared instance; nothing is released or checked.
        /// </summary>
        public static Application Current
        {
            get
            {
                return ExcelApplication._current;
            }
            set
            {
                ExcelApplication._current = value;
            }
        }

        /// <summary>
        /// Null when Current is null or when Excel has no active workbook.
        /// </summary>
        public static Workbook ActiveWorkbook
        {
            get
            {
                Application app = ExcelApplication.Current;
                if (app != null)
                    return app.ActiveWorkbook;
                return null;
            }
        }

        /// <summary>
        /// Tries to get the IxteRia runtime license key embedded in the active workbook.
        /// </summary>
        public static string GetActiveWorkbookLicenseKey()
        {
            Workbook wb = ActiveWorkbook;

            if (wb == null)
                return "";

            // Custom XML parts are indexed from 1. Only the first part whose raw text contains the
            // tag name is parsed, and the text of its first element with that name is returned;
            // the result is null if the text matched but no such element exists. With no workbook
            // or no matching part the result is an empty string.
            Microsoft.Office.Core.CustomXMLParts customXmlParts = wb.CustomXMLParts;
            for (int i = 1; i <= customXmlParts.Count; i++)
            {
                Microsoft.Office.Core.CustomXMLPart part = customXmlParts[i];
                if (part.XML.Contains("IxteRiaRuntimeLicenseKey"))
                {
                    var xdoc = System.Xml.Linq.XDocument.Parse(part.XML);
                    var ret = xdoc.Descendants("IxteRiaRuntimeLicenseKey").Select(x => x.Value).FirstOrDefault();
                    return ret;
                }
            }
            return "";
        }


        /// <summary>
        /// Tries to get the references to assemblies that are embedded in XL as domain assembly load.
        /// </summary>
        public static Assembly[] GetActiveWorkbookRefAssemblies()
        {
            Workbook wb = ActiveWorkbook;

            if (wb == null)
                return new Assembly[0];

            // Only the first part whose text contains "IxteRiaRefs" is used. Each Item element
            // under it holds a base64 assembly image, which is loaded into the current application
            // domain. Bad XML or bad base64 throws out of this method.
            Microsoft.Office.Core.CustomXMLParts customXmlParts = wb.CustomXMLParts;
            string searchStr = "IxteRiaRefs";
            for (int i = 1; i <= customXmlParts.Count; i++)
            {
                Microsoft.Office.Core.CustomXMLPart part = customXmlParts[i];
                if (part.XML.Contains(searchStr))
                {
                    var xdoc = System.Xml.Linq.XDocument.Parse(part.XML);

                    var items = xdoc.Descendants(searchStr).Descendants("Item");

                    return items
                        .Select(x => Assembly.Load(Convert.FromBase64String(x.Value)))
                        .ToArray();
                }
            }


            return new Assembly[0];
        }


        /// <summary>
        /// Tries to get the references to assemblies that are embedded in XL as virtual reference.
        /// </summary>
        public static Tuple<string,byte[]>[] GetActiveWorkbookVirtualRefAssemblies()
        {
            Workbook wb = ActiveWorkbook;

            if (wb == null)
                return new Tuple<string, byte[]>[0];

            Microsoft.Office.Core.CustomXMLParts customXmlParts = wb.CustomXMLParts;
            string searchStr = "IxteRiaRefs";
            for (int i = 1; i <= customXmlParts.Count; i++)
            {
                Microsoft.Office.Core.CustomXMLPart part = customXmlParts[i];
                if (part.XML.Contains(searchStr))
                {
                    var xdoc = System.Xml.Linq.XDocument.Parse(part.XML);

                    var items = xdoc.Descendants(searchStr).Descendants("Item");

                    // Each Item becomes a pair of a path, formed from "C:\\" and its FileName
                    // attribute, and its decoded bytes; no file is written here. An Item without a
                    // FileName attribute throws.
                    return items
                        .Select(x => new Tuple<string,byte[]>("C:\\" + x.Attribute("FileName").Value, Convert.FromBase64String(x.Value)))
                        .ToArray();
                }
            }


            return new Tuple<string,byte[]>[0];
        }

        /// <summary>
        /// Skipped when there is no Excel, no active workbook, or calculation is not automatic; an
        /// exception from Calculate is ignored.
        /// </summary>
        public static void ForceCalculateIfAutomatic()
        {
            if (ExcelApplication.Current != null)
            {
                if (ExcelApplication.Current.ActiveWorkbook != null)
                {
                    if (ExcelApplication.Current.Calculation == XlCalculation.xlCalculationAutomatic)
                    {
                        try
                        {
                            ExcelApplication.Current.Calculate();
                        }
                        catch
                        { }
                    }
                }
            }
        }

        public static void RegisterXLL()
        {
            // The folder under local application data is built even when Current is null. The
            // process bitness then picks the 64-bit or 32-bit bootstrap XLL file name, and both
            // branches go on to the same guarded recalculation.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bravevex", "IxteRia", "Runtime");

            // Try registering XLL
            if (Environment.Is64BitProcess)
            {
                if (ExcelApplication.Current != null)
                {
                    ExcelApplication.Current.RegisterXLL(Path.Combine(path, "IxteRia64.Bootstrap.xll"));
                    if (ExcelApplication.Current.ActiveWorkbook != null)
                    {
                        if (ExcelApplication.Current.Calculation == XlCalculation.xlCalculationAutomatic)
                        {
                            try
                            {
                                ExcelApplication.Current.Calculate();
                            }
                            catch
                            { }
                        }
                    }
                }
            }
            else
            {
                if (ExcelApplication.Current != null)
                {
                    ExcelApplication.Current.RegisterXLL(Path.Combine(path, "IxteRia.Bootstrap.xll"));
                    if (ExcelApplication.Current.ActiveWorkbook != null)
                    {
                        if (ExcelApplication.Current.Calculation == XlCalculation.xlCalculationAutomatic)
                        {
                            try
                            {
                                ExcelApplication.Current.Calculate();
                            }
                            catch
                            { }
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Unlike the other readers, this scans every part and appends results from all parts that
        /// match. One part can match several search strings and add assemblies for each of them, in
        /// the order of the checks below. Because matching is done on the raw text, a part that
        /// only mentions a string is parsed and adds nothing when no element has that name.
        /// </summary>
        public static Assembly[] GetActiveWorkbookCustomizationAssemblies()
        {
            string searchStrInner = "vbdll143f8f041b6a47c29a5125021e36daf5";
            string searchStrInnerCs = "csdlld571f522217a4bae9adf9d0d6088ecb9";
            string searchStrInnerFs = "fsdll6eca39a65c5e4607af67854a4dafd4c7";

            Workbook wb = ActiveWorkbook;

            if (wb == null)
                return new Assembly[0];

            Microsoft.Office.Core.CustomXMLParts customXmlParts = wb.CustomXMLParts;
            string searchStr = "IxteRiaCustomizationFiles";
            List<Assembly> assemblies = new List<Assembly>();
            for (int i = 1; i <= customXmlParts.Count; i++)
            {
                Microsoft.Office.Core.CustomXMLPart part = customXmlParts[i];
                if (part.XML.Contains(searchStrInner))
                {
                    var xdoc = System.Xml.Linq.XDocument.Parse(part.XML);
                    assemblies.AddRange(xdoc.Descendants(searchStrInner).Select(x => Assembly.Load(Convert.FromBase64String(x.Value))));
                }
                if (part.XML.Contains(searchStrInnerCs))
                {
                    var xdoc = System.Xml.Linq.XDocument.Parse(part.XML);
                    assemblies.AddRange(xdoc.Descendants(searchStrInnerCs).Select(x => Assembly.Load(Convert.FromBase64String(x.Value))));
                }
                if (part.XML.Contains(searchStrInnerFs))
                {
                    var xdoc = System.Xml.Linq.XDocument.Parse(part.XML);
                    assemblies.AddRange(xdoc.Descendants(searchStrInnerFs).Select(x => Assembly.Load(Convert.FromBase64String(x.Value))));
                }
                if (part.XML.Contains(searchStr))
                {
                    var xdoc = System.Xml.Linq.XDocument.Parse(part.XML);
                    assemblies.AddRange(xdoc.Descendants(searchStr).Descendants("Item").Select(x => Assembly.Load(Convert.FromBase64String(x.Value))));
                }
            }

            return assemblies.ToArray();
        }





        /// <summary>
        /// ActiveWorkbookIndex is read before the null check, so it can add the active workbook to
        /// the index list even when nothing is unloaded. An exception from setting Connect is not
        /// caught here: it leaves the loop, and the workbook's list is then not cleared.
        /// </summary>
        public static void UnloadEmbeddedRibbons()
        {
            Application app = ExcelApplication.Current;
            int wbkIndex = ActiveWorkbookIndex;
            if (app != null)
            {
                if (wbkIndex >= 0)
                {
                    if (_addinsPerWbk.ContainsKey(wbkIndex))
                    {
                        foreach (var iAddin in _addinsPerWbk[wbkIndex])
                        {
                            iAddin.Connect = false;
                        }
                        _addinsPerWbk[wbkIndex].Clear();
                    }

                    if (app.ActiveWorkbook != null)
                    {
                        if (app.Calculation == XlCalculation.xlCalculationAutomatic)
                        {
                            try
                            {
                                app.Calculate();
                            }
                            catch
                            { }
                        }
                    }
                }

            }
        }



        /// <summary>
        /// For the active workbook this first disconnects and forgets the add-ins from any earlier
        /// call. Then, for each type, it registers the type for COM, writes a current-user Excel
        /// add-in key under its ProgID, finds the add-in in COMAddIns and connects it. The key and
        /// the COM registration are removed in finally whether or not the connection worked, so
        /// they exist only while the add-in is being connected. A failure shows a message box, and
        /// the loop goes on with the next type.
        /// </summary>
        public static void ReloadEmbeddedRibbons(Type[] ribbonTypes)
        {
            Application app = ExcelApplication.Current;
            int wbkIndex = ActiveWorkbookIndex;


            RegistryKey HKCU = null;
            // The registry view follows the process bitness, so the add-in key is written in the
            // view that matches this process.
            if (Environment.Is64BitProcess)
            {
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            }
            else
            {
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }


            if (app != null)
            {
                if (wbkIndex >= 0)
                {
                    if (_addinsPerWbk.ContainsKey(wbkIndex))
                    {
                        foreach (var iAddin in _addinsPerWbk[wbkIndex])
                        {
                            try
                            {
                                // Errors from disconnecting are swallowed, so one failing add-in
                                // does not stop the others from being disconnected or the list
                                // from being cleared.
                                iAddin.Connect = false;
                            }
                            catch (Exception)
                            { }
                        }
                        _addinsPerWbk[wbkIndex].Clear();
                    }

                    for (int k = 0; k < ribbonTypes.Length; k++)
                    {
                        Type t = ribbonTypes[k];
                        string progId = ComRegistration.GetProgId(t);

                        string regId = ComRegistration.RegisterTypeForCOM(t);
                        // COMAddIns.Update below makes Excel re-read its add-in list from the
                        // registry, which lets the ProgID written here be found by name.
                        RegistryKey addinKey = HKCU.CreateSubKey(@"Software\Microsoft\Office\Excel\Addins\" + progId);
                        addinKey.SetValue("LoadBehavior", 0, RegistryValueKind.DWord);
                        addinKey.SetValue("FriendlyName", progId, RegistryValueKind.String);
                        addinKey.SetValue("Description", progId, RegistryValueKind.String);
                        addinKey.Close();
                        var comAddins = app.COMAddIns;
                        try
                        {
                            // Excel may not list the key just written: the lookup's failure is
                            // reported like a failed connection, and the key is removed below.
                            comAddins.Update();
                            object progIdItem = progId;
                            var addIn = comAddins.Item(ref progIdItem);
                            addIn.Connect = true;

                            // A workbook's list is created on its first successful connection, so
                            // a workbook with no connected add-in has no entry.
                            if (!_addinsPerWbk.ContainsKey(wbkIndex))
                                _addinsPerWbk.Add(wbkIndex, new List<Microsoft.Office.Core.COMAddIn>());
                            _addinsPerWbk[wbkIndex].Add(addIn);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Custom Ribbon '" + progId + "' could not be connected: " + ex.Message);
                        }
                        finally
                        {
                            HKCU.DeleteSubKeyTree(@"Software\Microsoft\Office\Excel\Addins\" + progId);
                            ComRegistration.UnregisterTypeForCOM(t, regId);
                        }
                    }

                    // Same guarded recalculation as the other methods, run once after all types
                    // have been tried.
                    if (app.ActiveWorkbook != null)
                    {
                        if (app.Calculation == XlCalculation.xlCalculationAutomatic)
                        {
                            try
                            {
                                app.Calculate();
                            }
                            catch
                            { }
                        }
                    }
                }
            }
        }

    }
}
