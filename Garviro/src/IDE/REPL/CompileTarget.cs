/*
 * Models a three-case union of compile targets (DLL, WinExe, Exe), marked with the F# sum-type
 * mapping so F# code can pattern-match on it. Each case is a single static instance that carries
 * an integer tag. Equality, hashing and ordering all reduce to that tag, so two values with the
 * same case behave alike everywhere.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.FSharp.Core;

namespace Garviro.IDE.REPL{
  /// <summary>
  /// The debugger display calls __DebugDisplay, which routes through F# printf formatting.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
  [global::System.Serializable]
  [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
  [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.SumType)]
  public class CompileTarget: IEquatable<CompileTarget>, global::System.Collections.IStructuralEquatable, global::System.IComparable<CompileTarget>, global::System.IComparable, global::System.Collections.IStructuralComparable {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal CompileTarget(int _tag) {
        this._tag = _tag;
      }


      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      internal readonly int _tag;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public int Tag {[global::System.Diagnostics.DebuggerNonUserCodeAttribute]get { return this._tag; }}
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public bool IsDLL { get {
        return this.Tag == 0;
      } }

      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public static CompileTarget DLL
      {
        [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.UnionCase, 0)]
        get
        {
          return global::Garviro.IDE.REPL.CompileTarget._unique_DLL;
        }
      }
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      internal static readonly CompileTarget _unique_DLL = new CompileTarget(0);
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public bool IsWinExe { get {
        return this.Tag == 1;
      } }

      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public static CompileTarget WinExe
      {
        [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.UnionCase, 1)]
        get
        {
          return global::Garviro.IDE.REPL.CompileTarget._unique_WinExe;
        }
      }
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      internal static readonly CompileTarget _unique_WinExe = new CompileTarget(1);
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public bool IsExe { get {
        return this.Tag == 2;
      } }

      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public static CompileTarget Exe
      {
        [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.UnionCase, 2)]
        get
        {
          return global::Garviro.IDE.REPL.CompileTarget._unique_Exe;
        }
      }
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      internal static readonly CompileTarget _unique_Exe = new CompileTarget(2);
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal object __DebugDisplay() {
        // The "%+0.8A" structural format prints the case name for the debugger view.
        return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CompileTarget, string>>(new PrintfFormat<FSharpFunc<CompileTarget, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
      }
      /// <summary>
      /// Any object that is not a CompileTarget, null included, yields false. Otherwise the typed
      /// overload decides.
      /// </summary>
      public sealed override bool  Equals(object obj) { var tmp1 = obj as CompileTarget;     if(tmp1 != null) {var obj2 = tmp1;      return this.Equals(obj2);} else {return false;} }
      /// <summary>
      /// Two values are equal when their tags match. A null argument gives false.
      /// </summary>
      public bool Equals(CompileTarget obj) { if(this == null) return obj == null; else if(obj != null) {var y = obj; return this.Tag == y.Tag;} else return false; }
      /// <summary>
      /// The comparer argument is ignored, because a case has no fields to compare beyond its tag.
      /// </summary>
      public bool Equals(object obj, global::System.Collections.IEqualityComparer comp) { if(this == null) return obj == null; else {var tmp1 = obj as CompileTarget;     if(tmp1 != null) {var obj2 = tmp1;      return true && this.Tag == obj2.Tag;} else {return false;}} }
      public sealed override int GetHashCode() { return this.GetHashCode(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer); }
      /// <summary>
      /// The hash is the tag itself: DLL gives 0, WinExe 1 and Exe 2. This agrees with Equals, and
      /// the comparer is not consulted.
      /// </summary>
      public int GetHashCode(global::System.Collections.IEqualityComparer comp) { if(this == null) return 0; else {switch(this.Tag) {case 1: return 1; case 2: return 2; default: return 0;}} }
      /// <summary>
      /// The cast throws InvalidCastException when obj is not a CompileTarget. Otherwise values
      /// order by tag, and a null argument returns 1, so null sorts first. For example, DLL against
      /// Exe is 0.CompareTo(2), which gives -1.
      /// </summary>
      public int CompareTo(object obj, global::System.Collections.IComparer comp) { CompileTarget y = (CompileTarget)obj; if(this == null) return obj == null ? 0 : -1; else if((CompileTarget)obj != null) {var yu = (CompileTarget)obj; int c = this.Tag.CompareTo(yu.Tag); if(c != 0) return c; else return 0;} else return 1; }
      /// <summary>
      /// This forwards to the typed overload, so a non-CompileTarget argument throws
      /// InvalidCastException here as well.
      /// </summary>
      public int CompareTo(object obj) { return this.CompareTo((CompileTarget)obj); }
      /// <summary>
      /// Ordering follows the tag, DLL &lt; WinExe &lt; Exe. For example, WinExe compared with DLL
      /// is 1.CompareTo(0), which gives 1.
      /// </summary>
      public int CompareTo(CompileTarget obj) { if(this == null) return obj == null ? 0 : -1; else if(obj != null) {var yu = obj; int c = this.Tag.CompareTo(yu.Tag); if(c != 0) return c; else return 0;} else return 1; }



  }
}
