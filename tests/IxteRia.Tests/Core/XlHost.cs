using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using ExcelCApi;
using IxteRia.ManagedXll;
using IxteRia.Ribbon;
using Microsoft.Office.Interop.Excel;

namespace IxteRia.Tests.Core
{
    /// <summary>
    /// Plays Excel on the Office and C API stand-ins, with the bootstrap xll's part: its thunk
    /// table and its xlAutoFree12, which hands results back to XlInterop.freeXlOper.
    /// </summary>
    static class XlHost
    {
        public static readonly Application App;
        public static readonly Xll Bootstrap;

        static unsafe XlHost()
        {
            XlCallHost.Start();
            App = new Application();
            // Excel starts with no application known to the add-in; the first load registers
            // DummyRibbon as an Excel COM add-in and Excel connects it.
            ExcelApplication.Current = null;
            Initializer.xlInit();
            App.COMAddIns.Update();
            App.COMAddIns.Item(ComRegistration.GetProgId(typeof(DummyRibbon))).Connect = true;
            Bootstrap = NewXll("IxteRia64.Bootstrap.xll");
        }

        public static unsafe Xll NewXll(string name)
        {
            return new Xll(Path.Combine(Path.GetTempPath(), name), 512, p => XlInterop.freeXlOper((XlInterop.XlOper12*)p));
        }

        public static byte[] DemoDll
        {
            get { return File.ReadAllBytes(typeof(IxteRia.Demo.DemoUdfs).Assembly.Location); }
        }

        /// <summary>A user's library: a type with converters, constructor and instance method, async (one past 16 arguments), observable and workbook hooks.</summary>
        public static readonly byte[] UserDll = Compile(@"
using System;
using System.Threading;
using IxteRia.ManagedXll;
namespace UserUdfs
{
    public class Money
    {
        public readonly double Amount;
        public Money(double amount) { Amount = amount; }
        public double Plus(double x) { return Amount + x; }
        [XlConverter] public static Money FromXl(XlInterop.XlValue v) { return new Money(double.Parse(((XlInterop.XlValue.XlString)v).Item.Substring(1))); }
        [XlConverter] public static XlInterop.XlValue ToXl(Money m) { return XlInterop.XlValue.NewXlString(""$"" + m.Amount); }
    }
    public static class Funcs
    {
        public static string m(string a) { return a; }
        [XlVolatile] public static double Ticks() { return Environment.TickCount; }
        public static Money Twice(Money m) { return new Money(2 * m.Amount); }
        [XlAsync] public static double Slow(double x) { Thread.Sleep(50); return 10 * x; }
        [XlAsync] public static double Sum17(double a, double b, double c, double d, double e, double f, double g, double h, double i,
            double j, double k, double l, double m, double n, double o, double p, double q) { return a + b + c + d + e + f + g + h + i + j + k + l + m + n + o + p + q; }
        public static IObservable<double> Stream(double x) { return new Later(3 * x); }
        [XlWorkbookOpen] public static void Opened() { Count(""opened""); }
        [XlWorkbookClose] public static void Closed() { Count(""closed""); }
        static void Count(string hook) { AppDomain.CurrentDomain.SetData(hook, (int)(AppDomain.CurrentDomain.GetData(hook) ?? 0) + 1); }
        class Later : IObservable<double>, IDisposable
        {
            readonly double v;
            public Later(double v) { this.v = v; }
            public IDisposable Subscribe(IObserver<double> o) { ThreadPool.QueueUserWorkItem(_ => o.OnNext(v)); return this; }
            public void Dispose() { }
        }
    }
}");

        static byte[] Compile(string source)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var options = new CompilerParameters(new[] { "System.dll", typeof(XlInterop).Assembly.Location, typeof(Microsoft.FSharp.Core.Unit).Assembly.Location })
            {
                OutputAssembly = Path.Combine(dir, "UserUdfs.dll"),
            };
            var results = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            if (results.Errors.HasErrors)
                throw new InvalidOperationException(string.Join("\n", results.Errors.Cast<CompilerError>()));
            return File.ReadAllBytes(results.PathToAssembly);
        }

        /// <summary>A new active workbook holding the libraries in its custom XML parts, as IxteRia.UI saves them.</summary>
        public static Workbook Workbook(params byte[][] dlls)
        {
            var wb = App.Workbooks.Add();
            wb.CustomXMLParts.Add("<IxteRiaCustomizationFiles>" + string.Concat(dlls.Select(d => "<Item>" + Convert.ToBase64String(d) + "</Item>")) + "</IxteRiaCustomizationFiles>");
            return wb;
        }

        /// <summary>The bootstrap xll's open past the licence check: the active workbook's functions are registered.</summary>
        public static unsafe void OpenBehindLicence()
        {
            Bootstrap.Run((thunks, count) => Initializer.registerEmbeddedUdfs((IntPtr*)thunks, count));
        }

        public static object Calc(string function, params object[] args)
        {
            return XlCallHost.Calculate(new Cell(1, 1, 1, 1, function, args));
        }
    }
}
