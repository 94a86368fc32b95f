/*
 * Maps Excel's XLOPER12 records onto unmanaged memory and converts them to and from the managed
 * XlValue and XlData unions. Alloc and writeValue build opers in HGlobal memory, copying text into
 * length-prefixed buffers and arrays into row-major blocks of cells; freeContent walks the same
 * shapes to release them, so an oper built here must go back through freeXlOper. The readers mask
 * off both free flags before choosing a case. convertToXlOper picks the result shape: 2D blocks
 * are written as they are, and vectors are shaped through XlConversion using the caller's size.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;

namespace IxteRia.ManagedXll
{
    /// <summary>
    /// Excel's XLOPER12 in memory (32 bytes: the value at offset 0, its type at 24), the managed
    /// XlValue/XlData values it converts to and from, and the allocation and release of the opers
    /// this add-in hands to Excel (flagged xlbitDLLFree, so Excel gives them back through
    /// xlAutoFree12, which calls freeXlOper).
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static unsafe class XlInterop
    {
        /// <summary>
        /// The low values pick the data type, while XlBitXLFree and XlBitDLLFree are OR'd on top to
        /// say who frees the content; this is why every reader masks both bits before comparing.
        /// </summary>
        public enum XlType12 : uint
        {
            XlTypeNum = 0x0001,
            XlTypeStr = 0x0002,
            XlTypeBool = 0x0004,
            XlTypeRef12 = 0x0008,
            XlTypeErr = 0x0010,
            XlTypeMulti = 0x0040,
            XlTypeMissing = 0x0080,
            XlTypeNil = 0x0100,
            XlTypeSRef = 0x0400,
            XlTypeInt = 0x0800,
            /// <summary>
            /// For example, a string oper flagged for DLL free has type 0x4002, which equals
            /// XlTypeStr only once the flag is masked off.
            /// </summary>
            XlBitXLFree = 0x1000,
            XlBitDLLFree = 0x4000,
        }

        /// <summary>
        /// One rectangular area, given by its first and last row and its first and last column.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XlRef12
        {
            public int RowFirst;
            public int RowLast;
            public int ColFirst;
            public int ColLast;
        }

        /// <summary>
        /// A count followed by a single inline area, so copying the struct copies the whole
        /// reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XlSRef12
        {
            public ushort Count;
            public XlRef12 Ref;
        }

        /// <summary>An area list; Refs is the first of Count areas.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XlMRef12
        {
            public ushort Count;
            public XlRef12 Refs;
        }

        /// <summary>
        /// A pointer to an XlMRef12 area list, plus the id of the sheet it belongs to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XlRefs12
        {
            public IntPtr LpMRef;
            public uint IdSheet;
        }

        /// <summary>Row-major block of Rows * Cols XlVal12 cells at Data.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XlArray12
        {
            public IntPtr Data;
            public int Rows;
            public int Cols;
        }

        /// <summary>
        /// Explicit layout places every payload at offset 0, and Size = 24 leaves room for the
        /// largest one. Only XType says which field is valid; reading any other field reinterprets
        /// the same bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct XlValUnion12
        {
            [FieldOffset(0)] public double XNum;
            /// <summary>Length-prefixed UTF-16: the first char is the length.</summary>
            [FieldOffset(0)] public IntPtr XString;
            [FieldOffset(0)] public int XBool;
            [FieldOffset(0)] public int XErr;
            [FieldOffset(0)] public int XInt;
            [FieldOffset(0)] public XlSRef12 XSRef;
            [FieldOffset(0)] public XlRefs12 XMRef;
            [FieldOffset(0)] public XlArray12 XArray;
        }

        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct XlOper12
        {
            [FieldOffset(0)] public XlValUnion12 XVal;
            [FieldOffset(24)] public XlType12 XType;

            /// <summary>
            /// These accessors return copies of the union's structs. Writes have to go through XVal
            /// itself, as CreateArray does.
            /// </summary>
            public XlSRef12 XSRef { get { return XVal.XSRef; } }
            public XlRefs12 XMRef { get { return XVal.XMRef; } }
            public XlArray12 XArray { get { return XVal.XArray; } }

            /// <summary>
            /// Memory from AllocHGlobal is uninitialised, and writeValue clears and fills all of it
            /// before the flag is OR'd in.
            /// </summary>
            internal static XlOper12* Alloc(XlValue v, FSharpOption<bool> dllFree)
            {
                var p = (XlOper12*)Marshal.AllocHGlobal(sizeof(XlOper12));
                writeValue((XlVal12*)p, v);
                // F#'s None is null here, so leaving the option out means DLL free. Excel12 passes
                // Some(false) for the opers it frees itself.
                if (dllFree == null || dllFree.Value)
                    p->XType |= XlType12.XlBitDLLFree;
                return p;
            }

            public static XlOper12* CreateNumeric(double x, FSharpOption<bool> dllFree) { return Alloc(XlValue.NewXlNumeric(x), dllFree); }
            public static XlOper12* CreateString(string x, FSharpOption<bool> dllFree) { return Alloc(XlValue.NewXlString(x), dllFree); }
            public static XlOper12* CreateBool(bool x, FSharpOption<bool> dllFree) { return Alloc(XlValue.NewXlBool(x), dllFree); }
            public static XlOper12* CreateNil(FSharpOption<bool> dllFree) { return Alloc(XlValue.XlNil, dllFree); }

            /// <summary>
            /// Copies the values into a 1 x n block, e.g. three values become Rows = 1, Cols = 3.
            /// </summary>
            public static XlOper12* CreateRowVector(XlValue[] x, FSharpOption<bool> dllFree)
            {
                var a = new XlValue[1, x.Length];
                for (int j = 0; j < x.Length; j++) a[0, j] = x[j];
                return CreateArray(a, dllFree);
            }

            /// <summary>
            /// Copies the values into an n x 1 block, e.g. three values become Rows = 3, Cols = 1.
            /// </summary>
            public static XlOper12* CreateColVector(XlValue[] x, FSharpOption<bool> dllFree)
            {
                var a = new XlValue[x.Length, 1];
                for (int i = 0; i < x.Length; i++) a[i, 0] = x[i];
                return CreateArray(a, dllFree);
            }

            /// <summary>
            /// Starts from a nil oper so that the ownership flag is set by Alloc in one place, then
            /// swaps in the array payload.
            /// </summary>
            public static XlOper12* CreateArray(XlValue[,] x, FSharpOption<bool> dllFree)
            {
                var p = Alloc(XlValue.XlNil, dllFree);
                int rows = x.GetLength(0), cols = x.GetLength(1);
                // Math.Max(1, ...) keeps the allocation non-empty for a 0-row or 0-column array.
                // Rows and Cols stay as given, so no cell is written, and freeContent later frees
                // only the block.
                var data = (XlVal12*)Marshal.AllocHGlobal(sizeof(XlVal12) * Math.Max(1, rows * cols));
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        writeValue(data + (i * cols + j), x[i, j]);
                p->XVal.XArray = new XlArray12 { Data = (IntPtr)data, Rows = rows, Cols = cols };
                // Keeps only the DLL-free bit that Alloc may have set and replaces the nil type
                // with XlTypeMulti.
                p->XType = XlType12.XlTypeMulti | (p->XType & XlType12.XlBitDLLFree);
                return p;
            }

            /// <summary>A deep copy owned by this add-in, not flagged for Excel to free.</summary>
            public static XlOper12* Clone(XlOper12* x)
            {
                // The flags are stripped both to choose the case and so that no copy inherits
                // either ownership bit.
                var t = x->XType & ~(XlType12.XlBitDLLFree | XlType12.XlBitXLFree);
                if (t == XlType12.XlTypeMulti)
                    return CreateArray(((XlData.XlArray2D)convertToXlData(x)).item, FSharpOption<bool>.Some(false));
                if (t == XlType12.XlTypeSRef)
                {
                    // A single reference holds no pointers, so a bitwise copy shares nothing with
                    // the source; only the type is rewritten without flags.
                    var p = (XlOper12*)Marshal.AllocHGlobal(sizeof(XlOper12));
                    *p = *x;
                    p->XType = t;
                    return p;
                }
                // Other single values round-trip through XlValue, so a string gets a fresh buffer.
                // A type that convertToXlValue rejects, such as XlTypeRef12, throws
                // ArgumentException here.
                return Alloc(convertXlOperToXlValue(x), FSharpOption<bool>.Some(false));
            }

            /// <summary>Releases the block only, not what it points to.</summary>
            public static void Free<T>(IntPtr p)
            {
                Marshal.FreeHGlobal(p);
            }

            public static void SetDLLFree(XlOper12* x)
            {
                // Sets the bit in place and leaves the value and every other bit as they are.
                x->XType |= XlType12.XlBitDLLFree;
            }
        }

        /// <summary>A cell of an xltypeMulti array: the same 32-byte layout as XlOper12.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct XlVal12
        {
            [FieldOffset(0)] public XlValUnion12 XVal;
            [FieldOffset(24)] public XlType12 XType;
        }

        /// <summary>Tag and payload shared by the unions below; equality and hash are structural.</summary>
        [Serializable]
        public abstract class XlUnion : IStructuralEquatable
        {
            /// <summary>
            /// Tag picks the case and Payload carries its data; the equality and hash below read
            /// only these two.
            /// </summary>
            internal abstract int Tag { get; }
            internal abstract object Payload { get; }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                var that = obj as XlUnion;
                // A matching runtime type is also required, so an XlValue and an XlData with equal
                // tags never compare equal. Payloads go through F#'s generic equality, which
                // compares arrays element by element.
                return that != null && that.GetType() == GetType() && Tag == that.Tag
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, Payload, that.Payload);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                // Mixes a fixed constant, the payload hash and a shifted tag; e.g. tag 3 adds (3
                // << 6) + (3 >> 2) = 192.
                return -1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, Payload) + ((Tag << 6) + (Tag >> 2));
            }

            /// <summary>
            /// Equals uses F#'s ER comparer, under which NaN equals itself, so two XlNumeric(NaN)
            /// values compare equal.
            /// </summary>
            public override bool Equals(object obj) { return Equals(obj, LanguagePrimitives.GenericEqualityERComparer); }
            public override int GetHashCode() { return GetHashCode(LanguagePrimitives.GenericEqualityComparer); }
        }

        /// <summary>Tags 0..6: #NULL!, #DIV/0!, #VALUE!, #REF!, #NAME?, #NUM!, #N/A.</summary>
        [Serializable]
        public sealed class XlError : XlUnion
        {
            /// <summary>
            /// Excel's error codes in tag order, so tag i writes codes[i]; e.g. tag 6 (#N/A) writes
            /// 42.
            /// </summary>
            static readonly int[] codes = { 0, 7, 15, 23, 29, 36, 42 };
            readonly int _tag;
            XlError(int tag) { _tag = tag; }
            internal override int Tag { get { return _tag; } }
            internal override object Payload { get { return null; } }
            internal int Code { get { return codes[_tag]; } }

            /// <summary>
            /// A code missing from the table, such as 1, falls back to tag 2, which is #VALUE!.
            /// </summary>
            internal static XlError ofCode(int code)
            {
                int i = System.Array.IndexOf(codes, code);
                return new XlError(i < 0 ? 2 : i);
            }

            /// <summary>
            /// Each access builds a new instance; because equality is structural, these still
            /// compare equal.
            /// </summary>
            public static XlError XlErrorValue { get { return new XlError(2); } }
        }

        /// <summary>One cell: 0 number, 1 text, 2 boolean, 3 error, 4 missing argument, 5 empty.</summary>
        [Serializable]
        public abstract class XlValue : XlUnion
        {
            /// <summary>
            /// XlMissing and XlNil share the Empty class and differ only in tag; each access
            /// returns a new object.
            /// </summary>
            public static XlValue NewXlNumeric(double item) { return new XlNumeric(item); }
            public static XlValue NewXlString(string item) { return new XlString(item); }
            public static XlValue NewXlBool(bool item) { return new XlBool(item); }
            public static XlValue NewXlErr(XlError item) { return new XlErr(item); }
            public static XlValue XlMissing { get { return new Empty(4); } }
            public static XlValue XlNil { get { return new Empty(5); } }

            [Serializable]
            public sealed class XlNumeric : XlValue
            {
                internal readonly double item;
                internal XlNumeric(double item) { this.item = item; }
                public double Item { get { return item; } }
                internal override int Tag { get { return 0; } }
                internal override object Payload { get { return item; } }
            }

            [Serializable]
            public sealed class XlString : XlValue
            {
                internal readonly string item;
                internal XlString(string item) { this.item = item; }
                public string Item { get { return item; } }
                internal override int Tag { get { return 1; } }
                internal override object Payload { get { return item; } }
            }

            [Serializable]
            public sealed class XlBool : XlValue
            {
                internal readonly bool item;
                internal XlBool(bool item) { this.item = item; }
                public bool Item { get { return item; } }
                internal override int Tag { get { return 2; } }
                internal override object Payload { get { return item; } }
            }

            [Serializable]
            public sealed class XlErr : XlValue
            {
                internal readonly XlError item;
                internal XlErr(XlError item) { this.item = item; }
                public XlError Item { get { return item; } }
                internal override int Tag { get { return 3; } }
                internal override object Payload { get { return item; } }
            }

            /// <summary>
            /// Carries no payload, so two Empty values are equal exactly when their tags match.
            /// </summary>
            [Serializable]
            sealed class Empty : XlValue
            {
                readonly int _tag;
                internal Empty(int tag) { _tag = tag; }
                internal override int Tag { get { return _tag; } }
                internal override object Payload { get { return null; } }
            }
        }

        /// <summary>A value as a whole: one cell, a vector, or a 2D block.</summary>
        [Serializable]
        public abstract class XlData : XlUnion
        {
            public static XlData NewXlScalar(XlValue item) { return new XlScalar(item); }
            public static XlData NewXlVector(XlValue[] item) { return new XlVector(item); }
            public static XlData NewXlArray2D(XlValue[,] item) { return new XlArray2D(item); }

            [Serializable]
            public sealed class XlScalar : XlData
            {
                internal readonly XlValue item;
                internal XlScalar(XlValue item) { this.item = item; }
                public XlValue Item { get { return item; } }
                internal override int Tag { get { return 0; } }
                internal override object Payload { get { return item; } }
            }

            [Serializable]
            public sealed class XlVector : XlData
            {
                internal readonly XlValue[] item;
                internal XlVector(XlValue[] item) { this.item = item; }
                public XlValue[] Item { get { return item; } }
                internal override int Tag { get { return 1; } }
                internal override object Payload { get { return item; } }
            }

            [Serializable]
            public sealed class XlArray2D : XlData
            {
                internal readonly XlValue[,] item;
                internal XlArray2D(XlValue[,] item) { this.item = item; }
                public XlValue[,] Item { get { return item; } }
                internal override int Tag { get { return 2; } }
                internal override object Payload { get { return item; } }
            }
        }

        /// <summary>
        /// Zeroes the whole 32-byte cell first so that unused union bytes and both flag bits start
        /// clear. It then sets the payload and type by tag, and any tag other than 0 to 4 is
        /// written as nil.
        /// </summary>
        static void writeValue(XlVal12* p, XlValue v)
        {
            *p = default(XlVal12);
            switch (v.Tag)
            {
                case 0:
                    p->XVal.XNum = ((XlValue.XlNumeric)v).item;
                    p->XType = XlType12.XlTypeNum;
                    break;
                case 1:
                    // A null string is written as empty text rather than failing.
                    string s = ((XlValue.XlString)v).item ?? "";
                    // Allocates length + 1 chars: the first holds the count and the text follows
                    // with no terminator, e.g. "ab" becomes {2, 'a', 'b'}.
                    var buf = (char*)Marshal.AllocHGlobal((s.Length + 1) * sizeof(char));
                    buf[0] = (char)s.Length;
                    for (int i = 0; i < s.Length; i++) buf[i + 1] = s[i];
                    p->XVal.XString = (IntPtr)buf;
                    p->XType = XlType12.XlTypeStr;
                    break;
                case 2:
                    p->XVal.XBool = ((XlValue.XlBool)v).item ? 1 : 0;
                    p->XType = XlType12.XlTypeBool;
                    break;
                case 3:
                    // Writes Excel's code, not the tag, e.g. #DIV/0! (tag 1) becomes 7.
                    p->XVal.XErr = ((XlValue.XlErr)v).item.Code;
                    p->XType = XlType12.XlTypeErr;
                    break;
                case 4:
                    p->XType = XlType12.XlTypeMissing;
                    break;
                default:
                    p->XType = XlType12.XlTypeNil;
                    break;
            }
        }

        /// <summary>Frees what an oper made here points to, then the oper itself.</summary>
        public static void freeXlOper(XlOper12* p)
        {
            // A null pointer is accepted and ignored.
            if (p == null) return;
            // The content goes first, because it is reached through the block that is freed next.
            freeContent((XlVal12*)p);
            Marshal.FreeHGlobal((IntPtr)p);
        }

        static void freeContent(XlVal12* p)
        {
            // Only strings and arrays own memory here; every other type frees nothing.
            var t = p->XType & ~(XlType12.XlBitDLLFree | XlType12.XlBitXLFree);
            if (t == XlType12.XlTypeStr)
                Marshal.FreeHGlobal(p->XVal.XString);
            else if (t == XlType12.XlTypeMulti)
            {
                var a = p->XVal.XArray;
                // Recurses into each cell so that the buffers of string cells are freed before the
                // block of cells that points at them.
                for (int i = 0; i < a.Rows * a.Cols; i++)
                    freeContent((XlVal12*)a.Data + i);
                Marshal.FreeHGlobal(a.Data);
            }
        }

        /// <summary>
        /// Integers are widened to double. Arrays, references and any other type throw, because a
        /// cell holds a single value.
        /// </summary>
        public static XlValue convertToXlValue(XlVal12* p)
        {
            switch (p->XType & ~(XlType12.XlBitDLLFree | XlType12.XlBitXLFree))
            {
                case XlType12.XlTypeNum: return XlValue.NewXlNumeric(p->XVal.XNum);
                case XlType12.XlTypeInt: return XlValue.NewXlNumeric(p->XVal.XInt);
                case XlType12.XlTypeStr:
                    var s = (char*)p->XVal.XString;
                    // Reads s[0] chars starting after the prefix, e.g. {3, 'a', 'b', 'c'} yields
                    // "abc".
                    return XlValue.NewXlString(new string(s, 1, s[0]));
                case XlType12.XlTypeBool: return XlValue.NewXlBool(p->XVal.XBool != 0);
                case XlType12.XlTypeErr: return XlValue.NewXlErr(XlError.ofCode(p->XVal.XErr));
                case XlType12.XlTypeMissing: return XlValue.XlMissing;
                case XlType12.XlTypeNil: return XlValue.XlNil;
                default: throw new ArgumentException("Excel data is not a single value");
            }
        }

        public static XlValue convertXlOperToXlValue(XlOper12* p)
        {
            return convertToXlValue((XlVal12*)p);
        }

        /// <summary>An xltypeMulti becomes XlArray2D; any single value XlScalar.</summary>
        public static XlData convertToXlData(XlOper12* p)
        {
            // A value that is not an array goes through the single-value path, so a reference oper
            // throws ArgumentException there.
            if ((p->XType & ~(XlType12.XlBitDLLFree | XlType12.XlBitXLFree)) != XlType12.XlTypeMulti)
                return XlData.NewXlScalar(convertXlOperToXlValue(p));
            var a = p->XVal.XArray;
            var values = new XlValue[a.Rows, a.Cols];
            for (int i = 0; i < a.Rows; i++)
                for (int j = 0; j < a.Cols; j++)
                    values[i, j] = convertToXlValue((XlVal12*)a.Data + (i * a.Cols + j));
            return XlData.NewXlArray2D(values);
        }

        public static XlOper12* convertXlValueToXlOper(XlValue v)
        {
            // Passing null for dllFree flags the oper for DLL free.
            return XlOper12.Alloc(v, null);
        }

        /// <summary>A vector takes the caller's orientation; a 2D block is returned as it is.</summary>
        public static XlOper12* convertToXlOper(FSharpFunc<Unit, Tuple<int, int>> getCallerSize, XlData data)
        {
            var vector = data as XlData.XlVector;
            if (vector != null)
                return XlConversion.ConvertArrayToXlOper<XlValue>(x => x, getCallerSize, vector.item);
            var array2D = data as XlData.XlArray2D;
            if (array2D != null)
                return XlOper12.CreateArray(array2D.item, null);
            // Any case other than the two above is taken as a scalar.
            return convertXlValueToXlOper(((XlData.XlScalar)data).item);
        }
    }
}
