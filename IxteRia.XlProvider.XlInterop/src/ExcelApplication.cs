/*
 * Finds the Excel Application COM object for the current process. GetExcelApplication walks the
 * child windows of the process's main window with EnumChildProc, looking for one whose class is
 * "EXCEL7". It then asks Oleacc for that window's Excel Window object and takes its Application.
 * When there is no main window, or no such child, it falls back to Marshal.GetActiveObject.
 * Current prefers the application recorded by IxteRia.Ribbon and otherwise caches the result in
 * _current.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxteRia.XlProvider.XlInterop
{
    public class ExcelApplication
    {
        static Microsoft.Office.Interop.Excel.Application _current;  // Excel实例
        public delegate bool EnumChildCallback(int hwnd, ref int lParam);

        [DllImport("Oleacc.dll")]
        public static extern int AccessibleObjectFromWindow(int hwnd, uint dwObjectID,
           byte[] riid, ref Excel.Window ptr);

        [DllImport("User32.dll")]
        public static extern bool EnumChildWindows(int hWndParent, EnumChildCallback lpEnumFunc,
              ref int lParam);

        [DllImport("User32.dll")]
        public static extern int GetClassName(int hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// EnumChildWindows stops when this returns false, so the first child named exactly
        /// "EXCEL7" is written to lParam; returning true keeps the search going.
        /// </summary>
        public static bool EnumChildProc(int hwndChild, ref int lParam)
        {
            var buf = new StringBuilder(128);
            GetClassName(hwndChild, buf, 128);
            if (buf.ToString() == "EXCEL7")
            {
                lParam = hwndChild;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The delegate is kept in a static field so it stays referenced while native code is
        /// calling it.
        /// </summary>
        static EnumChildCallback cb;
        public static void GetExcelApplication()
        {
            var hwnd = Process.GetCurrentProcess().MainWindowHandle.ToInt32();  // get the hwnd of current process
            if (hwnd != 0)
            {
                var hwndChild = 0;
                cb = EnumChildProc;
                EnumChildWindows(hwnd, cb, ref hwndChild);  // 枚举 hwnd 下叫 EXCEL7 的窗体，返回给 hwndChild
                if (hwndChild != 0)
                {
                    var IID_IDispatch = new Guid("{00020400-0000-0000-C000-000000000046}");
                    Excel.Window ptr = null;
                    var res = AccessibleObjectFromWindow(hwndChild, 0xFFFFFFF0,
                          IID_IDispatch.ToByteArray(), ref ptr);  // 枚举得到的窗体的焦点对象——"Microsoft Excel Application"
                    // A non-negative result means success. If the call fails here, nothing is
                    // stored and the GetActiveObject fallback is not tried.
                    if (res >= 0)  // 方法执行成功
                    {
                        _current = ptr.Application;   // 找到 Sheet 对应的 Excel.Application 
                        return;
                    }
                }
                else  // Excel 不是焦点程序
                {
                    try
                    {
                        // If no running instance is found, the exception is swallowed and _current
                        // stays null.
                        _current = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                    }
                    catch (Exception)
                    {
                        // 进程中没有 Excel 实例
                    }
                }
            }
            else  // 没有窗体
            {
                try
                {
                    _current = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                }
                catch (Exception)
                {
                    // 进程中没有 Excel 实例
                }
            }
        }

        public static Microsoft.Office.Interop.Excel.Application Current
        {
            get
            {
                // The add-in's own record of the Excel that connected it comes first.
                if (global::IxteRia.Ribbon.ExcelApplication.Current != null)
                    return global::IxteRia.Ribbon.ExcelApplication.Current;
                // While _current is null, every read repeats the lookup. Once an application is
                // found, it is cached and never looked up again.
                if (_current == null)
                {
                    GetExcelApplication();
                }
                return _current;
            }
        }
    }
}
