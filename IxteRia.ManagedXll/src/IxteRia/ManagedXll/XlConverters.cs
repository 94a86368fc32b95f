/*
 * Converts between .NET values and Excel's XLOPER12 and XlValue forms. A static constructor on
 * XlConverter forces the Bootstrap converter setup, and addBuiltInConverters fills one generic
 * static slot per (source, target) type pair. The Get...Converter methods then compose these slots
 * into array and conversion-operator routes, each returning None when a needed piece is missing
 * and otherwise a closure that has done its lookups once and only converts on each call.
 * Conversions into worksheet arrays take a caller-size function so that the array can be laid out
 * as a row or a column to match the calling cells.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;

namespace IxteRia.ManagedXll
{
    internal static partial class XlConversion
    {
        /// <summary>
        /// Same shape rules as ConvertArray2DToXlOper, with the caller's size read here: an N x 1
        /// array in a one-row caller becomes a row, a 1 x N array in a one-column caller a column.
        /// </summary>
        internal static XlInterop.XlData ConvertArray2DToXlData<T>(Converter<T, XlInterop.XlValue> convT, FSharpFunc<Unit, Tuple<int, int>> getCallerSize, T[,] arr)
        {
            // The caller size is read as (rows, columns): Item1 is tested against one-column
            // arrays and Item2 against one-row arrays.
            Tuple<int, int> callerSize = getCallerSize.Invoke(null);
            int arrRows = arr.GetLength(0);
            int arrCols = arr.GetLength(1);
            // Example: a 3 x 1 array for a caller one row high gives Item1 == 1 and arrCols == 1,
            // so it is flipped into a 1 x 3 row; a 1 x 4 array for a 4 x 1 caller is flipped into
            // a column. A one-cell caller flips a single-column array into a row and a single-row
            // array into a column, and a 1 x 1 array is flipped with no visible change. Any other
            // shape, such as 3 x 3 in a 3 x 3 caller, is copied as it is.
            bool transpose = (callerSize.Item1 == 1 && arrCols == 1) || (callerSize.Item2 == 1 && arrRows == 1);
            // The target is sized once, with the dimensions swapped when flipping, so the loops
            // below always walk the source in its own order.
            XlInterop.XlValue[,] values = transpose ? new XlInterop.XlValue[arrCols, arrRows] : new XlInterop.XlValue[arrRows, arrCols];
            for (int i = 0; i < arrRows; i++)
            {
                for (int j = 0; j < arrCols; j++)
                {
                    // Each cell is converted exactly once; only the index it is written to depends
                    // on the flip. An array with no rows or no columns skips the loops and yields
                    // a grid with no cells.
                    if (transpose)
                        values[j, i] = convT(arr[i, j]);
                    else
                        values[i, j] = convT(arr[i, j]);
                }
            }
            return XlInterop.XlData.NewXlArray2D(values);
        }

        internal partial class XlConverter
        {
            internal static int instanceInitState;

            /// <summary>The first use of the converter sets up the built-in converters (Bootstrap.ConverterSetup).</summary>
            static XlConverter()
            {
                // Writing a static field of ConverterSetup makes the runtime run that class's type
                // initializer first, so the built-in converters are set up before this converter
                // is used.
                Bootstrap.ConverterSetup.InitStamp = 0;
            }

            /// <summary>
            /// Reads the calling cell's size from Util at the moment of the call, as a (rows,
            /// columns) pair.
            /// </summary>
            internal static Tuple<int, int> _getCallerSize()
            {
                return Util.getCallerSize();
            }

            /// <summary>
            /// Each type pair has its own generic static slot, so registering the same pair again
            /// replaces the earlier converter; the array routes below read these slots directly.
            /// </summary>
            private static void addBuiltIn<T, S>(Converter<T, S> f)
            {
                __XlConverter<T, S>.Value = FSharpOption<Converter<T, S>>.Some(f);
            }

            /// <summary>
            /// For each type: from an XLOPER12 (IntPtr) and from an XlValue into the type, and from
            /// the type into a new XLOPER12 and into an XlValue.
            /// </summary>
            internal static unsafe void addBuiltInConverters(Unit unitVar)
            {
                // Each type gets up to four entries: from a raw XLOPER12 pointer, from an XlValue,
                // into a new XLOPER12 pointer and into an XlValue. The pointer lambdas cast the
                // IntPtr to XlOper12*, so they are only valid on pointers to real XLOPER12 data.
                addBuiltIn<IntPtr, IntPtr>(convertIntPtrToIntPtr);
                addBuiltIn<double, double>(convertDoubleToDouble);
                addBuiltIn<IntPtr, double>(p => convertXlOper12ToDouble((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, double>(convertXlValueToDouble);
                addBuiltIn<double, IntPtr>(x => (IntPtr)convertDoubleToXlOper12(x));
                addBuiltIn<double, XlInterop.XlValue>(convertDoubleToXlValue);
                addBuiltIn<IntPtr, bool>(p => convertXlOper12ToBool((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, bool>(convertXlValueToBool);
                addBuiltIn<bool, IntPtr>(x => (IntPtr)convertBoolToXlOper12(x));
                addBuiltIn<bool, XlInterop.XlValue>(convertBoolToXlValue);
                addBuiltIn<IntPtr, string>(p => convertStringXlOper12ToString((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, string>(convertStringXlValueToString);
                addBuiltIn<string, IntPtr>(x => (IntPtr)convertStringToXlOper12(x));
                addBuiltIn<string, XlInterop.XlValue>(convertStringToXlValue);
                // XlData has no XlValue entries, only the two pointer directions.
                addBuiltIn<IntPtr, XlInterop.XlData>(p => convertXlOper12ToXlData((XlInterop.XlOper12*)p));
                // DefaultCallerSize() is called on each conversion inside the lambda, not once at
                // registration.
                addBuiltIn<XlInterop.XlData, IntPtr>(x => (IntPtr)convertXlDataToXlOper12(DefaultCallerSize(), x));
                addBuiltIn<IntPtr, XlInterop.XlValue>(p => convertXlOper12ToXlValue((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, IntPtr>(x => (IntPtr)convertXlValueToXlOper12(x));
                // Exceptions go one way only, into an XlValue; nothing reads one back.
                addBuiltIn<Exception, XlInterop.XlValue>(convertExceptionToXlValue);
                // From here each numeric type and DateTime repeats the four-way pattern of double.
                addBuiltIn<IntPtr, float>(p => convertDoubleXlOper12ToSingle((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, float>(convertDoubleXlValueToSingle);
                addBuiltIn<float, IntPtr>(x => (IntPtr)convertSingleToXlOper12(x));
                addBuiltIn<float, XlInterop.XlValue>(convertSingleToXlValue);
                addBuiltIn<IntPtr, decimal>(p => convertDoubleXlOper12ToDecimal((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, decimal>(convertDoubleXlValueToDecimal);
                addBuiltIn<decimal, IntPtr>(x => (IntPtr)convertDecimalToXlOper12(x));
                addBuiltIn<decimal, XlInterop.XlValue>(convertDecimalToXlValue);
                addBuiltIn<IntPtr, byte>(p => convertDoubleXlOper12ToUInt8((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, byte>(convertDoubleXlValueToUInt8);
                addBuiltIn<byte, IntPtr>(x => (IntPtr)convertUInt8ToXlOper12(x));
                addBuiltIn<byte, XlInterop.XlValue>(convertUInt8ToXlValue);
                addBuiltIn<IntPtr, sbyte>(p => convertDoubleXlOper12ToInt8((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, sbyte>(convertDoubleXlValueToInt8);
                addBuiltIn<sbyte, IntPtr>(x => (IntPtr)convertInt8ToXlOper12(x));
                addBuiltIn<sbyte, XlInterop.XlValue>(convertInt8ToXlValue);
                addBuiltIn<IntPtr, short>(p => convertDoubleXlOper12ToInt16((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, short>(convertDoubleXlValueToInt16);
                addBuiltIn<short, IntPtr>(x => (IntPtr)convertInt16ToXlOper12(x));
                addBuiltIn<short, XlInterop.XlValue>(convertInt16ToXlValue);
                addBuiltIn<IntPtr, ushort>(p => convertDoubleXlOper12ToUInt16((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, ushort>(convertDoubleXlValueToUInt16);
                addBuiltIn<ushort, IntPtr>(x => (IntPtr)convertUInt16ToXlOper12(x));
                addBuiltIn<ushort, XlInterop.XlValue>(convertUInt16ToXlValue);
                addBuiltIn<IntPtr, int>(p => convertDoubleXlOper12ToInt32((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, int>(convertDoubleXlValueToInt32);
                addBuiltIn<int, IntPtr>(x => (IntPtr)convertInt32ToXlOper12(x));
                addBuiltIn<int, XlInterop.XlValue>(convertInt32ToXlValue);
                addBuiltIn<IntPtr, uint>(p => convertDoubleXlOper12ToUInt32((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, uint>(convertDoubleXlValueToUInt32);
                addBuiltIn<uint, IntPtr>(x => (IntPtr)convertUInt32ToXlOper12(x));
                addBuiltIn<uint, XlInterop.XlValue>(convertUInt32ToXlValue);
                addBuiltIn<IntPtr, long>(p => convertDoubleXlOper12ToInt64((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, long>(convertDoubleXlValueToInt64);
                addBuiltIn<long, IntPtr>(x => (IntPtr)convertInt64ToXlOper12(x));
                addBuiltIn<long, XlInterop.XlValue>(convertInt64ToXlValue);
                addBuiltIn<IntPtr, ulong>(p => convertDoubleXlOper12ToUInt64((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, ulong>(convertDoubleXlValueToUInt64);
                addBuiltIn<ulong, IntPtr>(x => (IntPtr)convertUInt64ToXlOper12(x));
                addBuiltIn<ulong, XlInterop.XlValue>(convertUInt64ToXlValue);
                addBuiltIn<IntPtr, DateTime>(p => convertDoubleXlOper12ToDateTime((XlInterop.XlOper12*)p));
                addBuiltIn<XlInterop.XlValue, DateTime>(convertDoubleXlValueToDateTime);
                addBuiltIn<DateTime, IntPtr>(x => (IntPtr)convertDateTimeToXlOper12(x));
                addBuiltIn<DateTime, XlInterop.XlValue>(convertDateTimeToXlValue);
            }

            /// <summary>An XLOPER12 into S[,] (cell by cell through XlValue -> S), then into T.</summary>
            internal unsafe FSharpOption<Converter<IntPtr, T>> GetToArray2DConverter_<S, T>()
            {
                // The cell step comes from GetCustomOrBuiltConverter, the whole-array step S[,] ->
                // T only from its registered slot; if either is None the method returns None.
                FSharpOption<Converter<XlInterop.XlValue, S>> f = GetCustomOrBuiltConverter<XlInterop.XlValue, S>();
                FSharpOption<Converter<S[,], T>> g = __XlConverter<S[,], T>.Value;
                if (f == null || g == null)
                    return null;
                Converter<XlInterop.XlValue, S> convS = f.Value;
                Converter<S[,], T> toT = g.Value;
                // Both lookups happen once, here; the returned closure only runs the two
                // conversions on each pointer passed to it.
                return FSharpOption<Converter<IntPtr, T>>.Some(p => toT(ConvertXlOperTo2DArray(convS, (XlInterop.XlOper12*)p)));
            }

            /// <summary>An XLOPER12 (vector, one row or column, or one value) into S[], then into T.</summary>
            internal unsafe FSharpOption<Converter<IntPtr, T>> GetToArray1DConverter_<S, T>()
            {
                FSharpOption<Converter<XlInterop.XlValue, S>> f = GetCustomOrBuiltConverter<XlInterop.XlValue, S>();
                FSharpOption<Converter<S[], T>> g = __XlConverter<S[], T>.Value;
                if (f == null || g == null)
                    return null;
                Converter<XlInterop.XlValue, S> convS = f.Value;
                Converter<S[], T> toT = g.Value;
                // Same shape as the 2D route, but the pointer is read by ConvertXlOperToArray into
                // a one-dimensional S[].
                return FSharpOption<Converter<IntPtr, T>>.Some(p => toT(ConvertXlOperToArray(convS, (XlInterop.XlOper12*)p)));
            }

            /// <summary>T as S[,] into an XLOPER12 laid out for the caller's size.</summary>
            internal unsafe FSharpOption<Converter<T, IntPtr>> GetFromArray2DConverter_<S, T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                FSharpOption<Converter<S, XlInterop.XlValue>> f = GetCustomOrBuiltConverter<S, XlInterop.XlValue>();
                FSharpOption<Converter<T, S[,]>> g = __XlConverter<T, S[,]>.Value;
                if (f == null || g == null)
                    return null;
                Converter<S, XlInterop.XlValue> convS = f.Value;
                Converter<T, S[,]> toArray = g.Value;
                return FSharpOption<Converter<T, IntPtr>>.Some(input =>
                {
                    // The caller size is read inside the closure, so each conversion sees the
                    // cells calling at that moment rather than those calling when the converter
                    // was built.
                    Tuple<int, int> callerSize = getCallerSize.Invoke(null);
                    return (IntPtr)ConvertArray2DToXlOper(convS, toArray(input), callerSize.Item1, callerSize.Item2, null);
                });
            }

            /// <summary>T as S[] into an XLOPER12 row or column, following the caller's shape.</summary>
            internal unsafe FSharpOption<Converter<T, IntPtr>> GetFromArray1DConverter_<S, T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                FSharpOption<Converter<S, XlInterop.XlValue>> f = GetCustomOrBuiltConverter<S, XlInterop.XlValue>();
                FSharpOption<Converter<T, S[]>> g = __XlConverter<T, S[]>.Value;
                if (f == null || g == null)
                    return null;
                Converter<S, XlInterop.XlValue> convS = f.Value;
                Converter<T, S[]> toArray = g.Value;
                // Here the size function itself is passed on, leaving ConvertArrayToXlOper to
                // decide whether and when to call it.
                return FSharpOption<Converter<T, IntPtr>>.Some(input => (IntPtr)ConvertArrayToXlOper(convS, getCallerSize, toArray(input)));
            }

            /// <summary>
            /// An XLOPER12 into S by any converter but an operator (so operators do not chain), then
            /// into T by S's or T's conversion operator.
            /// </summary>
            internal FSharpOption<Converter<IntPtr, T>> GetExplicitConverterViaInto<S, T>()
            {
                // The four routes are listed in order of preference and the first that is not None
                // wins; the array initializer builds every candidate before FirstOrDefault looks,
                // so all four lookups run each time.
                FSharpOption<Converter<IntPtr, S>> f = new[] { GetCustomOrBuiltConverter<IntPtr, S>(), GetViaXlValue<IntPtr, S>(),
                                                                GetViaXlData<IntPtr, S>(), GetConverterIntoArray<S>() }.FirstOrDefault(x => x != null);
                // If no route reads S from a pointer or there is no operator from S to T, the
                // whole route is None.
                FSharpOption<Converter<S, T>> g = getExplicitConverter<S, T>();
                if (f == null || g == null)
                    return null;
                Converter<IntPtr, S> intoS = f.Value;
                Converter<S, T> explicitConverter = g.Value;
                return FSharpOption<Converter<IntPtr, T>>.Some(p => explicitConverter(intoS(p)));
            }

            /// <summary>T into S by a conversion operator, then S into an XLOPER12 by any converter but an operator.</summary>
            internal FSharpOption<Converter<T, IntPtr>> GetExplicitConverterViaFrom<S, T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                // The caller size function is offered only to the array route, wrapped in Some.
                FSharpOption<Converter<S, IntPtr>> f = new[] { GetCustomOrBuiltConverter<S, IntPtr>(), GetViaXlValue<S, IntPtr>(),
                                                                GetViaXlData<S, IntPtr>(), GetConverterFromArray<S>(FSharpOption<FSharpFunc<Unit, Tuple<int, int>>>.Some(getCallerSize)) }.FirstOrDefault(x => x != null);
                FSharpOption<Converter<T, S>> g = getExplicitConverter<T, S>();
                if (f == null || g == null)
                    return null;
                Converter<S, IntPtr> fromS = f.Value;
                Converter<T, S> explicitConverter = g.Value;
                // The operator runs first, then fromS writes the result as an XLOPER12.
                return FSharpOption<Converter<T, IntPtr>>.Some(input => fromS(explicitConverter(input)));
            }
        }
    }
}
