/*
 * Wraps Excel interop objects (application, workbook, names and ranges) in small classes.
 * ExcelWrap.ActiveWorkbook gets the application from ExcelApplication.Current and subscribes to
 * that instance's WorkbookActivate event. It forwards that event as its own static, parameterless
 * WorkbookActivate event, which InvalidateTypeProvider can also raise by hand. WorkbookWrap reads
 * the workbook's names, and ExcelNameWrap exposes the range a name refers to as a RangeWrap.
 */
using System;
using System.Collections.Generic;
using Interop = Microsoft.Office.Interop;
using Microsoft.Office.Interop.Excel;

namespace IxteRia.XlProvider.XlInterop
{
    public class ExcelNameWrap
    {
        private readonly Name _name;

        public ExcelNameWrap(Name name)
        {
            _name = name;
        }

        public string Name { get { return _name.Name; } }

        public RangeWrap RefersToRange { get { return new RangeWrap(_name.RefersToRange); } }
    }

    public class ExcelWrap
    {
        private static Application _app;

        public delegate void WorkbookActivateDel();

        public static event WorkbookActivateDel WorkbookActivate;

        public static WorkbookWrap ActiveWorkbook
        {
            get
            {
                WorkbookWrap wbk = null;
                var app = ExcelApplication.Current;
                // The handler is attached only when Current returns a different instance from the
                // one stored, so repeated reads of the same application do not subscribe twice.
                if (app != null && app != _app)
                {
                    _app = app;
                    _app.WorkbookActivate += app_WorkbookActivate;
                }
                if (_app != null)
                {
                    var wk = _app.ActiveWorkbook;
                    if (wk != null)
                    {
                        wbk = new WorkbookWrap(wk);
                    }
                }

                // Null means either no Excel application was found or it has no active workbook.
                return wbk;
            }
        }

        /// <summary>
        /// 触发 WorkbookActivate 事件，使类型提供程序失效
        /// </summary>
        public static void InvalidateTypeProvider()
        {
            if (WorkbookActivate != null)
                WorkbookActivate();
        }
        /// <summary>
        /// The activated workbook is not passed on; listeners only learn that some workbook became
        /// active.
        /// </summary>
        private static void app_WorkbookActivate(Workbook Wb)
        {
            if (WorkbookActivate != null)
                WorkbookActivate();
        }
    }

    public class RangeWrap
    {
        private readonly Range _range;

        private readonly int _rows;
        private readonly int _cols;

        /// <summary>
        /// Row and column counts are read once here, while NumberFormat and Value2 query the
        /// underlying range on every access.
        /// </summary>
        public RangeWrap(Range range)
        {
            _range = range;
            _rows = range.Rows.Count;
            _cols = range.Columns.Count;
        }

        public string NumberFormat { get { return _range.NumberFormat.ToString(); } }
        public int RowsCount { get { return _rows; } }
        public int ColumnsCount { get { return _cols; } }
        public object Value2 { get { return _range.Value2; } }
    }

    public class WorkbookWrap
    {
        private Workbook _wbk;

        public WorkbookWrap(Workbook wbk)
        {
            _wbk = wbk;
        }

        public List<ExcelNameWrap> GetExcelNames()
        {
            var nameWraps = new List<ExcelNameWrap>();
            if (_wbk != null)
            {
                var names = _wbk.Names;

                // The Names collection is 1-based, so loop index i maps to Item(i + 1): with 3
                // names, items 1, 2 and 3 are read.
                for (int i = 0; i < names.Count; i++)
                {
                    var name = names.Item(i + 1);
                    // Names whose RefersTo text contains "#REF" are left out of the list.
                    if (!((string)name.RefersTo).Contains("#REF"))
                    {
                        nameWraps.Add(new ExcelNameWrap(name));
                    }
                }
            }
            return nameWraps;
        }

        /// <summary>
        /// This is an exact, case-sensitive match on the name. Unlike GetExcelNames, it does not
        /// filter "#REF" names or check _wbk for null, and it throws instead of returning null when
        /// nothing matches.
        /// </summary>
        public ExcelNameWrap GetExcelName(string fullName)
        {
            var names = _wbk.Names;
            for (int i = 0; i < names.Count; i++)
            {
                if (names.Item(i + 1).Name == fullName)
                {
                    return new ExcelNameWrap(names.Item(i + 1));
                }
            }
            throw new InvalidOperationException(string.Format("Excel named range '{0}' does not exist in current workbook", fullName));
        }
    }
}
