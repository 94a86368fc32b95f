// Stand-in for Microsoft.Office.Interop.Excel (the Excel object model), kept in memory: an
// application with its workbooks and active workbook, calculation, XLL registration, COM add-ins,
// and workbooks holding custom XML parts, worksheets with cell values and formats, and names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Keeps an Excel object model in memory: the application holds the workbooks and the active
    /// one, a new workbook gets one sheet and becomes active, and cells, formats and names live in
    /// each sheet's dictionaries and each workbook's list.
    /// </summary>
    public enum XlCalculation
    {
        xlCalculationAutomatic = -4105,
        xlCalculationManual = -4135,
    }

    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);

    public partial class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            COMAddIns = new COMAddIns(this);
        }

        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get; private set; }
        public COMAddIns COMAddIns { get; }
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;

        /// <summary>How many times Calculate ran.</summary>
        public int CalculationCount { get; private set; }

        /// <summary>The XLL paths registered, in order.</summary>
        public List<string> RegisteredXlls { get; } = new List<string>();

        public void Calculate()
        {
            // Only counts the call in this stub; nothing is recalculated, unlike Excel, which
            // recalculates the open workbooks.
            CalculationCount++;
        }

        /// <summary>Records the path; true when the file is there to load.</summary>
        public bool RegisterXLL(string Filename)
        {
            // Only records the path and checks that the file exists in this stub; nothing is
            // loaded, whereas Excel loads the XLL and returns false when that fails.
            RegisteredXlls.Add(Filename);
            return File.Exists(Filename);
        }

        internal void Activate(Workbook wb)
        {
            if (ActiveWorkbook != null && ActiveWorkbook != wb)
                Raise(WorkbookDeactivate, h => h(ActiveWorkbook));
            ActiveWorkbook = wb;
            Raise(WorkbookActivate, h => h(wb));
        }
    }

    public partial class Window
    {
        public Application Application { get; set; }
    }

    public partial class Workbooks : IEnumerable<Workbook>
    {
        private readonly Application _application;
        private readonly List<Workbook> _items = new List<Workbook>();

        internal Workbooks(Application application)
        {
            _application = application;
        }

        public int Count { get { return _items.Count; } }

        /// <summary>A new workbook with one sheet, which becomes the active workbook.</summary>
        public Workbook Add(object Template = null)
        {
            // Template is ignored in this stub, unlike Excel, which builds the workbook from it.
            var wb = new Workbook(_application);
            _items.Add(wb);
            wb.Activate();
            return wb;
        }

        public IEnumerator<Workbook> GetEnumerator() { return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class Workbook
    {
        internal Workbook(Application application)
        {
            Application = application;
            Names = new Names();
            Worksheets = new Sheets();
            Worksheets.Add();
        }

        public Application Application { get; }
        public CustomXMLParts CustomXMLParts { get; } = new CustomXMLParts();
        public Names Names { get; }
        public Sheets Worksheets { get; }

        public void Activate()
        {
            Application.Activate(this);
        }
    }

    public partial class Sheets
    {
        private readonly List<Worksheet> _items = new List<Worksheet>();

        /// <summary>By 1-based position.</summary>
        public Worksheet this[object Index]
        {
            // Only positions work in this stub; a sheet name throws, whereas Excel also finds
            // sheets by name.
            get { return _items[Convert.ToInt32(Index) - 1]; }
        }

        public Worksheet Add()
        {
            var ws = new Worksheet("Sheet" + (_items.Count + 1));
            _items.Add(ws);
            return ws;
        }
    }

    public partial class Worksheet
    {
        internal readonly Dictionary<(int, int), object> Values = new Dictionary<(int, int), object>();
        internal readonly Dictionary<(int, int), string> Formats = new Dictionary<(int, int), string>();

        internal Worksheet(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>A range by A1 address, e.g. "B2" or "$A$1:$C$3".</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            // Cell2 is ignored and only A1 cell or block addresses parse in this stub, unlike
            // Excel, which also takes two corners and other references.
            var m = Regex.Match((string)Cell1, @"^\$?([A-Z]+)\$?(\d+)(?::\$?([A-Z]+)\$?(\d+))?$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ArgumentException("Not an A1 address: " + Cell1);
            int c1 = Column(m.Groups[1].Value), r1 = int.Parse(m.Groups[2].Value);
            return m.Groups[3].Success
                ? new Range(this, Math.Min(r1, int.Parse(m.Groups[4].Value)), Math.Min(c1, Column(m.Groups[3].Value)),
                    Math.Max(r1, int.Parse(m.Groups[4].Value)), Math.Max(c1, Column(m.Groups[3].Value)))
                : new Range(this, r1, c1, r1, c1);
        }

        private static int Column(string letters)
        {
            return letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
        }

        internal static string ColumnName(int col)
        {
            return col == 0 ? "" : ColumnName((col - 1) / 26) + (char)('A' + (col - 1) % 26);
        }
    }

    /// <summary>A block of cells; Rows and Columns are the same block counted by row or column.</summary>
    public partial class Range
    {
        private readonly Worksheet _sheet;
        private readonly int _r1, _c1, _r2, _c2, _countBy;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, int countBy = 0)
        {
            _sheet = sheet;
            _r1 = r1; _c1 = c1; _r2 = r2; _c2 = c2;
            _countBy = countBy;
        }

        public Worksheet Worksheet { get { return _sheet; } }
        public Range Rows { get { return new Range(_sheet, _r1, _c1, _r2, _c2, 1); } }
        public Range Columns { get { return new Range(_sheet, _r1, _c1, _r2, _c2, 2); } }

        public int Count
        {
            get { return _countBy == 1 ? _r2 - _r1 + 1 : _countBy == 2 ? _c2 - _c1 + 1 : (_r2 - _r1 + 1) * (_c2 - _c1 + 1); }
        }

        /// <summary>Absolute A1 address, e.g. "$A$1:$B$2".</summary>
        public string Address
        {
            get
            {
                string first = "$" + Worksheet.ColumnName(_c1) + "$" + _r1;
                return _r1 == _r2 && _c1 == _c2 ? first : first + ":$" + Worksheet.ColumnName(_c2) + "$" + _r2;
            }
        }

        private IEnumerable<(int, int)> Cells
        {
            get
            {
                for (int r = _r1; r <= _r2; r++)
                    for (int c = _c1; c <= _c2; c++)
                        yield return (r, c);
            }
        }

        /// <summary>"General" unless set; null when the cells' formats differ, as in Excel.</summary>
        public object NumberFormat
        {
            get
            {
                var formats = Cells.Select(rc => _sheet.Formats.TryGetValue(rc, out var f) ? f : "General").Distinct().ToList();
                return formats.Count == 1 ? formats[0] : null;
            }
            set
            {
                foreach (var rc in Cells)
                    _sheet.Formats[rc] = (string)value;
            }
        }

        /// <summary>One cell's value, or a 1-based object[rows, cols] for several cells.</summary>
        public object Value2
        {
            get
            {
                if (_r1 == _r2 && _c1 == _c2)
                    return _sheet.Values.TryGetValue((_r1, _c1), out var v) ? v : null;
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { _r2 - _r1 + 1, _c2 - _c1 + 1 }, new[] { 1, 1 });
                foreach (var (r, c) in Cells)
                    values[r - _r1 + 1, c - _c1 + 1] = _sheet.Values.TryGetValue((r, c), out var v) ? v : null;
                return values;
            }
            set
            {
                // A one-dimensional array fails here on its missing second dimension, while Excel
                // writes it across a row.
                var array = value as Array;
                foreach (var (r, c) in Cells)
                    _sheet.Values[(r, c)] = array == null ? value
                        : array.GetValue(array.GetLowerBound(0) + r - _r1, array.GetLowerBound(1) + c - _c1);
            }
        }
    }

    public partial class Names
    {
        private readonly List<Name> _items = new List<Name>();

        public int Count { get { return _items.Count; } }

        /// <summary>By 1-based position.</summary>
        public Name Item(object Index)
        {
            // Only positions work in this stub; a name text throws, whereas Excel also finds a
            // name by its text.
            return _items[Convert.ToInt32(Index) - 1];
        }

        /// <summary>Names a range, or a reference text such as "=#REF!$A$1".</summary>
        public Name Add(string Name, object RefersTo)
        {
            var name = new WorkbookName(Name, RefersTo as Range, RefersTo as Range == null
                ? (string)RefersTo : "=" + ((Range)RefersTo).Worksheet.Name + "!" + ((Range)RefersTo).Address);
            _items.Add(name);
            return name;
        }
    }

    /// <summary>An interface, as in Excel, since its Name member bears the type's name.</summary>
    public partial interface Name
    {
        string Name { get; }
        object RefersTo { get; }
        Range RefersToRange { get; }
    }

    internal class WorkbookName : Name
    {
        private readonly Range _range;

        internal WorkbookName(string name, Range range, string refersTo)
        {
            Name = name;
            _range = range;
            RefersTo = refersTo;
        }

        public string Name { get; }
        public object RefersTo { get; }

        public Range RefersToRange
        {
            get
            {
                if (_range == null)
                    throw new System.Runtime.InteropServices.COMException("The name does not refer to a range: " + RefersTo);
                return _range;
            }
        }
    }
}
