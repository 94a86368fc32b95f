/*
 * Provides the comparison and hashing bodies for UdfInfo, a helper that builds Excel string opers
 * from a topic list, and a static constructor that binds the native MdCallBack12 export to a
 * managed delegate. Both comparers check the fields in the same order. They differ only in which
 * comparer decides the argument help array. The hash also folds in type and label text. The static
 * constructor stores the delegate in XlFunctions before it raises the init level.
 */
namespace Bootstrap
{
static class UdfSupport
  {
[System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
internal static int InitCount;
/// <summary>
/// Orders by argument text, macro type, category, function help, then argument help list, stopping
/// at the first difference. Type and label text are not compared here: UdfInfo.CompareTo compares
/// them first and calls this only when both are equal.
/// </summary>
internal static int CompareUdfInfo(IxteRia.ManagedXll.UdfInfo @this,IxteRia.ManagedXll.UdfInfo obj,Microsoft.FSharp.Core.Unit unitVar) {
      // Ordinal comparison works on UTF-16 code units and ignores culture. A null string sorts
      // before any non-null one, and two nulls are equal. Each nonzero result is returned at once.
      int res0 = string.CompareOrdinal(@this.ArgumentText,obj.ArgumentText);
      if (res0 < 0) return res0;
      if (res0 > 0) return res0;
      int res1 = string.CompareOrdinal(@this.MacroTypeText,obj.MacroTypeText);
      if (res1 < 0) return res1;
      if (res1 > 0) return res1;
      int res2 = string.CompareOrdinal(@this.CategoryText,obj.CategoryText);
      if (res2 < 0) return res2;
      if (res2 > 0) return res2;
      int res3 = string.CompareOrdinal(@this.FunHelpText,obj.FunHelpText);
      if (res3 < 0) return res3;
      if (res3 > 0) return res3;
      // Reached only when all four strings match. The help arrays are then ordered by F#
      // structural comparison with the default generic comparer.
      return Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<string[]>(Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer,@this.ArgsHelpList,obj.ArgsHelpList);
  }
/// <summary>
/// Uses the same field order as CompareUdfInfo, except that the caller's comparer, not the default
/// one, decides the ArgsHelpList comparison.
/// </summary>
internal static int CompareUdfInfoWithComparer(System.Collections.IComparer comp,IxteRia.ManagedXll.UdfInfo @this,IxteRia.ManagedXll.UdfInfo objTemp,Microsoft.FSharp.Core.Unit unitVar) {
      var res0 = string.CompareOrdinal(@this.ArgumentText,objTemp.ArgumentText);
      if (res0 < 0) return res0;
      if (res0 > 0) return res0;
      var res1 = string.CompareOrdinal(@this.MacroTypeText,objTemp.MacroTypeText);
      if (res1 < 0) return res1;
      if (res1 > 0) return res1;
      var res2 = string.CompareOrdinal(@this.CategoryText,objTemp.CategoryText);
      if (res2 < 0) return res2;
      if (res2 > 0) return res2;
      var res3 = string.CompareOrdinal(@this.FunHelpText,objTemp.FunHelpText);
      if (res3 < 0) return res3;
      if (res3 > 0) return res3;
      return Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<string[]>(comp,@this.ArgsHelpList,objTemp.ArgsHelpList);
  }
/// <summary>
/// Folds seven fields in reverse order, from ArgsHelpList to TypeText. Each step adds a fixed
/// constant, the field hash (0 for a null string) and the previous result shifted left by 6 plus
/// shifted right by 2. Type and label text are included, so records that CompareUdfInfo ranks equal
/// can still hash differently.
/// </summary>
internal static int HashUdfInfo(System.Collections.IEqualityComparer comp,IxteRia.ManagedXll.UdfInfo @this,Microsoft.FSharp.Core.Unit unitVar) {
      var hashResult = 0;
      hashResult = -1640531527 + Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<string[]>(comp,@this.ArgsHelpList) + ((hashResult << 6) + (hashResult >> 2));
      hashResult = -1640531527 + ((@this.FunHelpText != null)? @this.FunHelpText.GetHashCode() : 0) + ((hashResult << 6) + (hashResult >> 2));
      hashResult = -1640531527 + ((@this.CategoryText != null)? @this.CategoryText.GetHashCode() : 0) + ((hashResult << 6) + (hashResult >> 2));
      hashResult = -1640531527 + ((@this.MacroTypeText != null)? @this.MacroTypeText.GetHashCode() : 0) + ((hashResult << 6) + (hashResult >> 2));
      hashResult = -1640531527 + ((@this.ArgumentText != null)? @this.ArgumentText.GetHashCode() : 0) + ((hashResult << 6) + (hashResult >> 2));
      hashResult = -1640531527 + ((@this.LabelText != null)? @this.LabelText.GetHashCode() : 0) + ((hashResult << 6) + (hashResult >> 2));
      hashResult = -1640531527 + ((@this.TypeText != null)? @this.TypeText.GetHashCode() : 0) + ((hashResult << 6) + (hashResult >> 2));
      return hashResult;
  }
/// <summary>
/// Index 0 gives progId, 1 gives an empty string, and any i of 2 or more gives topics[i - 2], so i
/// = 3 yields topics[1]. Valid indexes run from 0 to topics.Length + 1.
/// </summary>
internal static unsafe IxteRia.ManagedXll.XlInterop.XlOper12* CreateTopicOper(string[] topics,string progId,int i) {
      switch (i)
 {
        case 0: return IxteRia.ManagedXll.XlInterop.XlOper12.CreateString(progId,null);
        case 1: return IxteRia.ManagedXll.XlInterop.XlOper12.CreateString("",null);
        default: return IxteRia.ManagedXll.XlInterop.XlOper12.CreateString(topics[i - 2],null);
      }
  }
/// <summary>
/// Looks up the MdCallBack12 export through GetModuleHandle(null) and GetProcAddress, then wraps
/// that pointer as an Xl12Delegate.
/// </summary>
static UdfSupport()
 {
var ptr = IxteRia.ManagedXll.XlFunctions.GetModuleHandle(null);
var address = IxteRia.ManagedXll.XlFunctions.GetProcAddress(ptr,"MdCallBack12");
var typedDelegate = (IxteRia.ManagedXll.Xl12Delegate)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(address,typeof(IxteRia.ManagedXll.Xl12Delegate));
// A Normal GCHandle keeps the delegate object reachable apart from the static field. The handle
// itself is not stored.
System.Runtime.InteropServices.GCHandle.Alloc(typedDelegate,System.Runtime.InteropServices.GCHandleType.Normal);
IxteRia.ManagedXll.XlFunctions.xl12Delegate = typedDelegate;
// InitLevel is set only after xl12Delegate already holds the delegate.
IxteRia.ManagedXll.XlFunctions.InitLevel = 3;
 }
    }
}
