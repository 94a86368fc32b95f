/*
 * Converts Excel values into .NET values, both from raw XlOper12 pointers and from the tagged
 * XlValue and XlData unions. The numeric, boolean and string converters each read one scalar and
 * accept only the types they support, throwing ArgumentException otherwise. The numeric ones hand
 * the double to a function the caller supplies. convertXlDataToObject walks vectors and 2D arrays
 * and sends each element through convertXlValueToObject, which turns errors into text codes.
 */
namespace IxteRia.ManagedXll
{
[Microsoft.FSharp.Core.CompilationMappingAttribute(Microsoft.FSharp.Core.SourceConstructFlags.Module)]
internal static class PrimitiveConverters
  {
[Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] { 1, 1 })]
internal static unsafe T convertNumericXlOper<T>(Microsoft.FSharp.Core.FSharpFunc<double, T> f,IxteRia.ManagedXll.XlInterop.XlOper12* xlOper12Ptr) {
      IxteRia.ManagedXll.XlInterop.XlOper12 matchValue = *xlOper12Ptr;
      switch (matchValue.XType)
 {
        case IxteRia.ManagedXll.XlInterop.XlType12.XlTypeNum: return f.Invoke(matchValue.XVal.XNum);
        default: throw new System.ArgumentException("Excel data not numeric");
      }
  }
[Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] { 1, 1 })]
internal static T convertNumericXlValue<T>(Microsoft.FSharp.Core.FSharpFunc<double, T> f,IxteRia.ManagedXll.XlInterop.XlValue xlVal) {
      // Tag 0 is the XlNumeric case, the same case that convertXlValueToObject uses as its
      // default.
      if (0 == xlVal.Tag) {
        return f.Invoke(((IxteRia.ManagedXll.XlInterop.XlValue.XlNumeric)xlVal).item);
      }
      else {
        throw new System.ArgumentException("Excel data not numeric");
      }
  }
internal static unsafe bool convertBoolXlOper(IxteRia.ManagedXll.XlInterop.XlOper12* xlOper12Ptr) {
      IxteRia.ManagedXll.XlInterop.XlOper12 matchValue = *xlOper12Ptr;
      switch (matchValue.XType)
 {
        // Any nonzero XBool counts as true.
        case IxteRia.ManagedXll.XlInterop.XlType12.XlTypeBool: return matchValue.XVal.XBool != 0;
        default: throw new System.ArgumentException("Excel data not boolean");
      }
  }
internal static bool convertBoolXlValue(IxteRia.ManagedXll.XlInterop.XlValue xlVal) {
      // Tag 2 is the XlBool case. Every other tag throws.
      if (2 == xlVal.Tag) return ((IxteRia.ManagedXll.XlInterop.XlValue.XlBool)xlVal).item;
      else throw new System.ArgumentException("Excel data not boolean");
  }
internal static unsafe string convertStringXlOper(IxteRia.ManagedXll.XlInterop.XlOper12* xlOper12Ptr) {
      IxteRia.ManagedXll.XlInterop.XlOper12 matchValue = *xlOper12Ptr;
      switch (matchValue.XType)
 {
        // Numbers are formatted with double.ToString, so the text follows the current culture.
        case IxteRia.ManagedXll.XlInterop.XlType12.XlTypeNum: return matchValue.XVal.XNum.ToString();
        case IxteRia.ManagedXll.XlInterop.XlType12.XlTypeStr:
          // The string is length-prefixed: the first char-sized slot holds the count and the
          // characters follow. A buffer of 3,'a','b','c' gives "abc".
          nint xStr = matchValue.XVal.XString;
          int len = *(ushort*)xStr;
          // The array is prefilled with spaces and then overwritten. Slot i + 1 of the buffer goes
          // to str[i], which skips the length slot.
          char[] str = Microsoft.FSharp.Collections.ArrayModule.Create<char>(len,' ');
          var forLoopEnd = len - 1;
          for (int i = 0; i <= forLoopEnd; i++) {
            var i_ = i + 1;
            str[i] = *(char*)(xStr + (nint)i_ * sizeof(char));
          };
          return new string(str);
        case IxteRia.ManagedXll.XlInterop.XlType12.XlTypeMissing:
        // Missing and nil both map to null rather than throwing.
        case IxteRia.ManagedXll.XlInterop.XlType12.XlTypeNil:
          return null;
        default: throw new System.ArgumentException("Excel data could not be converted to string");
      }
  }
internal static string convertStringXlValue(IxteRia.ManagedXll.XlInterop.XlValue xlVal) {
      switch (xlVal.Tag)
 {
        // Tags 4 and 5 give null here, whereas convertXlValueToObject gives an empty string for
        // them.
        case 0:
          return ((IxteRia.ManagedXll.XlInterop.XlValue.XlNumeric)xlVal).item.ToString();
        case 1:
          return ((IxteRia.ManagedXll.XlInterop.XlValue.XlString)xlVal).item;
        case 4:
        case 5:
          return null;
        default: throw new System.ArgumentException("Excel data could not be converted to string");
      }
  }
internal static object convertXlValueToObject(IxteRia.ManagedXll.XlInterop.XlValue xlValue) {
      switch (xlValue.Tag)
 {
        case 1: return ((IxteRia.ManagedXll.XlInterop.XlValue.XlString)xlValue).item;
        case 2: return ((IxteRia.ManagedXll.XlInterop.XlValue.XlBool)xlValue).item;
        case 3:
          // Error tags 1 to 6 map to fixed codes. Tag 0 and any other tag fall through to "#NULL".
          switch (((IxteRia.ManagedXll.XlInterop.XlValue.XlErr)xlValue).item.Tag)
 {
            case 1: return "#DIV0";
            case 2: return "#VALUE";
            case 3: return "#REF";
            case 4: return "#NAME";
            case 5: return "#NUM";
            case 6: return "#NA";
            default: return "#NULL";
          }
        case 4: return "";
        case 5: return "";
        // Tag 0 and any tag not listed are cast to XlNumeric, and the double is boxed.
        default: return ((IxteRia.ManagedXll.XlInterop.XlValue.XlNumeric)xlValue).item;
      }
  }
internal static object convertXlDataToObject(IxteRia.ManagedXll.XlInterop.XlData xlData) {
      // A vector becomes an object[] of the same length, with each element converted separately. A
      // null vector throws ArgumentNullException naming "array".
      if (xlData is IxteRia.ManagedXll.XlInterop.XlData.XlVector) {
        var vec = ((IxteRia.ManagedXll.XlInterop.XlData.XlVector)xlData).item;
        if (null == vec) {
          throw new System.ArgumentNullException("array");
        }
        var len = vec.Length;
        var convertedVec = new object[len];
        var forLoopEnd = len - 1;
        for (int i = 0; i <= forLoopEnd; i++) {
          convertedVec[i] = convertXlValueToObject(vec[i]);
        };
        return convertedVec;
      }
      else if (xlData is IxteRia.ManagedXll.XlInterop.XlData.XlArray2D) {
        var array2D = ((IxteRia.ManagedXll.XlInterop.XlData.XlArray2D)xlData).item;
        // Array2D map keeps the 2D shape and converts each cell through ValueToObjectConverter.
        return Microsoft.FSharp.Collections.Array2DModule.Map<IxteRia.ManagedXll.XlInterop.XlValue,object>(new ValueToObjectConverter(),array2D);
      }
      else {
        // Anything that is neither a vector nor a 2D array is cast to XlScalar, and its single
        // value is converted.
        return convertXlValueToObject(((IxteRia.ManagedXll.XlInterop.XlData.XlScalar)xlData).item);
      }
  }
/// <summary>
/// Wraps convertXlValueToObject as an FSharpFunc so that it can be passed to Array2DModule.Map.
/// </summary>
[System.Serializable]
internal class ValueToObjectConverter: Microsoft.FSharp.Core.FSharpFunc<IxteRia.ManagedXll.XlInterop.XlValue,object> {
internal ValueToObjectConverter() {
  }
public override object Invoke(IxteRia.ManagedXll.XlInterop.XlValue xlValue) {
      return convertXlValueToObject(xlValue);
  }
}
  }
}
