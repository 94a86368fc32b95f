/*
 * Represents a tree node as an immutable pair of a value and an array of child nodes, built
 * through NewNode. Equality, ordering and hashing are structural. Each one handles the node's
 * value and its children array through F# generic comparison, equality or hashing, which reaches
 * each child's own implementation, so the work recurses through the whole tree. Ordering looks at
 * the value first and uses the children only to break a tie.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public class RoseTree<a> : IEquatable<RoseTree<a>>, IStructuralEquatable, IComparable<RoseTree<a>>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// The node's value; every ordering method compares it before the children.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly a item1;
        /// <summary>
        /// Child nodes; an empty array makes a leaf. The constructor stores the array as passed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly RoseTree<a>[] item2;

        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static RoseTree<a> NewNode(a item1, RoseTree<a>[] item2)
        {
            return new RoseTree<a>(item1, item2);
        }

        [DebuggerNonUserCode]
        internal RoseTree(a item1, RoseTree<a>[] item2)
        {
            this.item1 = item1;
            this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        [DebuggerNonUserCode]
        public a Item1
        {
            [DebuggerNonUserCode]
            get
            {
                return this.item1;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        [DebuggerNonUserCode]
        public RoseTree<a>[] Item2
        {
            [DebuggerNonUserCode]
            get
            {
                return this.item2;
            }
        }

        /// <summary>
        /// Always 0, because the type has a single union case.
        /// </summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int Tag
        {
            [DebuggerNonUserCode]
            get
            {
                return 0;
            }
        }

        [DebuggerNonUserCode]
        [SpecialName]
        internal object __DebugDisplay()
        {
            // Formats the node with F# structured printing ("%+0.8A") for the debugger view named
            // in DebuggerDisplay.
            var format = new PrintfFormat<FSharpFunc<RoseTree<a>, string>, Unit, string, string, string>("%+0.8A");
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<RoseTree<a>, string>>(format).Invoke(this);
        }

        /// <summary>
        /// Orders by value with the generic comparer. Only when the values tie (num is 0) does it
        /// compare the children arrays, which calls each child's comparison in turn. A null
        /// argument sorts before this node, giving 1.
        /// </summary>
        public int CompareTo(RoseTree<a> obj)
        {
            if (this == null && obj == null)
            {
                return 0;
            }
            if (this == null)
            {
                return -1;
            }
            if (obj == null)
            {
                return 1;
            }
            var num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<a>(LanguagePrimitives.GenericComparer, this.item1, obj.item1);
            if (num < 0)
            {
                return num;
            }
            if (num > 0)
            {
                return num;
            }
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<RoseTree<a>[]>(LanguagePrimitives.GenericComparer, this.item2, obj.item2);
        }

        /// <summary>
        /// Casts first, so a non-RoseTree argument throws InvalidCastException, while null casts
        /// cleanly and yields 1.
        /// </summary>
        public int CompareTo(object obj)
        {
            return this.CompareTo((RoseTree<a>) obj);
        }

        /// <summary>
        /// Uses the same value-then-children order as CompareTo(RoseTree), but passes the supplied
        /// comparer down to both the value and the children.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            var other = (RoseTree<a>)obj;
            if (this == null && other == null)
            {
                return 0;
            }
            if (this == null)
            {
                return -1;
            }
            if (other == null)
            {
                return 1;
            }
            var num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<a>(comp, this.item1, other.item1);
            if (num < 0)
            {
                return num;
            }
            if (num > 0)
            {
                return num;
            }
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<RoseTree<a>[]>(comp, this.item2, other.item2);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                int num = 0;
                int hashCode1 = LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<RoseTree<a>[]>(comp, this.item2);
                // Mixes the children's hash into num by adding a constant and the running total
                // shifted by 6 and 2 bits. With num still 0, a children hash of 5 gives
                // -1640531527 + 5 = -1640531522.
                num = -1640531527 + (hashCode1 + (num << 6) + (num >> 2));
                int hashCode2 = LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<a>(comp, this.item1);
                // The value's hash is mixed in second, so swapping the value and children hashes
                // changes the result.
                num = -1640531527 + (hashCode2 + (num << 6) + (num >> 2));
                return num;
            }
            return 0;
        }

        public sealed override int GetHashCode()
        {
            return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Returns false for any object that is not a RoseTree. Otherwise the values must match,
        /// and the children arrays must match element by element, both under comp.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this == null)
            {
                return obj == null;
            }
            var tree2 = obj as RoseTree<a>;
            if (tree2 == null)
            {
                return false;
            }
            return (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<a>(comp, this.item1, tree2.item1)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<RoseTree<a>[]>(comp, this.item2, tree2.item2));
        }

        public bool Equals(RoseTree<a> obj)
        {
            if (this == null)
            {
                return obj == null;
            }
            if (obj == null)
            {
                return false;
            }
            // Uses F#'s ER equality, under which a floating NaN equals itself, so equal trees stay
            // consistent when used as keys.
            return (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<a>(this.item1, obj.item1)
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<RoseTree<a>[]>(this.item2, obj.item2));
        }

        /// <summary>
        /// A null or non-RoseTree argument gives false; any other goes to the typed Equals.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            var tree = obj as RoseTree<a>;
            if (tree != null)
            {
                return this.Equals(tree);
            }
            return false;
        }
    }
}
