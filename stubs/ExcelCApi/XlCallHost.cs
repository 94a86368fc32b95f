// Stand-in for Excel's C API as an XLL meets it (see README): the managed side of the native shim
// native/xlcall.c. It answers the callback functions the add-in calls (xlfRegister, xlfCaller,
// xlfRtd, xlFree, xlGetName), keeps the registered functions, the XLLs with their thunk tables,
// the formula cells and the RTD topics, and calculates a cell as Excel does: XLOPER12 arguments
// in, the entry of the registered procedure called, the result read and handed back to the XLL's
// xlAutoFree12 when flagged xlbitDLLFree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace ExcelCApi
{
    public enum XlError { Null = 0, Div0 = 7, Value = 15, Ref = 23, Name = 29, Num = 36, NA = 42 }

    /// <summary>A function as registered through xlfRegister, its texts in their argument order.</summary>
    public class Registration
    {
        public string ModuleText, ProcedureText, TypeText, FunctionText, ArgumentText, MacroType, CategoryText, ShortcutText, HelpTopic, FunctionHelp;
        public string[] ArgumentHelp;
    }

    /// <summary>An XLL: its file name, its table of entries Func0..Func{n-1} and its xlAutoFree12.</summary>
    public class Xll
    {
        public Xll(string path, int thunkCount, Action<IntPtr> xlAutoFree12)
        {
            Path = path;
            ThunkCount = thunkCount;
            AutoFree12 = xlAutoFree12;
            Thunks = Marshal.AllocHGlobal(IntPtr.Size * thunkCount);
            for (int i = 0; i < thunkCount; i++)
                Marshal.WriteIntPtr(Thunks, i * IntPtr.Size, IntPtr.Zero);
            XlCallHost.Xlls[path] = this;
        }

        public string Path { get; }
        public IntPtr Thunks { get; }
        public int ThunkCount { get; }
        public Action<IntPtr> AutoFree12 { get; }

        public IntPtr Thunk(int slot)
        {
            return Marshal.ReadIntPtr(Thunks, slot * IntPtr.Size);
        }

        /// <summary>Runs one of the XLL's own entries (xlAutoOpen...): Excel's calls during it come from this XLL.</summary>
        public void Run(Action<IntPtr, int> entry)
        {
            var previous = XlCallHost.CallingXll;
            XlCallHost.CallingXll = this;
            try { entry(Thunks, ThunkCount); }
            finally { XlCallHost.CallingXll = previous; }
        }
    }

    /// <summary>A formula in the block of cells it fills (1-based), and its value.</summary>
    public class Cell
    {
        public Cell(int row, int column, int rows, int columns, string function, params object[] args)
        {
            Row = row; Column = column; Rows = rows; Columns = columns;
            Function = function;
            Args = args;
        }

        public int Row { get; }
        public int Column { get; }
        public int Rows { get; }
        public int Columns { get; }
        public string Function { get; }
        public object[] Args { get; }
        public object Value { get; internal set; }
        internal readonly HashSet<Topic> Topics = new HashSet<Topic>();
    }

    internal class Topic
    {
        public int Id;
        public IRtdServer Server;
        public object Value;
    }

    public static unsafe class XlCallHost
    {
        public const int xlfCaller = 89, xlfRegister = 149, xlfRtd = 379, xlFree = 16384, xlGetName = 16393;
        const int xltypeNum = 1, xltypeStr = 2, xltypeBool = 4, xltypeErr = 16, xltypeMulti = 64, xltypeMissing = 128,
                  xltypeNil = 256, xltypeSRef = 1024, xltypeInt = 2048, xlbitDLLFree = 0x4000;
        const int xlretSuccess = 0, xlretInvXlfn = 2, xlretFailed = 32;

        delegate int Callback(int xlfn, int count, IntPtr* opers, IntPtr result);

        [DllImport("libxlcall.so")]
        static extern void xlcall_set_host(Callback cb);

        [DllImport("libxlcall.so")]
        static extern IntPtr xlcall_call(IntPtr entry, IntPtr[] args);

        static readonly Callback callback = MdCallBack12;

        /// <summary>The registered functions by name, as a formula names them.</summary>
        public static readonly Dictionary<string, Registration> Functions = new Dictionary<string, Registration>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, Xll> Xlls = new Dictionary<string, Xll>(StringComparer.OrdinalIgnoreCase);
        public static Xll CallingXll;

        static readonly List<Cell> cells = new List<Cell>();
        static Cell calculating;
        static readonly Dictionary<string, IRtdServer> servers = new Dictionary<string, IRtdServer>();
        static readonly Dictionary<string, Topic> topics = new Dictionary<string, Topic>();
        static readonly AutoResetEvent updated = new AutoResetEvent(false);
        static readonly UpdateEvent updateEvent = new UpdateEvent();

        static XlCallHost()
        {
            xlcall_set_host(callback);
        }

        /// <summary>Makes the callback answer; call before the add-in first reaches Excel.</summary>
        public static void Start()
        {
        }

        static int MdCallBack12(int xlfn, int count, IntPtr* opers, IntPtr result)
        {
            try
            {
                switch (xlfn)
                {
                    case xlfRegister:
                        var texts = Enumerable.Range(0, count).Select(i => Read(opers[i]) as string ?? "").ToArray();
                        var reg = new Registration
                        {
                            ModuleText = texts[0], ProcedureText = texts[1], TypeText = Text(texts, 2), FunctionText = Text(texts, 3),
                            ArgumentText = Text(texts, 4), MacroType = Text(texts, 5), CategoryText = Text(texts, 6),
                            ShortcutText = Text(texts, 7), HelpTopic = Text(texts, 8), FunctionHelp = Text(texts, 9),
                            ArgumentHelp = texts.Skip(10).ToArray(),
                        };
                        Functions[reg.FunctionText] = reg;
                        Write(result, (double)Functions.Count);
                        return xlretSuccess;
                    case xlfCaller:
                        if (calculating == null)
                        {
                            Write(result, XlError.Ref);
                            return xlretSuccess;
                        }
                        Write(result, null);
                        *(ushort*)result = 1;
                        var xlref = (int*)(result + 4);
                        xlref[0] = calculating.Row - 1;
                        xlref[1] = calculating.Row + calculating.Rows - 2;
                        xlref[2] = calculating.Column - 1;
                        xlref[3] = calculating.Column + calculating.Columns - 2;
                        *(int*)(result + 24) = xltypeSRef;
                        return xlretSuccess;
                    case xlfRtd:
                        Write(result, Rtd(Enumerable.Range(0, count).Select(i => (string)Read(opers[i])).ToArray()));
                        return xlretSuccess;
                    case xlFree:
                        for (int i = 0; i < count; i++)
                            FreeContent(opers[i]);
                        return xlretSuccess;
                    case xlGetName:
                        if (CallingXll == null)
                            return xlretFailed;
                        Write(result, CallingXll.Path);
                        return xlretSuccess;
                    default:
                        return xlretInvXlfn;
                }
            }
            catch (Exception)
            {
                return xlretFailed;
            }
        }

        static string Text(string[] texts, int i)
        {
            return i < texts.Length ? texts[i] : "";
        }

        /// <summary>
        /// Calculates the cell: finds the function's entry in its XLL's thunk table ("Func{n}"),
        /// calls it with one XLOPER12 per "Q" argument after the result's, reads the result and
        /// gives it back to the XLL when it is flagged for the XLL to free. #NAME? when the name or
        /// its entry is unknown, as in Excel.
        /// </summary>
        public static object Calculate(Cell cell)
        {
            if (!cells.Contains(cell))
                cells.Add(cell);
            Registration reg;
            Xll xll;
            int slot;
            if (!Functions.TryGetValue(cell.Function, out reg) || !Xlls.TryGetValue(reg.ModuleText, out xll)
                || !reg.ProcedureText.StartsWith("Func") || !int.TryParse(reg.ProcedureText.Substring(4), out slot)
                || slot >= xll.ThunkCount || xll.Thunk(slot) == IntPtr.Zero)
                return cell.Value = XlError.Name;

            var args = new IntPtr[32];
            int argCount = reg.TypeText.Count(c => c == 'Q') - 1;
            for (int i = 0; i < argCount; i++)
            {
                args[i] = Marshal.AllocHGlobal(32);
                Write(args[i], i < cell.Args.Length ? cell.Args[i] : Missing.Value);
            }
            var previous = calculating;
            var previousXll = CallingXll;
            calculating = cell;
            CallingXll = xll;
            cell.Topics.Clear();
            try
            {
                IntPtr res = xlcall_call(xll.Thunk(slot), args);
                cell.Value = Read(res);
                if ((*(int*)(res + 24) & xlbitDLLFree) != 0)
                    xll.AutoFree12(res);
                return cell.Value;
            }
            finally
            {
                calculating = previous;
                CallingXll = previousXll;
                foreach (var p in args.Where(p => p != IntPtr.Zero))
                {
                    FreeContent(p);
                    Marshal.FreeHGlobal(p);
                }
            }
        }

        /// <summary>
        /// Excel's RTD part of a worksheet's RTD call: the server found by its ProgId and started
        /// once, ConnectData for a topic not seen before, the topic's latest value otherwise.
        /// </summary>
        static object Rtd(string[] strings)
        {
            IRtdServer server;
            if (!servers.TryGetValue(strings[0], out server))
            {
                server = (IRtdServer)ComClasses.Create(strings[0]);
                server.ServerStart(updateEvent);
                servers[strings[0]] = server;
            }
            string key = string.Join("\n", strings);
            Topic topic;
            if (!topics.TryGetValue(key, out topic))
            {
                topic = new Topic { Id = topics.Count, Server = server };
                topics[key] = topic;
                Array topicStrings = strings.Skip(2).ToArray<object>();
                bool getNewValues = true;
                topic.Value = server.ConnectData(topic.Id, ref topicStrings, ref getNewValues);
            }
            if (calculating != null)
                calculating.Topics.Add(topic);
            return topic.Value;
        }

        class UpdateEvent : IRTDUpdateEvent
        {
            public void UpdateNotify()
            {
                updated.Set();
            }
        }

        /// <summary>
        /// Excel's idle time: once a server has signalled new values (waiting up to the timeout),
        /// collects them with RefreshData and recalculates the cells that use those topics.
        /// </summary>
        public static bool DoEvents(int timeoutMilliseconds)
        {
            if (!updated.WaitOne(timeoutMilliseconds))
                return false;
            var changed = new HashSet<Topic>();
            foreach (var server in servers.Values)
            {
                int count = 0;
                var data = server.RefreshData(ref count);
                for (int i = 0; i < count; i++)
                {
                    var topic = topics.Values.First(t => t.Server == server && t.Id == (int)data.GetValue(0, i));
                    topic.Value = data.GetValue(1, i);
                    changed.Add(topic);
                }
            }
            foreach (var cell in cells.Where(c => c.Topics.Overlaps(changed)).ToList())
                Calculate(cell);
            return true;
        }

        /// <summary>A cell's value as .NET sees it: double, string, bool, XlError, object[,], Missing or null.</summary>
        static object Read(IntPtr p)
        {
            switch (*(int*)(p + 24) & 0xFFF)
            {
                case xltypeNum: return *(double*)p;
                case xltypeInt: return (double)*(int*)p;
                case xltypeStr:
                    char* s = *(char**)p;
                    return new string(s, 1, s[0]);
                case xltypeBool: return *(int*)p != 0;
                case xltypeErr: return (XlError)(*(int*)p);
                case xltypeMissing: return Missing.Value;
                case xltypeMulti:
                    int rows = *(int*)(p + 8), cols = *(int*)(p + 12);
                    var data = *(IntPtr*)p;
                    var values = new object[rows, cols];
                    for (int i = 0; i < rows; i++)
                        for (int j = 0; j < cols; j++)
                            values[i, j] = Read(data + 32 * (i * cols + j));
                    return values;
                default: return null;
            }
        }

        /// <summary>Writes the value into a 32-byte XLOPER12, allocating text and arrays as Excel owns them.</summary>
        static void Write(IntPtr p, object v)
        {
            for (int i = 0; i < 32; i += 4)
                *(int*)(p + i) = 0;
            int type;
            if (v == null) type = xltypeNil;
            else if (v is Missing) type = xltypeMissing;
            else if (v is bool) { *(int*)p = (bool)v ? 1 : 0; type = xltypeBool; }
            else if (v is XlError) { *(int*)p = (int)v; type = xltypeErr; }
            else if (v is string)
            {
                var s = (string)v;
                var buf = (char*)Marshal.AllocHGlobal(2 * (s.Length + 1));
                buf[0] = (char)s.Length;
                for (int i = 0; i < s.Length; i++) buf[i + 1] = s[i];
                *(char**)p = buf;
                type = xltypeStr;
            }
            else if (v is Array)
            {
                var a = (Array)v;
                int rows = a.Rank == 2 ? a.GetLength(0) : 1, cols = a.Rank == 2 ? a.GetLength(1) : a.Length;
                var data = Marshal.AllocHGlobal(32 * Math.Max(1, rows * cols));
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        Write(data + 32 * (i * cols + j), a.Rank == 2 ? a.GetValue(i, j) : a.GetValue(j));
                *(IntPtr*)p = data;
                *(int*)(p + 8) = rows;
                *(int*)(p + 12) = cols;
                type = xltypeMulti;
            }
            else { *(double*)p = Convert.ToDouble(v); type = xltypeNum; }
            *(int*)(p + 24) = type;
        }

        /// <summary>xlFree: releases the text and arrays Excel allocated in the oper.</summary>
        static void FreeContent(IntPtr p)
        {
            int type = *(int*)(p + 24) & 0xFFF;
            if (type == xltypeStr)
                Marshal.FreeHGlobal(*(IntPtr*)p);
            else if (type == xltypeMulti)
            {
                int n = *(int*)(p + 8) * *(int*)(p + 12);
                for (int i = 0; i < n; i++)
                    FreeContent(*(IntPtr*)p + 32 * i);
                Marshal.FreeHGlobal(*(IntPtr*)p);
            }
            *(int*)(p + 24) = xltypeNil;
        }
    }
}
