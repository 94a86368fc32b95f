/*
 * Checks the workbook view over Excel. GetExcelNames lists workbook names, each with a wrapper
 * over its range. The WorkbookActivate event fires when another workbook becomes active. A name
 * whose reference is #REF! is left out of the list, and a newly added workbook without names lists
 * none.
 */
using System.Linq;
using IxteRia.XlProvider.XlInterop;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxteRia.Tests
{
    public class XlProviderTests
    {
        [Fact]
        public void ActiveWorkbookListsNamesWithTheirRangesSkippingRefErrors()
        {
            var app = new Excel.Application();
            IxteRia.Ribbon.ExcelApplication.Current = app;
            var wb = app.Workbooks.Add();
            var range = wb.Worksheets[1].get_Range("B2:C3");
            range.Value2 = new object[,] { { 1.5, "a" }, { 2.5, "b" } };
            range.NumberFormat = "0.00";
            wb.Names.Add("Prices", range);
            // This name refers to #REF!, has no range, and must not appear in the list.
            wb.Names.Add("Lost", "=#REF!$A$1");

            var names = ExcelWrap.ActiveWorkbook.GetExcelNames();

            // Single proves that only Prices survived.
            var name = names.Single();
            Assert.Equal("Prices", name.Name);
            var wrap = name.RefersToRange;
            Assert.Equal(2, wrap.RowsCount);
            Assert.Equal(2, wrap.ColumnsCount);
            Assert.Equal("0.00", wrap.NumberFormat);
            var values = (object[,])wrap.Value2;
            // Flattening the 2D array walks rows first, giving B2, C2, B3 and C3.
            Assert.Equal(new object[] { 1.5, "a", 2.5, "b" }, values.Cast<object>());

            int activated = 0;
            // Adding a workbook activates it and fires the event once. The handler is removed
            // before the count is checked, so later activations cannot change the count.
            ExcelWrap.WorkbookActivateDel count = () => activated++;
            ExcelWrap.WorkbookActivate += count;
            app.Workbooks.Add();
            ExcelWrap.WorkbookActivate -= count;
            Assert.Equal(1, activated);
            // ActiveWorkbook now refers to the new, empty workbook.
            Assert.Empty(ExcelWrap.ActiveWorkbook.GetExcelNames());
        }
    }
}
