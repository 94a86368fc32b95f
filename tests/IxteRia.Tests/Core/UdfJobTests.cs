using System;
using System.Linq;
using ExcelCApi;
using Xunit;

namespace IxteRia.Tests.Core
{
    public class UdfJobTests
    {
        [Fact]
        public void Registers_a_workbooks_functions_with_their_texts()
        {
            XlHost.Workbook(XlHost.DemoDll, XlHost.UserDll);
            XlHost.OpenBehindLicence();

            var m = XlCallHost.Functions["m0"];
            Assert.Equal(new[] { "QQQ", "x, y", "1", "IxteRia.Demo.DemoUdfs" }, new[] { m.TypeText, m.ArgumentText, m.MacroType, m.CategoryText });
            Assert.Equal(new[] { "String ", "String " }, m.ArgumentHelp);
            Assert.Equal("QQ", XlCallHost.Functions["m1"].TypeText);
            Assert.Equal("Q!", XlCallHost.Functions["Ticks"].TypeText);
            Assert.Equal(new[] { "QQ", "UserUdfs" }, new[] { XlCallHost.Functions["Money.New"].TypeText, XlCallHost.Functions["Money.New"].CategoryText });
            var plus = XlCallHost.Functions["Money.Plus"];
            Assert.Equal(new[] { "QQQ", "this, x" }, new[] { plus.TypeText, plus.ArgumentText });
            Assert.Equal(new[] { "Money ", "Double " }, plus.ArgumentHelp);
            Assert.StartsWith("Func", plus.ProcedureText);
            Assert.Equal(XlHost.Bootstrap.Path, plus.ModuleText);
        }

        [Fact]
        public void Calls_registered_functions_with_cell_values()
        {
            XlHost.Workbook(XlHost.DemoDll);
            XlHost.OpenBehindLicence();

            Assert.Equal("ab", XlHost.Calc("m", "a", "b"));
            Assert.Equal(new object[,] { { 2.0, 3.0 } }, XlCallHost.Calculate(new Cell(1, 1, 1, 2, "n", new object[,] { { 1.0, 2.0 } })));
            Assert.Equal(new object[,] { { 2.0 }, { 3.0 } }, XlCallHost.Calculate(new Cell(1, 1, 2, 1, "n", new object[,] { { 1.0, 2.0 } })));
            Assert.Equal(new object[,] { { 2.0, 3.0 }, { 4.0, 5.0 } }, XlCallHost.Calculate(new Cell(1, 1, 2, 2, "o", new object[,] { { 1.0, 2.0 }, { 3.0, 4.0 } })));
            Assert.Equal("DemoVal1", XlHost.Calc("p", "DemoVal0"));
            Assert.Equal("DemoVal0", XlHost.Calc("p", 1.0));
            Assert.Equal(XlError.Value, XlHost.Calc("p", 5.0));
        }

        [Fact]
        public void Async_and_observable_functions_answer_through_rtd()
        {
            XlHost.Workbook(XlHost.DemoDll, XlHost.UserDll);
            XlHost.OpenBehindLicence();

            var cells = new[] { new Cell(1, 1, 1, 1, "k", 41.0), new Cell(2, 1, 1, 1, "SlowAsync", 4.0), new Cell(3, 1, 1, 1, "Stream", 5.0) };
            Assert.All(cells, c => Assert.Equal("#N/A", XlCallHost.Calculate(c)));
            var until = DateTime.Now.AddSeconds(20);
            while (cells.Any(c => c.Value is string) && DateTime.Now < until)
                XlCallHost.DoEvents(1000);
            Assert.Equal(new object[] { 42.0, 40.0, 15.0 }, cells.Select(c => c.Value));
        }

        [Fact]
        public void A_user_converter_takes_its_type_in_and_out()
        {
            XlHost.Workbook(XlHost.UserDll);
            XlHost.OpenBehindLicence();

            Assert.Equal("$10", XlHost.Calc("Twice", "$5"));
            Assert.Equal("$7", XlHost.Calc("Money.New", 7.0));
            Assert.Equal(8.5, XlHost.Calc("Money.Plus", "$7", 1.5));
        }
    
        [Fact]
        public unsafe void The_licence_refuses_and_behind_it_the_workbook_takes_thunk_slots_until_unregistered()
        {
            Boxes.FreshLocalAppData();
            XlHost.Workbook(XlHost.UserDll);
            XlCallHost.Functions.Remove("Twice");
            XlHost.Bootstrap.Run((thunks, count) => IxteRia.ManagedXll.Initializer.autoOpenEmbedded((IntPtr*)thunks, count));
            Assert.False(XlCallHost.Functions.ContainsKey("Twice"));

            XlHost.OpenBehindLicence();
            var twice = XlCallHost.Functions["Twice"];
            int slot = int.Parse(twice.ProcedureText.Substring(4));
            Assert.NotEqual(IntPtr.Zero, XlHost.Bootstrap.Thunk(slot));
            Assert.Equal("$2", XlHost.Calc("Twice", "$1"));

            IxteRia.ManagedXll.Initializer.unRegisterEmbeddedUdfs();
            Assert.Equal(new[] { "FA023BDAA", "2" }, new[] { XlCallHost.Functions["Twice"].ProcedureText, XlCallHost.Functions["Twice"].MacroType });
            Assert.Equal(XlError.Name, XlHost.Calc("Twice", "$1"));
            Assert.Equal(Tuple.Create(-1, (Microsoft.FSharp.Core.FSharpOption<IxteRia.ManagedXll.XlFunctionRegInfo>)null), IxteRia.ManagedXll.Initializer.wbkUdfs[slot]);
        }

        [Fact]
        public unsafe void The_global_xll_registers_the_libraries_of_the_user_settings()
        {
            var settings = IxteRia.ManagedXll.IxteRiaUserSettings.Instance;
            settings.UdfFileSources = typeof(IxteRia.Demo.DemoUdfs).Assembly.Location;
            settings.Save();
            settings.Reload();
            var xll = XlHost.NewXll("IxteRia.xll");

            xll.Run((thunks, count) => IxteRia.ManagedXll.Initializer.autoOpen((IntPtr*)thunks, count));

            var m = XlCallHost.Functions["m"];
            Assert.Equal(xll.Path, m.ModuleText);
            Assert.NotEqual(IntPtr.Zero, xll.Thunk(int.Parse(m.ProcedureText.Substring(4))));
            Assert.Equal("ab", XlHost.Calc("m", "a", "b"));
        }

        [Fact]
        public void Workbook_hooks_run_when_the_workbook_opens_and_closes()
        {
            var hooks = new[] { "opened", "closed" };
            Func<object[]> counts = () => hooks.Select(h => AppDomain.CurrentDomain.GetData(h) ?? 0).ToArray();
            var before = counts();
            var wb = XlHost.Workbook(XlHost.UserDll);

            XlHost.OpenBehindLicence();
            Assert.Equal(new object[] { (int)before[0] + 1, before[1] }, counts());
            wb.Close();
            Assert.Equal(new object[] { (int)before[0] + 1, (int)before[1] + 1 }, counts());
        }
}
}
