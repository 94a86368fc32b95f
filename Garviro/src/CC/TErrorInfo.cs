/*
 * Defines two immutable record types: one describes a single diagnostic with its file, message,
 * severity, subcategory and start and end positions, and the other groups a parse result, a
 * type-check result, a source string array and a timestamp. Each instance is filled once by its
 * constructor and exposed through read-only properties, so equality and hashing depend only on the
 * constructor arguments. TErrorInfo also defines an ordering over all eight of its fields, which
 * makes it usable in sorted collections, and adds one-based start positions for display.
 * TTypeCheckResults supports equality and hashing only, and hands each field to FSharp.Core's
 * generic equality and hash helpers.
 */
using System;
using Microsoft.FSharp.Core;
using Garviro;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using UntypedParseInfo = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpParseFileResults;
using TypeCheckResults = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpCheckFileResults;

namespace Garviro.CC {
/// <summary>
/// The CompilationMapping index on each property fixes the field order from 0 to 7, which is
/// alphabetical by name. CompareTo and Equals test fields in this same order, and GetHashCode walks
/// it in reverse.
/// </summary>
[Serializable]
[CompilationMapping(SourceConstructFlags.RecordType)]
public sealed class TErrorInfo :
  IEquatable<TErrorInfo>, System.Collections.IStructuralEquatable, IComparable<TErrorInfo>, IComparable, System.Collections.IStructuralComparable {
  /// <summary>
  /// All fields are readonly and set only in the constructor, so an instance's hash, equality and
  /// sort position never change after construction. This is what keeps an instance valid as a
  /// dictionary key or a sorted-set entry.
  /// </summary>
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly int _endColumn;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly int _endLine;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly string _fileName;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly string _message;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly TSeverity _severity;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly int _startColumn;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly int _startLine;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly string _subcategory;

  [CompilationMapping(SourceConstructFlags.Field, 0)]
  public int endColumn {
    get { return this._endColumn; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 1)]
  public int endLine {
    get { return this._endLine; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 2)]
  public string fileName {
    get { return this._fileName; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 3)]
  public string message {
    get { return this._message; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 4)]
  public TSeverity severity {
    get { return this._severity; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 5)]
  public int startColumn {
    get { return this._startColumn; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 6)]
  public int startLine {
    get { return this._startLine; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 7)]
  public string subcategory {
    get { return this._subcategory; }
  }
  /// <summary>
  /// No argument is checked: null strings and negative or reversed positions are stored as given.
  /// The comparison and equality methods below treat null strings as ordinary values rather than
  /// failing on them.
  /// </summary>
  public TErrorInfo(int endColumn, int endLine, string fileName, string message, TSeverity severity, int startColumn, int startLine, string subcategory) {
    this._endColumn = endColumn;
    this._endLine = endLine;
    this._fileName = fileName;
    this._message = message;
    this._severity = severity;
    this._startColumn = startColumn;
    this._startLine = startLine;
    this._subcategory = subcategory;
  }
  public int CompareTo(TErrorInfo obj) {
    if (this == null) {
      return obj == null ? 0 : -1;
    }
    else {
      if (obj == null) {
        return 1;
      }
      else {
        int res;
        int endColumn = this.endColumn;
        int otherEndColumn = obj.endColumn;
        res = (endColumn < otherEndColumn) ? -1 : ((endColumn > otherEndColumn) ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        int endLine = this.endLine;
        int otherEndLine = obj.endLine;
        res = (endLine < otherEndLine) ? -1 : ((endLine > otherEndLine) ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        // CompareOrdinal compares UTF-16 code units without culture rules. It puts a null string
        // before any non-null string and treats two nulls as equal.
        res = String.CompareOrdinal(this.fileName, obj.fileName);
        if (res < 0) return res;
        if (res > 0) return res;
        res = String.CompareOrdinal(this.message, obj.message);
        if (res < 0) return res;
        if (res > 0) return res;
        TSeverity severity = this.severity;
        TSeverity otherSeverity = obj.severity;
        res = severity < otherSeverity ? -1 : (severity > otherSeverity ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        int startColumn = this.startColumn;
        int otherStartColumn = obj.startColumn;
        res = (startColumn < otherStartColumn) ? -1 : ((startColumn > otherStartColumn) ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        int startLine = this.startLine;
        int otherStartLine = obj.startLine;
        res = (startLine < otherStartLine) ? -1 : ((startLine > otherStartLine) ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        // Subcategory is the last tiebreaker, so a result of 0 means all eight fields match.
        // Because strings are compared ordinally here and in Equals, CompareTo returns 0 exactly
        // when Equals returns true.
        return String.CompareOrdinal(this.subcategory, obj.subcategory);
      }
    }
  }
  /// <summary>
  /// A null argument casts to null and returns 1 through the null branch. An argument of any other
  /// type makes the cast throw InvalidCastException instead of returning a result.
  /// </summary>
  public int CompareTo(object obj) {
    return this.CompareTo((TErrorInfo)obj);
  }
  /// <summary>
  /// Gives the same ordering as CompareTo(TErrorInfo), with the same cast behaviour, for callers
  /// that go through IStructuralComparable.
  /// </summary>
  public int CompareTo(object obj, System.Collections.IComparer comp) {
    TErrorInfo tmp = (TErrorInfo)obj;
    if (this == null) {
      return tmp == null ? 0 : -1;
    }
    else {
      if (tmp == null) {
        return 1;
      }
      else {
        int res;
        int endColumn = this.endColumn;
        int otherEndColumn = tmp.endColumn;
        res = (endColumn < otherEndColumn) ? -1 : ((endColumn > otherEndColumn) ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        int endLine = this.endLine;
        int otherEndLine = tmp.endLine;
        res = (endLine < otherEndLine) ? -1 : ((endLine > otherEndLine) ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        res = String.CompareOrdinal(this.fileName, tmp.fileName);
        if (res < 0) return res;
        if (res > 0) return res;
        res = String.CompareOrdinal(this.message, tmp.message);
        if (res < 0) return res;
        if (res > 0) return res;
        TSeverity severity = this.severity;
        TSeverity otherSeverity = tmp.severity;
        res = severity < otherSeverity ? -1 : (severity > otherSeverity ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        int startColumn = this.startColumn;
        int otherStartColumn = tmp.startColumn;
        res = (startColumn < otherStartColumn) ? -1 : ((startColumn > otherStartColumn) ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        int startLine = this.startLine;
        int otherStartLine = tmp.startLine;
        res = (startLine < otherStartLine) ? -1 : ((startLine > otherStartLine) ? 1 : 0);
        if (res < 0) return res;
        if (res > 0) return res;
        return String.CompareOrdinal(this.subcategory, tmp.subcategory);
      }
    }
  }
  /// <summary>
  /// Folds the eight field hashes in reverse mapping order, starting with subcategory and ending
  /// with endColumn. At each step the running value, shifted left by 6 and right by 2, is added to
  /// a constant and to the next field's hash. Starting from 0, the first step leaves just the
  /// constant plus the subcategory hash, and each later field is mixed with the shifted earlier
  /// ones. As a result, the same numbers placed in different fields usually hash differently.
  /// </summary>
  public int GetHashCode(System.Collections.IEqualityComparer comp) {
    if (this == null) {
      return 0;
    }
    else {
      int combinedHash = 0;
      // Overflow wraps in C#'s default unchecked context. EqualityComparer<string>.Default hashes
      // a null string to 0, so a null subcategory does not throw.
      combinedHash = ((-1640531527 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.subcategory)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.startLine)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.startColumn)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + System.Collections.Generic.EqualityComparer<TSeverity>.Default.GetHashCode(this.severity)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.message)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.fileName)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.endLine)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.endColumn)) + (combinedHash << 6)) + (combinedHash >> 2);
      return combinedHash;
    }
  }
  /// <summary>
  /// Equal instances get equal hashes because Equals compares exactly the eight fields hashed here,
  /// using the same default semantics.
  /// </summary>
  public sealed override int GetHashCode() {
    return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
  }
  /// <summary>
  /// Returns true only when obj is a TErrorInfo whose eight fields all match, checked in mapping
  /// order and stopping at the first mismatch. Strings are compared ordinally, and two null strings
  /// count as equal.
  /// </summary>
  public bool Equals(object obj, System.Collections.IEqualityComparer comp) {
    if (this == null) {
      return obj == null;
    }
    else {
      TErrorInfo tmp1 = obj as TErrorInfo;
      if (tmp1 != null) {
        if (this.endColumn == tmp1.endColumn) {
          if (this.endLine == tmp1.endLine) {
            if (String.Equals(this.fileName, tmp1.fileName)) {
              if (String.Equals(this.message, tmp1.message)) {
                if (this.severity == tmp1.severity) {
                  if (this.startColumn == tmp1.startColumn) {
                    if (this.startLine == tmp1.startLine) {
                      return String.Equals(this.subcategory, tmp1.subcategory);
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
        return false;
      }
    }
  }
  public int displayStartLine {
    get { return this.startLine + 1; }
  }
  /// <summary>
  /// Adds one in the same way to the column, so a startColumn of 4 is shown as column 5.
  /// </summary>
  public int displayStartColumn {
    get { return this.startColumn + 1; }
  }
  /// <summary>
  /// Applies the same field-by-field checks as the comparer overload, but without a type test. A
  /// null argument gives false, while two instances with identical field values give true even if
  /// they are different objects.
  /// </summary>
  public bool Equals(TErrorInfo obj) {
    if (this == null) {
      return obj == null;
    }
    else if (obj == null) {
      return false;
    }
    else {
      if (this.endColumn == obj.endColumn) {
        if (this.endLine == obj.endLine) {
          if (String.Equals(this.fileName, obj.fileName)) {
            if (String.Equals(this.message, obj.message)) {
              if (this.severity == obj.severity) {
                if (this.startColumn == obj.startColumn) {
                  if (this.startLine == obj.startLine) {
                    return String.Equals(this.subcategory, obj.subcategory);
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
  }
  /// <summary>
  /// Any argument that is not a TErrorInfo, including null, yields false. Unlike CompareTo(object),
  /// this method therefore never throws on a wrong type.
  /// </summary>
  public sealed override bool Equals(object obj) {
    TErrorInfo tmp1 = obj as TErrorInfo;
    return (tmp1 != null) ? this.Equals(tmp1) : false;
  }
}
/// <summary>
/// The record implements equality and hashing but no comparison interface, so instances can serve
/// as hash keys but cannot be sorted by their own ordering.
/// </summary>
[Serializable]
[CompilationMapping(SourceConstructFlags.RecordType)]
public sealed class TTypeCheckResults : IEquatable<TTypeCheckResults>, System.Collections.IStructuralEquatable {
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly UntypedParseInfo _info;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly TypeCheckResults _results;
  /// <summary>
  /// The constructor stores the array reference as given rather than copying it. Later writes to
  /// its elements by anyone holding the same array are therefore visible through source.
  /// </summary>
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly string[] _source;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  internal readonly DateTime _time;

  [CompilationMapping(SourceConstructFlags.Field, 0)]
  public UntypedParseInfo info {
    get { return this._info; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 1)]
  public TypeCheckResults results {
    get { return this._results; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 2)]
  public string[] source {
    get { return this._source; }
  }

  [CompilationMapping(SourceConstructFlags.Field, 3)]
  public DateTime time {
    get { return this._time; }
  }
  public TTypeCheckResults(UntypedParseInfo info, TypeCheckResults results, string[] source, DateTime time) {
    this._info = info;
    this._results = results;
    this._source = source;
    this._time = time;
  }
  /// <summary>
  /// Hashes time, source, results and info in that order, the reverse of the field order, using the
  /// same shift-and-add mixing as TErrorInfo. Here each field goes through FSharp.Core's generic
  /// hash with the supplied comparer, so the string array is hashed by its contents rather than by
  /// its reference.
  /// </summary>
  public int GetHashCode(System.Collections.IEqualityComparer comp) {
    if (this == null) {
      return 0;
    }
    else {
      int combinedHash = 0;
      combinedHash = ((-1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<DateTime>(comp, this.time)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<string[]>(comp, this.source)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypeCheckResults>(comp, this.results)) + (combinedHash << 6)) + (combinedHash >> 2);
      combinedHash = ((-1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<UntypedParseInfo>(comp, this.info)) + (combinedHash << 6)) + (combinedHash >> 2);
      return combinedHash;
    }
  }
  /// <summary>
  /// Passes F#'s generic equality comparer, so the plain hash follows the same structural rules as
  /// the comparer overload.
  /// </summary>
  public sealed override int GetHashCode() {
    return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
  }
  /// <summary>
  /// Checks info, results, source and time in that order through the supplied comparer, stopping at
  /// the first difference. Because of this, two distinct arrays holding equal strings count as
  /// equal.
  /// </summary>
  public bool Equals(object obj, System.Collections.IEqualityComparer comp) {
    if (this == null) {
      return obj == null;
    }
    else {
      TTypeCheckResults tmp1 = obj as TTypeCheckResults;
      if (tmp1 != null) {
        if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<UntypedParseInfo>(comp, this.info, tmp1.info)) {
          if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypeCheckResults>(comp, this.results, tmp1.results)) {
            if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<string[]>(comp, this.source, tmp1.source)) {
              return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<DateTime>(comp, this.time, tmp1.time);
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
  }
  /// <summary>
  /// Typed equality that takes no comparer: a null argument gives false. Otherwise the four fields
  /// are compared with FSharp.Core's generic equality, in the same order as the comparer overload.
  /// </summary>
  public bool Equals(TTypeCheckResults obj) {
    if (this == null) {
      return obj == null;
    }
    else if (obj == null) {
      return false;
    }
    else {
      if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<UntypedParseInfo>(this.info, obj.info)) {
        if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypeCheckResults>(this.results, obj.results)) {
          if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<string[]>(this.source, obj.source)) {
            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<DateTime>(this.time, obj.time);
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
  }
  /// <summary>
  /// Any argument that is not a TTypeCheckResults, including null, yields false. Otherwise the work
  /// is handed to the typed overload.
  /// </summary>
  public sealed override bool Equals(object obj) {
    TTypeCheckResults tmp1 = obj as TTypeCheckResults;
    return (tmp1 != null) ? this.Equals(tmp1) : false;
  }
}
}
