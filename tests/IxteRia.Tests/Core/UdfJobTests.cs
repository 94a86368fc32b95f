/*
 * Runs the UDF machinery through XlHost and XlCallHost: a test adds a workbook whose custom XML
 * parts carry the demo or user library, runs the bootstrap XLL's open past the licence, then reads
 * the registered function table or calculates cells. The XLLs, the Functions dictionary,
 * Initializer's slot table and AppDomain data are shared statics, so one test's registrations can
 * still be present in the next.
 */
using System;
using System.Linq;
using ExcelCApi;
using Xunit;

namespace IxteRia.Tests.Core
{
    public class UdfJobTests
    {
        [Fact]
        public void RegistersAWorkbooksFunctionsWithTheirTexts()
        {
            XlHost.Workbook(XlHost.DemoDll, XlHost.UserDll);
            XlHost.OpenBehindLicence();

            var m = XlCallHost.Functions["m0"];
            // The type text has one Q for the result and one per argument: m0 with x and y gives
            // QQQ.
            Assert.Equal(new[] { "QQQ", "x, y", "1", "IxteRia.Demo.DemoUdfs" }, new[] { m.TypeText, m.ArgumentText, m.MacroType, m.CategoryText });
            Assert.Equal(new[] { "String ", "String " }, m.ArgumentHelp);
            Assert.Equal("QQ", XlCallHost.Functions["m1"].TypeText);
            // A function marked XlVolatile gets "!" after its type letters.
            Assert.Equal("Q!", XlCallHost.Functions["Ticks"].TypeText);
            // A constructor is registered as Type.New, with the type's namespace as its category.
            Assert.Equal(new[] { "QQ", "UserUdfs" }, new[] { XlCallHost.Functions["Money.New"].TypeText, XlCallHost.Functions["Money.New"].CategoryText });
            var plus = XlCallHost.Functions["Money.Plus"];
            // An instance method takes the instance as a first argument named this, so Plus with
            // one parameter has three Qs.
            Assert.Equal(new[] { "QQQ", "this, x" }, new[] { plus.TypeText, plus.ArgumentText });
            Assert.Equal(new[] { "Money ", "Double " }, plus.ArgumentHelp);
            // The procedure is Func followed by the thunk slot number, which later tests parse
            // with Substring(4).
            Assert.StartsWith("Func", plus.ProcedureText);
            Assert.Equal(XlHost.Bootstrap.Path, plus.ModuleText);
        }

        [Fact]
        public void CallsRegisteredFunctionsWithCellValues()
        {
            XlHost.Workbook(XlHost.DemoDll);
            XlHost.OpenBehindLicence();

            Assert.Equal("ab", XlHost.Calc("m", "a", "b"));
            // The same n result is laid out as a row for a one-by-two caller and as a column for a
            // two-by-one caller, so the output follows the caller's shape.
            Assert.Equal(new object[,] { { 2.0, 3.0 } }, XlCallHost.Calculate(new Cell(1, 1, 1, 2, "n", new object[,] { { 1.0, 2.0 } })));
            Assert.Equal(new object[,] { { 2.0 }, { 3.0 } }, XlCallHost.Calculate(new Cell(1, 1, 2, 1, "n", new object[,] { { 1.0, 2.0 } })));
            Assert.Equal(new object[,] { { 2.0, 3.0 }, { 4.0, 5.0 } }, XlCallHost.Calculate(new Cell(1, 1, 2, 2, "o", new object[,] { { 1.0, 2.0 }, { 3.0, 4.0 } })));
            Assert.Equal("DemoVal1", XlHost.Calc("p", "DemoVal0"));
            Assert.Equal("DemoVal0", XlHost.Calc("p", 1.0));
            // An argument p cannot take comes back as #VALUE! instead of an exception.
            Assert.Equal(XlError.Value, XlHost.Calc("p", 5.0));
        }

        [Fact]
        public void AsyncAndObservableFunctionsAnswerThroughRtd()
        {
            XlHost.Workbook(XlHost.DemoDll, XlHost.UserDll);
            XlHost.OpenBehindLicence();

            var cells = new[] { new Cell(1, 1, 1, 1, "k", 41.0), new Cell(2, 1, 1, 1, "SlowAsync", 4.0), new Cell(3, 1, 1, 1, "Stream", 5.0),
                new Cell(4, 1, 1, 1, "Sum17Async", Enumerable.Range(1, 17).Select(i => (object)(double)i).ToArray()) };
            // Async and observable functions first answer #N/A while their results are pending.
            Assert.All(cells, c => Assert.Equal("#N/A", XlCallHost.Calculate(c)));
            var until = DateTime.Now.AddSeconds(20);
            // Pumps events until no cell still holds that string or 20 seconds pass.
            while (cells.Any(c => c.Value is string) && DateTime.Now < until)
                XlCallHost.DoEvents(1000);
            // k 41 gives 42, SlowAsync 4 gives 40, Stream 5 gives 15, and Sum17Async 1 to 17 gives
            // 153; async functions are registered with an Async suffix.
            Assert.Equal(new object[] { 42.0, 40.0, 15.0, 153.0 }, cells.Select(c => c.Value));
        }

        [Fact]
        public void AUserConverterTakesItsTypeInAndOut()
        {
            XlHost.Workbook(XlHost.UserDll);
            XlHost.OpenBehindLicence();

            // FromXl reads "$5" as 5, Twice doubles it and ToXl writes "$10".
            Assert.Equal("$10", XlHost.Calc("Twice", "$5"));
            Assert.Equal("$7", XlHost.Calc("Money.New", 7.0));
            // Plus returns a double, so no converter applies to its result.
            Assert.Equal(8.5, XlHost.Calc("Money.Plus", "$7", 1.5));
        }
    
        [Fact]
        public unsafe void TheLicenceRefusesAndBehindItTheWorkbookTakesThunkSlotsUntilUnregistered()
        {
            // A fresh data folder removes the licence, so the embedded open must refuse.
            Boxes.FreshLocalAppData();
            XlHost.Workbook(XlHost.UserDll);
            // Twice is removed first so that its return proves a new registration.
            XlCallHost.Functions.Remove("Twice");
            XlHost.Bootstrap.Run((thunks, count) => IxteRia.ManagedXll.Initializer.autoOpenEmbedded((IntPtr*)thunks, count));
            Assert.False(XlCallHost.Functions.ContainsKey("Twice"));

            XlHost.OpenBehindLicence();
            var twice = XlCallHost.Functions["Twice"];
            // The slot number after Func picks the thunk the bootstrap XLL holds for Twice.
            int slot = int.Parse(twice.ProcedureText.Substring(4));
            Assert.NotEqual(IntPtr.Zero, XlHost.Bootstrap.Thunk(slot));
            Assert.Equal("$2", XlHost.Calc("Twice", "$1"));

            // Unregistering rewrites the entry's procedure and macro type, makes the name give
            // #NAME? and sets the slot back to -1 with no function, leaving it free.
            IxteRia.ManagedXll.Initializer.unRegisterEmbeddedUdfs();
            Assert.Equal(new[] { "FA023BDAA", "2" }, new[] { XlCallHost.Functions["Twice"].ProcedureText, XlCallHost.Functions["Twice"].MacroType });
            Assert.Equal(XlError.Name, XlHost.Calc("Twice", "$1"));
            Assert.Equal(Tuple.Create(-1, (Microsoft.FSharp.Core.FSharpOption<IxteRia.ManagedXll.XlFunctionRegInfo>)null), IxteRia.ManagedXll.Initializer.wbkUdfs[slot]);
        }

        [Fact]
        public unsafe void TheGlobalXllRegistersNothingWithoutTheLicenceAndBehindItTheLibrariesOfTheUserSettings()
        {
            // Saving and reloading puts the source into stored settings, where autoOpen reads it.
            var settings = IxteRia.ManagedXll.IxteRiaUserSettings.Instance;
            settings.UdfFileSources = typeof(IxteRia.Demo.DemoUdfs).Assembly.Location;
            settings.Save();
            settings.Reload();
            var xll = XlHost.NewXll("IxteRia.xll");

            // This XLL has its own thunk table; without the licence autoOpen registers nothing
            // under its path.
            xll.Run((thunks, count) => IxteRia.ManagedXll.Initializer.autoOpen((IntPtr*)thunks, count));
            Assert.DoesNotContain(XlCallHost.Functions.Values, f => f.ModuleText == xll.Path);

            // registerUdfs registers the settings' libraries under this XLL, with a non-zero thunk
            // for m.
            xll.Run((thunks, count) => IxteRia.ManagedXll.Initializer.registerUdfs((IntPtr*)thunks));
            var m = XlCallHost.Functions["m"];
            Assert.Equal(xll.Path, m.ModuleText);
            Assert.NotEqual(IntPtr.Zero, xll.Thunk(int.Parse(m.ProcedureText.Substring(4))));
            Assert.Equal("ab", XlHost.Calc("m", "a", "b"));
        }

        [Fact]
        public void WorkbookHooksRunWhenTheWorkbookOpensAndCloses()
        {
            var hooks = new[] { "opened", "closed" };
            // Reads the counts the user library's hooks keep in AppDomain data, taking a missing
            // entry as 0.
            Func<object[]> counts = () => hooks.Select(h => AppDomain.CurrentDomain.GetData(h) ?? 0).ToArray();
            var before = counts();
            var wb = XlHost.Workbook(XlHost.UserDll);

            XlHost.OpenBehindLicence();
            // Opening runs only the open hook and closing only the close hook, each once.
            Assert.Equal(new object[] { (int)before[0] + 1, before[1] }, counts());
            wb.Close();
            Assert.Equal(new object[] { (int)before[0] + 1, (int)before[1] + 1 }, counts());
        }
}
}
