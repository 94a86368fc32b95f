/*
 * Generic comparison helpers over IComparable<T>. comp returns CompareTo's result unchanged, and
 * the two operators test its sign.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;

namespace Garviro.CC {
    [AutoOpen]
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class FastComparison {
        public static int comp<T>(T x, T y) where T : IComparable<T> {
            return x.CompareTo(y);
        }
        [SpecialName]
        public static bool op_LessDot<T>(T x, T y) where T : IComparable<T> {
            return x.CompareTo(y) < 0;
        }
        [SpecialName]
        public static bool op_GreaterEqualsDot<T>(T x, T y) where T : IComparable<T> {
            return x.CompareTo(y) >= 0;
        }
    }
}
