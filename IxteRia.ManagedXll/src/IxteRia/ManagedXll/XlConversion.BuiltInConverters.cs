/*
 * Converts between .NET primitive values and the two interop forms, the native XlOper12 pointer
 * and the managed XlValue, in both directions. Reading numbers goes through
 * PrimitiveConverters.convertNumericXlOper or convertNumericXlValue, which take a double-to-target
 * function, so each numeric type only states how a double becomes that type. Bool and string have
 * their own readers. Writing builds an XlOper12 through its Create* factories or an XlValue
 * through its New* cases; every numeric type, DateTime included, is written as a number. The
 * methods hold no state and can be called in any order.
 */
using System;
using Microsoft.FSharp.Core;

namespace IxteRia.ManagedXll
{
    internal static partial class XlConversion
    {
        /// <summary>
        /// Identity for raw pointers: the same pointer comes back, and nothing it points at is
        /// copied.
        /// </summary>
        internal static IntPtr convertIntPtrToIntPtr(IntPtr input)
        {
            return input;
        }

        internal static double convertDoubleToDouble(double input)
        {
            return input;
        }

        /// <summary>
        /// The identity function tells the generic reader that no narrowing is needed, so the
        /// double it extracts from the XlOper12 is the result; how non-numeric operands are handled
        /// is decided inside convertNumericXlOper.
        /// </summary>
        internal static unsafe double convertXlOper12ToDouble(XlInterop.XlOper12* input)
        {
            return PrimitiveConverters.convertNumericXlOper<double>(
                FSharpFunc<double, double>.FromConverter(convertDoubleToDouble), input);
        }

        /// <summary>
        /// Same identity as convertDoubleToDouble, used as the double-to-double step of the XlValue
        /// reader below.
        /// </summary>
        internal static double convertDoubleToDoubleRet(double input)
        {
            return input;
        }

        /// <summary>
        /// Mirrors convertXlOper12ToDouble but reads from the managed XlValue, so no pointer is
        /// dereferenced here.
        /// </summary>
        internal static double convertXlValueToDouble(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<double>(
                FSharpFunc<double, double>.FromConverter(convertDoubleToDoubleRet), input);
        }

        internal static unsafe XlInterop.XlOper12* convertDoubleToXlOper12(double input)
        {
            // Returns a newly built XlOper12 pointer; every writer in this file passes null as the
            // second argument to the Create* factories.
            return XlInterop.XlOper12.CreateNumeric(input, null);
        }

        internal static XlInterop.XlValue convertDoubleToXlValue(double input)
        {
            return XlInterop.XlValue.NewXlNumeric(input);
        }

        internal static unsafe bool convertXlOper12ToBool(XlInterop.XlOper12* input)
        {
            // Bool reading is delegated as a whole, with no narrowing function, unlike the numeric
            // readers.
            return PrimitiveConverters.convertBoolXlOper(input);
        }

        internal static bool convertXlValueToBool(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertBoolXlValue(input);
        }

        internal static unsafe XlInterop.XlOper12* convertBoolToXlOper12(bool input)
        {
            return XlInterop.XlOper12.CreateBool(input, null);
        }

        internal static XlInterop.XlValue convertBoolToXlValue(bool input)
        {
            return XlInterop.XlValue.NewXlBool(input);
        }

        internal static unsafe string convertStringXlOper12ToString(XlInterop.XlOper12* input)
        {
            // The pointer is handed on unchanged; any decoding of the Excel string happens in
            // convertStringXlOper.
            return PrimitiveConverters.convertStringXlOper(input);
        }

        internal static string convertStringXlValueToString(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertStringXlValue(input);
        }

        internal static unsafe XlInterop.XlOper12* convertStringToXlOper12(string input)
        {
            return XlInterop.XlOper12.CreateString(input, null);
        }

        internal static XlInterop.XlValue convertStringToXlValue(string input)
        {
            return XlInterop.XlValue.NewXlString(input);
        }

        internal static unsafe XlInterop.XlData convertXlOper12ToXlData(XlInterop.XlOper12* input)
        {
            // Decodes the whole operand, scalar or array, into managed XlData rather than a single
            // value.
            return XlInterop.convertToXlData(input);
        }

        internal static unsafe XlInterop.XlValue convertXlOper12ToXlValue(XlInterop.XlOper12* input)
        {
            return XlInterop.convertXlOperToXlValue(input);
        }

        /// <summary>
        /// getCallerSize is passed through to XlInterop.convertToXlOper and is not invoked here, so
        /// any query of the caller's shape happens only during that conversion.
        /// </summary>
        internal static unsafe XlInterop.XlOper12* convertXlDataToXlOper12(
            FSharpFunc<Unit, Tuple<int, int>> getCallerSize,
            XlInterop.XlData input)
        {
            return XlInterop.convertToXlOper(getCallerSize, input);
        }

        internal static unsafe XlInterop.XlOper12* convertXlValueToXlOper12(XlInterop.XlValue input)
        {
            // The inverse of convertXlOper12ToXlValue: a managed value becomes a newly built
            // native operand.
            return XlInterop.convertXlValueToXlOper(input);
        }

        internal static XlInterop.XlValue convertExceptionToXlValue(Exception input)
        {
            // Any exception becomes the same Excel value error, whatever its type or message; the
            // exception object itself is never read.
            return XlInterop.XlValue.NewXlErr(XlInterop.XlError.XlErrorValue);
        }

        //
        // Converters
        //

        // Float
        internal static unsafe float convertDoubleXlOper12ToSingle(XlInterop.XlOper12* input)
        {
            // The double is narrowed with a C# cast: digits beyond float precision are rounded
            // away, and magnitudes beyond float's range, such as 1e40, become infinity.
            return PrimitiveConverters.convertNumericXlOper<float>(
                FSharpFunc<double, float>.FromConverter(x => (float)x), input);
        }

        internal static float convertDoubleXlValueToSingle(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<float>(
                FSharpFunc<double, float>.FromConverter(x => (float)x), input);
        }

        internal static unsafe XlInterop.XlOper12* convertSingleToXlOper12(float input)
        {
            // The float is passed on as it is, so a value like 0.1f keeps its float rounding error
            // once widened to a double.
            return XlInterop.XlOper12.CreateNumeric(input, null);
        }

        internal static XlInterop.XlValue convertSingleToXlValue(float input)
        {
            return XlInterop.XlValue.NewXlNumeric(input);
        }

        // Decimal
        internal static unsafe decimal convertDoubleXlOper12ToDecimal(XlInterop.XlOper12* input)
        {
            // Convert.ToDecimal keeps at most 15 significant digits of the double and throws
            // OverflowException for NaN, infinities or values outside decimal's range.
            return PrimitiveConverters.convertNumericXlOper<decimal>(
                FSharpFunc<double, decimal>.FromConverter(x => Convert.ToDecimal(x)), input);
        }

        internal static decimal convertDoubleXlValueToDecimal(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<decimal>(
                FSharpFunc<double, decimal>.FromConverter(x => Convert.ToDecimal(x)), input);
        }

        internal static unsafe XlInterop.XlOper12* convertDecimalToXlOper12(decimal input)
        {
            // Decimal to double can lose digits: a decimal with more than about 15 significant
            // digits comes back as the nearest double.
            return XlInterop.XlOper12.CreateNumeric(Convert.ToDouble(input), null);
        }

        internal static XlInterop.XlValue convertDecimalToXlValue(decimal input)
        {
            return XlInterop.XlValue.NewXlNumeric(Convert.ToDouble(input));
        }

        // Unsigned byte
        internal static unsafe byte convertDoubleXlOper12ToUInt8(XlInterop.XlOper12* input)
        {
            // The cast truncates toward zero, so 3.9 gives 3; in C#'s default unchecked context a
            // value outside 0 to 255 gives an unspecified result rather than an exception.
            return PrimitiveConverters.convertNumericXlOper<byte>(
                FSharpFunc<double, byte>.FromConverter(x => (byte)x), input);
        }

        internal static byte convertDoubleXlValueToUInt8(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<byte>(
                FSharpFunc<double, byte>.FromConverter(x => (byte)x), input);
        }

        internal static unsafe XlInterop.XlOper12* convertUInt8ToXlOper12(byte input)
        {
            // The byte is widened to uint before it is handed over; the widening never changes its
            // value.
            return XlInterop.XlOper12.CreateNumeric((uint)input, null);
        }

        internal static XlInterop.XlValue convertUInt8ToXlValue(byte input)
        {
            return XlInterop.XlValue.NewXlNumeric((uint)input);
        }

        // Signed byte
        internal static unsafe sbyte convertDoubleXlOper12ToInt8(XlInterop.XlOper12* input)
        {
            // Truncation toward zero also applies to negatives: -2.7 gives -2.
            return PrimitiveConverters.convertNumericXlOper<sbyte>(
                FSharpFunc<double, sbyte>.FromConverter(x => (sbyte)x), input);
        }

        internal static sbyte convertDoubleXlValueToInt8(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<sbyte>(
                FSharpFunc<double, sbyte>.FromConverter(x => (sbyte)x), input);
        }

        internal static unsafe XlInterop.XlOper12* convertInt8ToXlOper12(sbyte input)
        {
            return XlInterop.XlOper12.CreateNumeric(input, null);
        }

        internal static XlInterop.XlValue convertInt8ToXlValue(sbyte input)
        {
            return XlInterop.XlValue.NewXlNumeric(input);
        }

        // Int16
        internal static unsafe short convertDoubleXlOper12ToInt16(XlInterop.XlOper12* input)
        {
            // Same truncating cast as the other integer readers: 1234.99 gives 1234.
            return PrimitiveConverters.convertNumericXlOper<short>(
                FSharpFunc<double, short>.FromConverter(x => (short)x), input);
        }

        internal static short convertDoubleXlValueToInt16(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<short>(
                FSharpFunc<double, short>.FromConverter(x => (short)x), input);
        }

        internal static unsafe XlInterop.XlOper12* convertInt16ToXlOper12(short input)
        {
            return XlInterop.XlOper12.CreateNumeric(input, null);
        }

        internal static XlInterop.XlValue convertInt16ToXlValue(short input)
        {
            return XlInterop.XlValue.NewXlNumeric(input);
        }

        // UInt16
        internal static unsafe ushort convertDoubleXlOper12ToUInt16(XlInterop.XlOper12* input)
        {
            return PrimitiveConverters.convertNumericXlOper<ushort>(
                FSharpFunc<double, ushort>.FromConverter(x => (ushort)x), input);
        }

        internal static ushort convertDoubleXlValueToUInt16(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<ushort>(
                FSharpFunc<double, ushort>.FromConverter(x => (ushort)x), input);
        }

        internal static unsafe XlInterop.XlOper12* convertUInt16ToXlOper12(ushort input)
        {
            // Widened to uint like the byte writer, with the value unchanged.
            return XlInterop.XlOper12.CreateNumeric((uint)input, null);
        }

        internal static XlInterop.XlValue convertUInt16ToXlValue(ushort input)
        {
            return XlInterop.XlValue.NewXlNumeric((uint)input);
        }

        // Int32
        internal static unsafe int convertDoubleXlOper12ToInt32(XlInterop.XlOper12* input)
        {
            // For example, 2.5 read from a cell gives 2, not 3, because the cast truncates instead
            // of rounding.
            return PrimitiveConverters.convertNumericXlOper<int>(
                FSharpFunc<double, int>.FromConverter(x => (int)x), input);
        }

        internal static int convertDoubleXlValueToInt32(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<int>(
                FSharpFunc<double, int>.FromConverter(x => (int)x), input);
        }

        internal static unsafe XlInterop.XlOper12* convertInt32ToXlOper12(int input)
        {
            return XlInterop.XlOper12.CreateNumeric(input, null);
        }

        internal static XlInterop.XlValue convertInt32ToXlValue(int input)
        {
            return XlInterop.XlValue.NewXlNumeric(input);
        }

        // UInt32
        internal static unsafe uint convertDoubleXlOper12ToUInt32(XlInterop.XlOper12* input)
        {
            // A negative fraction such as -0.5 truncates to 0, which is in range; larger negatives
            // fall outside uint and follow the unchecked-cast rule above.
            return PrimitiveConverters.convertNumericXlOper<uint>(
                FSharpFunc<double, uint>.FromConverter(x => (uint)x), input);
        }

        internal static uint convertDoubleXlValueToUInt32(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<uint>(
                FSharpFunc<double, uint>.FromConverter(x => (uint)x), input);
        }

        internal static unsafe XlInterop.XlOper12* convertUInt32ToXlOper12(uint input)
        {
            return XlInterop.XlOper12.CreateNumeric(input, null);
        }

        internal static XlInterop.XlValue convertUInt32ToXlValue(uint input)
        {
            return XlInterop.XlValue.NewXlNumeric(input);
        }

        // Int64
        internal static unsafe long convertDoubleXlOper12ToInt64(XlInterop.XlOper12* input)
        {
            return PrimitiveConverters.convertNumericXlOper<long>(
                FSharpFunc<double, long>.FromConverter(x => (long)x), input);
        }

        internal static long convertDoubleXlValueToInt64(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<long>(
                FSharpFunc<double, long>.FromConverter(x => (long)x), input);
        }

        internal static unsafe XlInterop.XlOper12* convertInt64ToXlOper12(long input)
        {
            return XlInterop.XlOper12.CreateNumeric(input, null);
        }

        internal static XlInterop.XlValue convertInt64ToXlValue(long input)
        {
            return XlInterop.XlValue.NewXlNumeric(input);
        }

        // UInt64
        internal static unsafe ulong convertDoubleXlOper12ToUInt64(XlInterop.XlOper12* input)
        {
            // The same truncation applies to the largest integer type: the fractional part is
            // dropped before any range question arises.
            return PrimitiveConverters.convertNumericXlOper<ulong>(
                FSharpFunc<double, ulong>.FromConverter(x => (ulong)x), input);
        }

        internal static ulong convertDoubleXlValueToUInt64(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<ulong>(
                FSharpFunc<double, ulong>.FromConverter(x => (ulong)x), input);
        }

        internal static unsafe XlInterop.XlOper12* convertUInt64ToXlOper12(ulong input)
        {
            return XlInterop.XlOper12.CreateNumeric(input, null);
        }

        internal static XlInterop.XlValue convertUInt64ToXlValue(ulong input)
        {
            return XlInterop.XlValue.NewXlNumeric(input);
        }

        // DateTime
        internal static unsafe DateTime convertDoubleXlOper12ToDateTime(XlInterop.XlOper12* input)
        {
            // DateTime.FromOADate reads the integer part as days and the fraction as time of day,
            // so 1.5 is day 1 at 12:00; values outside its supported range throw
            // ArgumentException.
            return PrimitiveConverters.convertNumericXlOper<DateTime>(
                FSharpFunc<double, DateTime>.FromConverter(x => DateTime.FromOADate(x)), input);
        }

        internal static DateTime convertDoubleXlValueToDateTime(XlInterop.XlValue input)
        {
            return PrimitiveConverters.convertNumericXlValue<DateTime>(
                FSharpFunc<double, DateTime>.FromConverter(x => DateTime.FromOADate(x)), input);
        }

        internal static unsafe XlInterop.XlOper12* convertDateTimeToXlOper12(DateTime input)
        {
            // ToOADate ignores DateTime.Kind, and FromOADate returns Unspecified kind, so a round
            // trip does not keep Utc or Local.
            return XlInterop.XlOper12.CreateNumeric(input.ToOADate(), null);
        }

        internal static XlInterop.XlValue convertDateTimeToXlValue(DateTime input)
        {
            return XlInterop.XlValue.NewXlNumeric(input.ToOADate());
        }
    }
}
