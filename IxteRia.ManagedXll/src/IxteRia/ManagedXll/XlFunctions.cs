using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FSharp.Core;

namespace IxteRia.ManagedXll
{
    /// <summary>
    /// Excel's C API callback (MdCallBack12, the entry Excel12v calls): function number, argument
    /// count, the XLOPER12 arguments and the oper Excel writes its result into.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal unsafe delegate int Xl12Delegate(int xlfn, int count, IntPtr* opers, XlInterop.XlOper12* result);

    internal partial class XlFunctions
    {
        private const int xlfCaller = 89;
        private const int xlfRegister = 149;
        private const int xlGetName = 16393;

        /// <summary>
        /// Calls Excel with string arguments made here (and freed here) and returns the result
        /// oper, whose contents Excel owns: free them with XlFree, then the oper with Free.
        /// </summary>
        internal unsafe static XlInterop.XlOper12* Excel12(int xlfn, string name, string[] args)
        {
            IntPtr[] opers = args.Select(x => (IntPtr)XlInterop.XlOper12.CreateString(x, FSharpOption<bool>.Some(false))).ToArray();
            var result = XlInterop.XlOper12.CreateNil(FSharpOption<bool>.Some(false));
            try
            {
                if (Thread.VolatileRead(ref InitLevel) < 3) LanguagePrimitives.IntrinsicFunctions.FailStaticInit();
                int errCode;
                fixed (IntPtr* ptr = opers)
                {
                    errCode = xl12Delegate(xlfn, opers.Length, ptr, result);
                }
                if (errCode != 0)
                {
                    XlInterop.XlOper12.Free<XlInterop.XlOper12>((IntPtr)result);
                    throw new ArgumentException(string.Concat(name, ": ", errMessage(errCode)));
                }
                return result;
            }
            finally
            {
                foreach (var p in opers)
                    XlInterop.freeXlOper((XlInterop.XlOper12*)p);
            }
        }

        /// <summary>
        /// Registers a function with Excel (xlfRegister): module, procedure, type text, label,
        /// argument text, macro type, category, shortcut, help topic, function help, then one help
        /// text per argument. Without a module path the calling XLL's own (xlGetName) is used.
        /// </summary>
        internal unsafe static void RegisterUdf(XlFunctionRegInfo f, FSharpOption<string> xllPath)
        {
            UdfInfo u = f.UdfDetails;
            string module = (xllPath != null) ? xllPath.Value : GetName();
            string[] args = new[] { module, f.NameText, u.TypeText, u.LabelText, u.ArgumentText, u.MacroTypeText,
                                    u.CategoryText, "", "", u.FunHelpText }.Concat(u.ArgsHelpList).ToArray();
            FreeResult(Excel12(xlfRegister, "RegisterUdf", args));
        }

        /// <summary>The calling cell's reference (xlfCaller); the caller frees it.</summary>
        internal unsafe static IntPtr XlCaller()
        {
            return (IntPtr)Excel12(xlfCaller, "XlCaller", new string[0]);
        }

        /// <summary>The full path of the XLL that Excel is calling into (xlGetName).</summary>
        internal unsafe static string GetName()
        {
            var result = Excel12(xlGetName, "GetName", new string[0]);
            try
            {
                return PrimitiveConverters.convertStringXlOper(result);
            }
            finally
            {
                FreeResult(result);
            }
        }

        internal unsafe static void FreeResult(XlInterop.XlOper12* result)
        {
            IntPtr p = (IntPtr)result;
            XlFree(1, &p);
            XlInterop.XlOper12.Free<XlInterop.XlOper12>(p);
        }
    }

    public partial class Util
    {
        /// <summary>Rows and columns of the calling range, e.g. (2, 3) for an array formula in A1:C2.</summary>
        internal unsafe static Tuple<int, int> getCallerSize()
        {
            var caller = (XlInterop.XlOper12*)XlFunctions.XlCaller();
            try
            {
                return getXlOper12Size(caller);
            }
            finally
            {
                XlFunctions.FreeResult(caller);
            }
        }
    }
}
