/*
 * Holds the immutable record types behind Excel function registration and the native helpers that
 * call back into Excel. UdfInfo describes one function's registration text, and XlFunctionRegInfo
 * pairs it with a name and a native address. XlDelegateInfo pairs a delegate with its parameter
 * count, and CallInfo keys a call by type name, method name and argument values. All four compare,
 * hash and test equality field by field, in declaration order. XlFunctions sends Rtd and XlFree
 * through the shared static xl12Delegate, which must be set and InitLevel raised to at least 3
 * first. IxteRiaUserSettings stores UDF file and folder sources as semicolon-separated strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using IxteRia.ManagedXll;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;

namespace IxteRia.ManagedXll
{
  /// <summary>
  /// Immutable record of the seven text items used to register one function. It orders by Type,
  /// then Label, then a tie-break in Bootstrap.UdfSupport, and it is equal to another only when all
  /// seven fields match.
  /// </summary>
  [Serializable]
  internal sealed class UdfInfo : IEquatable<UdfInfo>, IStructuralEquatable
    , IComparable<UdfInfo>, IComparable
    , System.Collections.IStructuralComparable {

    /// <summary>
    /// Backing fields are hidden from the debugger; the properties below expose them.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string TypeText;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string LabelText;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string ArgumentText;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string MacroTypeText;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string CategoryText;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string FunHelpText;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string[] ArgsHelpList;

    /// <summary>
    /// Each property is marked as a record field, numbered from 0 in declaration order, so F#
    /// reflection sees the seven fields in this sequence.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Field)]
    internal string Type {
      get { return this.TypeText; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    internal string Label {
      get { return this.LabelText; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    internal string Arguments {
      get { return this.ArgumentText; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 3)]
    internal string MacroType {
      get { return this.MacroTypeText; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 4)]
    internal string Category {
      get { return this.CategoryText; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 5)]
    internal string FunHelp {
      get { return this.FunHelpText; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 6)]
    internal string[] ArgsHelp {
      get { return this.ArgsHelpList; }
    }

    /// <summary>
    /// Stores the references as given, with no null check or copy; ArgsHelpList shares the caller's
    /// array.
    /// </summary>
    internal UdfInfo(string type, string label, string arguments, string macroType, string category, string funHelp, string[] argsHelp) {
      this.TypeText = type;
      this.LabelText = label;
      this.ArgumentText = arguments;
      this.MacroTypeText = macroType;
      this.CategoryText = category;
      this.FunHelpText = funHelp;
      this.ArgsHelpList = argsHelp;
    }

    /// <summary>
    /// Ordering compares TypeText first, then LabelText, both ordinal (char code) comparisons. For
    /// example, "Alpha" sorts before "alpha" because 'A' is 65 and 'a' is 97, so the label is never
    /// reached when the types differ.
    /// </summary>
    public int CompareTo(UdfInfo obj) {
      if (this != null) {
        if (obj != null) {
          int num;
          num = string.CompareOrdinal(this.TypeText, obj.TypeText);
          if (num >= 0) {
            if (num <= 0) {
              int num1 = string.CompareOrdinal(this.LabelText, obj.LabelText);
              if (num1 >= 0) {
                if (num1 <= 0) {
                  // Only when both type and label tie is the result left to
                  // Bootstrap.UdfSupport.CompareUdfInfo.
                  return Bootstrap.UdfSupport.CompareUdfInfo(this, obj, null);
                }
                else {
                  return num1;
                }
              }
              else {
                return num1;
              }
            }
            else {
              return num;
            }
          }
          else {
            return num;
          }
        }
        else {
          // A non-null instance compares as greater than a null argument.
          return 1;
        }
      }
      else {
        if (obj != null) {
          return -1;
        }
        else {
          return 0;
        }
      }
    }

    /// <summary>
    /// Throws InvalidCastException if obj is not a UdfInfo; a null obj passes the cast and compares
    /// as smaller.
    /// </summary>
    public int CompareTo(object obj) {
      return this.CompareTo((UdfInfo)obj);
    }

    /// <summary>
    /// Same ordering as CompareTo(UdfInfo), but the tie-break receives the supplied comparer, so
    /// structural comparison of a containing record stays consistent with its comparer.
    /// </summary>
    public int CompareTo(object obj, IComparer comp) {
      UdfInfo _arg1 = (UdfInfo)obj;

      if (this != null) {
        if (_arg1 != null) {
          int num1 = string.CompareOrdinal(this.TypeText, _arg1.TypeText);
          if (num1 >= 0) {
            if (num1 <= 0) {
              int num2 = string.CompareOrdinal(this.LabelText, _arg1.LabelText);
              if (num2 >= 0) {
                if (num2 <= 0) {
                  return Bootstrap.UdfSupport.CompareUdfInfoWithComparer(comp, this, _arg1, null);
                }
                else {
                  return num2;
                }
              }
              else {
                return num2;
              }
            }
            else {
              return num1;
            }
          }
          else {
            return num1;
          }
        }
        else {
          return 1;
        }
      }
      else {
        if (_arg1 != null) {
          return -1;
        }
        else {
          return 0;
        }
      }
    }

    /// <summary>
    /// The hash comes entirely from Bootstrap.UdfSupport.HashUdfInfo with the supplied comparer.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp) {
      if (this != null) {
        return Bootstrap.UdfSupport.HashUdfInfo(comp, this, null);
      }
      else {
        return 0;
      }
    }

    /// <summary>
    /// Uses the F# generic equality comparer, so hashing matches the structural Equals below.
    /// </summary>
    public sealed override int GetHashCode() {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// A null or non-UdfInfo argument gives false. The six strings must match exactly (ordinal,
    /// case-sensitive), and only then is the ArgsHelp array checked with the supplied comparer.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp) {
      UdfInfo _args = obj as UdfInfo;

      if (this != null) {
        if (_args != null) {
          if (string.Equals(this.TypeText, _args.TypeText)) {
            if (string.Equals(this.LabelText, _args.LabelText)) {
              if (string.Equals(this.ArgumentText, _args.ArgumentText)) {
                if (string.Equals(this.MacroTypeText, _args.MacroTypeText)) {
                  if (string.Equals(this.CategoryText, _args.CategoryText)) {
                    if (string.Equals(this.FunHelpText, _args.FunHelpText)) {
                      // The arrays are compared through F# generic equality, which compares their
                      // elements rather than their references.
                      return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<string[]>(comp, this.ArgsHelpList, _args.ArgsHelpList);
                    }
                    else {
                      return false;
                    }
                  }
                  else {
                    return false;
                  }
                }
                else {
                  return false;
                }
              }
              else {
                return false;
              }
            }
            else {
              return false;
            }
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }

    /// <summary>
    /// Typed equality: the same field-by-field checks, with ArgsHelp compared by F# ER generic
    /// equality instead of a passed comparer.
    /// </summary>
    public bool Equals(UdfInfo obj) {
      if (this != null) {
        if (obj != null) {
          if (string.Equals(this.TypeText, obj.TypeText)) {
            if (string.Equals(this.LabelText, obj.LabelText)) {
              if (string.Equals(this.ArgumentText, obj.ArgumentText)) {
                if (string.Equals(this.MacroTypeText, obj.MacroTypeText)) {
                  if (string.Equals(this.CategoryText, obj.CategoryText)) {
                    if (string.Equals(this.FunHelpText, obj.FunHelpText)) {
                      return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<string[]>(this.ArgsHelpList, obj.ArgsHelpList);
                    }
                    else {
                      return false;
                    }
                  }
                  else {
                    return false;
                  }
                }
                else {
                  return false;
                }
              }
              else {
                return false;
              }
            }
            else {
              return false;
            }
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }

    /// <summary>
    /// Casts with 'as', so null or any other type gives false instead of throwing; matches are
    /// forwarded to Equals(UdfInfo).
    /// </summary>
    public sealed override bool Equals(object obj) {
      UdfInfo _args0 = obj as UdfInfo;

      if (_args0 != null) {
        return this.Equals(_args0);
      }
      else {
        return false;
      }
    }
  }

  /// <summary>
  /// Immutable pair of a delegate and its declared parameter count. Two instances are equal only
  /// when both the delegate and the count match.
  /// </summary>
  [Serializable]
  internal sealed class XlDelegateInfo : IEquatable<XlDelegateInfo>, IStructuralEquatable {

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly Delegate DelegateValue;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly int ParameterCount;

    [CompilationMapping(SourceConstructFlags.Field)]
    internal Delegate Delegate {
      get { return this.DelegateValue; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    internal int ParamCount {
      get { return this.ParameterCount; }
    }

    /// <summary>
    /// Neither argument is checked; the count is stored as given and not checked against the
    /// delegate's signature.
    /// </summary>
    internal XlDelegateInfo(Delegate @delegate, int paramCount) {
      this.DelegateValue = @delegate;
      this.ParameterCount = paramCount;
    }

    /// <summary>
    /// Folds each field into an accumulator as num = K + (value + (num &lt;&lt; 6) + (num &gt;&gt;
    /// 2)), where K is a fixed constant. ParameterCount goes first, then the delegate's hash.
    /// Starting from 0, the first step is simply K + ParameterCount, so swapping the two fields
    /// would change the result.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp) {
      if (this != null) {
        int num = 0;
        num = -1640531527 + ((this.ParameterCount + (num << 6)) + (num >> 2));
        num = -1640531527 + ((LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<Delegate>(comp, this.DelegateValue) + (num << 6)) + (num >> 2));
        return num;
      }
      else {
        return 0;
      }
    }

    public sealed override int GetHashCode() {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// The delegates are compared with the supplied comparer first; ParameterCount is checked only
    /// if they match.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp) {
      XlDelegateInfo _args = obj as XlDelegateInfo;

      if (this != null) {
        if (_args != null) {
          if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<Delegate>(comp, this.DelegateValue, _args.DelegateValue)) {
            return this.ParameterCount == _args.ParameterCount;
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }

    /// <summary>
    /// Typed equality using F# ER generic equality on the delegate, then an integer check on the
    /// count.
    /// </summary>
    public bool Equals(XlDelegateInfo obj) {
      if (this != null) {
        if (obj != null) {
          if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Delegate>(this.DelegateValue, obj.DelegateValue)) {
            return this.ParameterCount == obj.ParameterCount;
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }

    /// <summary>
    /// Null or a different type yields false; otherwise it defers to Equals(XlDelegateInfo).
    /// </summary>
    public sealed override bool Equals(object obj) {
      XlDelegateInfo _args0 = obj as XlDelegateInfo;

      if (_args0 != null) {
        return this.Equals(_args0);
      }
      else {
        return false;
      }
    }
  }

  /// <summary>
  /// Immutable record pairing a UdfInfo with the registered name and the native function pointer.
  /// Its compare, hash and equals all call into UdfDetails, so that field must be non-null for any
  /// of them to succeed.
  /// </summary>
  [Serializable]
  internal sealed class XlFunctionRegInfo : IEquatable<XlFunctionRegInfo>, IStructuralEquatable
    , IComparable<XlFunctionRegInfo>, IComparable
    , System.Collections.IStructuralComparable {

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly UdfInfo UdfDetails;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string NameText;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly IntPtr FunctionAddress;

    [CompilationMapping(SourceConstructFlags.Field)]
    internal UdfInfo UdfInfo {
      get { return this.UdfDetails; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    internal string Name {
      get { return this.NameText; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    internal IntPtr FunctionPtr {
      get { return this.FunctionAddress; }
    }

    /// <summary>
    /// The pointer is stored as given; this record never frees or checks it.
    /// </summary>
    internal XlFunctionRegInfo(UdfInfo udfInfo, string name, IntPtr functionPtr) {
      this.UdfDetails = udfInfo;
      this.NameText = name;
      this.FunctionAddress = functionPtr;
    }

    /// <summary>
    /// Orders by UdfInfo (through its structural CompareTo with the F# generic comparer), then by
    /// name using ordinal comparison, then by address. For example, two records with equal UdfInfo
    /// and name but addresses 0x1000 and 0x2000 compare as -1.
    /// </summary>
    public int CompareTo(XlFunctionRegInfo obj) {
      if (this != null) {
        if (obj != null) {
          int num;
          IComparer gcomparer = LanguagePrimitives.GenericComparer;
          UdfInfo udfInfo = this.UdfDetails;
          UdfInfo udfInfo1 = obj.UdfDetails;
          num = udfInfo.CompareTo(udfInfo1, gcomparer)
            ;
          if (num >= 0) {
            if (num <= 0) {
              int num1 = string.CompareOrdinal(this.NameText, obj.NameText);
              if (num1 >= 0) {
                if (num1 <= 0) {
                  // Addresses are widened to Int64 before comparing, so the result is the same in
                  // 32-bit and 64-bit processes.
                  IntPtr intPtr = this.FunctionAddress;
                  IntPtr nativeInt = obj.FunctionAddress;
                  if (intPtr.ToInt64() < nativeInt.ToInt64()) {
                    return -1;
                  }
                  else {
                    return (intPtr.ToInt64() > nativeInt.ToInt64() ? 1 : 0);
                  }
                }
                else {
                  return num1;
                }
              }
              else {
                return num1;
              }
            }
            else {
              return num;
            }
          }
          else {
            return num;
          }
        }
        else {
          return 1;
        }
      }
      else {
        if (obj != null) {
          return -1;
        }
        else {
          return 0;
        }
      }
    }

    public int CompareTo(object obj) {
      return this.CompareTo((XlFunctionRegInfo)obj);
    }

    /// <summary>
    /// Same ordering as CompareTo(XlFunctionRegInfo), except that the supplied comparer is passed
    /// down to UdfInfo. A non-XlFunctionRegInfo argument throws on the cast.
    /// </summary>
    public int CompareTo(object obj, IComparer comp) {
      XlFunctionRegInfo _arg1 = (XlFunctionRegInfo)obj;

      if (this != null) {
        if (_arg1 != null) {
          int num;
          UdfInfo udfInfo = this.UdfDetails;
          UdfInfo udfInfo1 = _arg1.UdfDetails;
          num = udfInfo.CompareTo(udfInfo1, comp)
            ;
          if (num >= 0) {
            if (num <= 0) {
              int num1 = string.CompareOrdinal(this.NameText, _arg1.NameText);
              if (num1 >= 0) {
                if (num1 <= 0) {
                  IntPtr intPtr = this.FunctionAddress;
                  IntPtr nativeInt = _arg1.FunctionAddress;
                  if (intPtr.ToInt64() < nativeInt.ToInt64()) {
                    return -1;
                  }
                  else {
                    return (intPtr.ToInt64() > nativeInt.ToInt64() ? 1 : 0);
                  }
                }
                else {
                  return num1;
                }
              }
              else {
                return num1;
              }
            }
            else {
              return num;
            }
          }
          else {
            return num;
          }
        }
        else {
          return 1;
        }
      }
      else {
        if (_arg1 != null) {
          return -1;
        }
        else {
          return 0;
        }
      }
    }

    /// <summary>
    /// Hashes in the reverse of field order: first the address, then the name (0 when null), then
    /// UdfInfo with the same comparer. Each step uses the fold num = K + (value + (num &lt;&lt; 6)
    /// + (num &gt;&gt; 2)).
    /// </summary>
    public int GetHashCode(IEqualityComparer comp) {
      if (this != null) {
        int num = 0;
        num = -1640531527 + ((LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<IntPtr>(comp, this.FunctionAddress) +
          (num << 6)) + (num >> 2));
        num = -1640531527 + (((this.NameText != null ? this.NameText.GetHashCode() : 0) +
          (num << 6)) + (num >> 2));
        num = -1640531527 + ((this.UdfDetails.GetHashCode(comp) +
          (num << 6)) + (num >> 2));
        return num;
      }
      else {
        return 0;
      }
    }

    public sealed override int GetHashCode() {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Requires equal UdfInfo under the supplied comparer, an exactly equal name, and an identical
    /// address.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp) {
      XlFunctionRegInfo _args = obj as XlFunctionRegInfo;

      if (this != null) {
        if (_args != null) {
          UdfInfo udfInfo = this.UdfDetails;
          UdfInfo udfInfo1 = _args.UdfDetails;
          if (udfInfo.Equals(udfInfo1, comp)) {
            if (string.Equals(this.NameText, _args.NameText)) {
              return this.FunctionAddress == _args.FunctionAddress;
            }
            else {
              return false;
            }
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }

    /// <summary>
    /// Typed equality: uses UdfInfo.Equals(UdfInfo), so the ArgsHelp arrays are compared with ER
    /// generic equality rather than a passed comparer.
    /// </summary>
    public bool Equals(XlFunctionRegInfo obj) {
      if (this != null) {
        if (obj != null) {
          if (this.UdfDetails.Equals(obj.UdfDetails)) {
            if (string.Equals(this.NameText, obj.NameText)) {
              return this.FunctionAddress == obj.FunctionAddress;
            }
            else {
              return false;
            }
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }

    /// <summary>
    /// Null or a different type gives false; otherwise it forwards to the typed overload.
    /// </summary>
    public sealed override bool Equals(object obj) {
      XlFunctionRegInfo _args0 = obj as XlFunctionRegInfo;

      if (_args0 != null) {
        return this.Equals(_args0);
      }
      else {
        return false;
      }
    }
  }

  [Serializable]
  internal partial class XlFunctions {

    /// <summary>
    /// Function number passed to xl12Delegate when Rtd asks Excel to evaluate an RTD call.
    /// </summary>
    private const int xlfRtd = 379;

    private const int xlFree = 16384;

    /// <summary>
    /// Shared entry point into Excel used by every call here, taking a function number, an argument
    /// count, an argument-pointer array and a result pointer, and returning an error code. It is
    /// not checked for null.
    /// </summary>
    internal static Xl12Delegate xl12Delegate;

    /// <summary>
    /// Initialization stage counter, read with a volatile read. Rtd and XlFree require it to be at
    /// least 3 and otherwise call FailStaticInit.
    /// </summary>
    internal static int InitLevel;

    [DllImport("kernel32.dll")]
    internal static extern IntPtr GetModuleHandle(string moduleName);

    [DllImport("kernel32.dll")]
    internal static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

    /// <summary>
    /// Builds one operand per RTD argument, calls Excel through xl12Delegate, frees the argument
    /// operands, and returns the result operand, which the caller then owns. On a nonzero Excel
    /// return code, it frees every operand it allocated and throws ArgumentException naming the
    /// error.
    /// </summary>
    internal unsafe static XlInterop.XlOper12* Rtd(string progId, string[] topics) {
      // The result operand is allocated first, and the argument operands are freed before it on
      // both the success and the failure path.
      IntPtr pDLLFree = (IntPtr)XlInterop.XlOper12.CreateNil(FSharpOption<bool>.Some(false));
      XlInterop.XlOper12* pXlOper = (XlInterop.XlOper12*)pDLLFree;

      // The argument count is the topic count plus two. With topics {"A","B"}, count is 4 and the
      // indexes built below are 0, 1, 2 and 3.
      int count = topics.Length + 2;

      int length;
      // Bootstrap.UdfSupport.CreateTopicOper builds the operand for each index from progId and
      // topics, one pointer per slot, in index order.
      int[] indexes = Microsoft.FSharp.Collections.SeqModule.ToArray<int>(Microsoft.FSharp.Core.Operators.CreateSequence<int>(Microsoft.FSharp.Core.Operators.OperatorIntrinsics.RangeInt32(0, 1, count - 1)));
      length = indexes.Length;
      IntPtr[] topicOpers = new IntPtr[length];
      for (int h = 0, hMax = length - 1; h <= hMax; ++h) {
        topicOpers[h] = (IntPtr)Bootstrap.UdfSupport.CreateTopicOper(topics, progId, indexes[h]);
      }
      // Pinning the pointer array keeps it from moving while Excel reads it through ptr during the
      // call.
      fixed (IntPtr* ptr = topicOpers) {

        // Stops with an initialization failure if InitLevel has not reached 3.
        if (Thread.VolatileRead(ref InitLevel) < 3) LanguagePrimitives.IntrinsicFunctions.FailStaticInit();

        int errCode = xl12Delegate(xlfRtd, count, ptr, pXlOper);
        // On error, each argument operand and the result buffer are freed before throwing, so
        // nothing leaks.
        if (errCode != 0) {
          int num = topicOpers.Length;
          for (int h = 0, hMax = num - 1; h <= hMax; ++h) {
            XlInterop.freeXlOper((XlInterop.XlOper12*)topicOpers[h]);
          }
          XlInterop.XlOper12.Free<XlInterop.XlOper12>(pDLLFree);
          throw new System.ArgumentException(string.Concat("Rtd: ", XlFunctions.errMessage(errCode)));
        }
      }
      // On success, the argument operands are no longer needed once Excel has filled the result,
      // so they are freed here.
      int num1 = topicOpers.Length;
      for (int i = 0, iMax = num1 - 1; i <= iMax; ++i) {
        XlInterop.freeXlOper((XlInterop.XlOper12*)topicOpers[i]);
      }
      // Marks the result with SetDLLFree before it is handed to the caller.
      XlInterop.XlOper12.SetDLLFree(pXlOper);
      return pXlOper;
    }

    /// <summary>
    /// Passes n operand pointers to Excel's xlFree call with a null result pointer. Any nonzero
    /// return code is turned into an ArgumentException with a prefix naming this method.
    /// </summary>
    internal unsafe static void XlFree(int n, IntPtr* xlOperPtrs) {
      if (Thread.VolatileRead(ref InitLevel) < 3) LanguagePrimitives.IntrinsicFunctions.FailStaticInit();
      int errCode = xl12Delegate(xlFree, n, xlOperPtrs, null);
      if (errCode != 0) {
        throw new System.ArgumentException(string.Concat("XlFree: ", XlFunctions.errMessage(errCode)));
      }
    }

    /// <summary>
    /// Maps one Excel return code to its name. Each nested switch subtracts a power of two and
    /// matches only the value 0, so only the exact codes 1, 2, 4, 8, 16, 32, 64, 128, 256 and 512
    /// are named. For example, 8 gives "xlretInvXloper", while 0, 3 or any combined value falls
    /// through to "xlUnknownError".
    /// </summary>
    internal static string errMessage(int errCode) {
      switch (errCode - 1) {
        case 0: return "xlretAbort";
        case 1: return "xlretInvXlfn";
        default:
          switch (errCode - 4) {
            case 0: return "xlretInvCount";
            default:
              switch (errCode - 8) {
                case 0: return "xlretInvXloper";
                default:
                  switch (errCode - 16) {
                    case 0: return "xlretStackOvfl";
                    default:
                      switch (errCode - 32) {
                        case 0: return "xlretFailed";
                        default:
                          switch (errCode - 64) {
                            case 0: return "xlretUncalced";
                            default:
                              switch (errCode - 128) {
                                case 0: return "xlretNotThreadSafe";
                                default:
                                  switch (errCode - 256) {
                                    case 0: return "xlRetInvAsynchronousContext";
                                    default:
                                      switch (errCode - 512) {
                                        case 0: return "xlRetNotClusterSafe";
                                        default: return "xlUnknownError";
                                      }
                                  }
                              }
                          }
                      }
                  }
              }
          }
      }
    }

    /// <summary>
    /// Resets the Bootstrap.UdfSupport init counter when the type is first touched.
    /// </summary>
    static XlFunctions() {
      Bootstrap.UdfSupport.InitCount = 0;
    }
  }

  [Serializable]
  public partial class IxteRiaUserSettings : ApplicationSettingsBase {

    /// <summary>
    /// Initialization stage for this settings class; Instance requires at least 1.
    /// </summary>
    internal static int InitState;

    /// <summary>
    /// Returns the shared settings object, or calls FailStaticInit if InitState is still below 1.
    /// </summary>
    public static IxteRiaUserSettings Instance {
      get {
        if (Thread.VolatileRead(ref InitState) < 1) LanguagePrimitives.IntrinsicFunctions.FailStaticInit();
        return _instance;
      }
    }

    [UserScopedSetting]
    public string UdfFileSources {
      // Reads the value stored under the setting key. IFormattable values are formatted with the
      // invariant culture so the text does not depend on the current locale, and a missing (null)
      // value reads as an empty string.
      get {
        object value = this["UdfFileSources"];
        if (value != null) {
          IFormattable formattable = value as IFormattable;
          if (formattable != null) {
            return formattable.ToString(null, CultureInfo.InvariantCulture);
          }
          return value.ToString();
        }
        return "";
      }
      set {
        this["UdfFileSources"] = value;
      }
    }

    [UserScopedSetting]
    public string UdfFolderSources {
      get {
        object value = this["UdfFolderSources"];
        if (value != null) {
          IFormattable formattable = value as IFormattable;
          if (formattable != null) {
            return formattable.ToString(null, CultureInfo.InvariantCulture);
          }
          return value.ToString();
        }
        return "";
      }
      set {
        this["UdfFolderSources"] = value;
      }
    }

    /// <summary>
    /// Splits UdfFileSources on ';' and drops empty entries, so "a;;b;" gives ["a","b"]. An empty
    /// or null setting gives an empty array.
    /// </summary>
    public string[] UdfFileSourceArray {
      get {
        string sources = this.UdfFileSources;
        if (string.IsNullOrEmpty(sources)) {
          return new string[0];
        }
        return sources.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      }
      set {
        // Joins the array with ';'. Empty elements produce separators that the getter later drops,
        // and a null array makes string.Join throw ArgumentNullException.
        this.UdfFileSources = string.Join(";", value);
      }
    }

    /// <summary>
    /// Same split and join rules as UdfFileSourceArray, applied to UdfFolderSources.
    /// </summary>
    public string[] UdfFolderSourceArray {
      get {
        string sources = this.UdfFolderSources;
        if (string.IsNullOrEmpty(sources)) {
          return new string[0];
        }
        return sources.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      }
      set {
        this.UdfFolderSources = string.Join(";", value);
      }
    }

    /// <summary>
    /// Resets the Bootstrap.UserSettingsInit counter when the type is first touched.
    /// </summary>
    static IxteRiaUserSettings() {
      Bootstrap.UserSettingsInit.InitCount = 0;
    }
  }

  /// <summary>
  /// Immutable key for one call: a type name, a method name and the argument values. It orders and
  /// compares equal on those fields, in that order.
  /// </summary>
  [Serializable]
  internal sealed class CallInfo : IEquatable<CallInfo>, IStructuralEquatable
    , IComparable<CallInfo>, IComparable
    , System.Collections.IStructuralComparable {

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string ClassName;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string MethodText;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly XlInterop.XlData[] ArgValues;

    [CompilationMapping(SourceConstructFlags.Field)]
    internal string TypeName {
      get { return this.ClassName; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    internal string MethodName {
      get { return this.MethodText; }
    }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    internal XlInterop.XlData[] Args {
      get { return this.ArgValues; }
    }

    /// <summary>
    /// The args array is stored by reference, so changing it later changes this key's hash and
    /// equality.
    /// </summary>
    internal CallInfo(string typeName, string methodName, XlInterop.XlData[] args) {
      this.ClassName = typeName;
      this.MethodText = methodName;
      this.ArgValues = args;
    }

    /// <summary>
    /// Orders by ClassName, then MethodText (both ordinal), returning at the first nonzero result.
    /// Only when both match are the argument arrays compared with F# generic comparison.
    /// </summary>
    public int CompareTo(CallInfo obj) {
      if (this != null) {
        if (obj != null) {
          int num = string.CompareOrdinal(this.ClassName, obj.ClassName);
          if (num != 0) {
            return num;
          }
          int num1 = string.CompareOrdinal(this.MethodText, obj.MethodText);
          if (num1 != 0) {
            return num1;
          }
          // For example, ("T","M",[1]) sorts before ("T","M",[2]) because only the argument arrays
          // differ.
          return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<XlInterop.XlData[]>(LanguagePrimitives.GenericComparer, this.ArgValues, obj.ArgValues);
        }
        else {
          return 1;
        }
      }
      else {
        if (obj != null) {
          return -1;
        }
        else {
          return 0;
        }
      }
    }

    public int CompareTo(object obj) {
      return this.CompareTo((CallInfo)obj);
    }

    /// <summary>
    /// Same ordering, but the argument arrays are compared with the supplied comparer; a
    /// non-CallInfo argument throws on the cast.
    /// </summary>
    public int CompareTo(object obj, IComparer comp) {
      CallInfo _arg1 = (CallInfo)obj;

      if (this != null) {
        if (_arg1 != null) {
          int num = string.CompareOrdinal(this.ClassName, _arg1.ClassName);
          if (num != 0) {
            return num;
          }
          int num1 = string.CompareOrdinal(this.MethodText, _arg1.MethodText);
          if (num1 != 0) {
            return num1;
          }
          return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<XlInterop.XlData[]>(comp, this.ArgValues, _arg1.ArgValues);
        }
        else {
          return 1;
        }
      }
      else {
        if (_arg1 != null) {
          return -1;
        }
        else {
          return 0;
        }
      }
    }

    /// <summary>
    /// Folds the args hash first, then the method name, then the class name, with a null name
    /// adding 0. Each step uses num = K + (value + (num &lt;&lt; 6) + (num &gt;&gt; 2)).
    /// </summary>
    public int GetHashCode(IEqualityComparer comp) {
      if (this != null) {
        int num = 0;
        num = -1640531527 + ((LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<XlInterop.XlData[]>(comp, this.ArgValues) +
          (num << 6)) + (num >> 2));
        num = -1640531527 + (((this.MethodText != null ? this.MethodText.GetHashCode() : 0) +
          (num << 6)) + (num >> 2));
        num = -1640531527 + (((this.ClassName != null ? this.ClassName.GetHashCode() : 0) +
          (num << 6)) + (num >> 2));
        return num;
      }
      else {
        return 0;
      }
    }

    public sealed override int GetHashCode() {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Equal only when both names match exactly and the argument arrays are equal under the
    /// supplied comparer.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp) {
      CallInfo _args = obj as CallInfo;

      if (this != null) {
        if (_args != null) {
          if (string.Equals(this.ClassName, _args.ClassName)) {
            if (string.Equals(this.MethodText, _args.MethodText)) {
              return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<XlInterop.XlData[]>(comp, this.ArgValues, _args.ArgValues);
            }
            else {
              return false;
            }
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }

    /// <summary>
    /// Typed equality: names compared with string.Equals, then the arrays element by element
    /// through F# ER generic equality.
    /// </summary>
    public bool Equals(CallInfo obj) {
      if (this != null) {
        if (obj != null) {
          if (string.Equals(this.ClassName, obj.ClassName)) {
            if (string.Equals(this.MethodText, obj.MethodText)) {
              return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<XlInterop.XlData[]>(this.ArgValues, obj.ArgValues);
            }
            else {
              return false;
            }
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }

    /// <summary>
    /// Null or a different type gives false; otherwise it forwards to Equals(CallInfo).
    /// </summary>
    public sealed override bool Equals(object obj) {
      CallInfo _args0 = obj as CallInfo;

      if (_args0 != null) {
        return this.Equals(_args0);
      }
      else {
        return false;
      }
    }
  }
}
