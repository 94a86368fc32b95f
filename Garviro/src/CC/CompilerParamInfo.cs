/*
 * Defines two value types that have structural equality, ordering and hashing. One is a record of
 * parameter details: a name, a description, a type name, a count and an array of per-parameter
 * descriptions. The other is a four-case tagged union that says why a declaration lookup failed.
 * Each type implements the generic and non-generic comparison and equality interfaces, plus the
 * structural ones that take an outside comparer, and each type's overloads share one ordering rule
 * and one equality rule. Hash codes combine the field hashes with the same shift-and-add mix, so
 * values that are equal also hash alike. The union stores its case as an integer tag; the two
 * cases without data are cached single instances, and the two cases with a string are nested
 * subclasses.
 */
namespace Garviro.CC
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.Diagnostics;
    using System.Collections.Generic;
    using Microsoft.FSharp.Core;

    /// <summary>
    /// Describes the parameter information for a method call.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class CompilerParamInfo : IEquatable<CompilerParamInfo>, IStructuralEquatable, IComparable<CompilerParamInfo>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// These backing fields are set only by the constructor and are read-only through the
        /// public getters. Every one of them takes part in comparison, equality and hashing.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string name;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string description;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string type;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal int count;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string[] paramDescs;

        /// <summary>
        /// Parameter name
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Parameter short description
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public string Description
        {
            get
            {
                return this.description;
            }
        }

        /// <summary>
        /// Parameter full type name
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public string Type
        {
            get
            {
                return this.type;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public int Count
        {
            get
            {
                return this.count;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 4)]
        public string[] ParamDescs
        {
            get
            {
                // Returns the stored array itself, so changing its elements later changes how this
                // instance compares and hashes.
                return this.paramDescs;
            }
        }

        /// <summary>
        /// Stores the arguments as given, with no checks. Any string or the array may be null and
        /// count may be any int, and the other members handle null strings explicitly.
        /// </summary>
        public CompilerParamInfo(string name, string description, string type, int count, string[] paramDescs)
        {
            this.name = name;
            this.description = description;
            this.type = type;
            this.count = count;
            this.paramDescs = paramDescs;
        }

        /// <summary>
        /// Orders field by field: name, then description, then type, then count, then paramDescs,
        /// and returns at the first difference. Strings are compared ordinally, where a null string
        /// sorts before any non-null one. A null argument makes this instance the greater one. For
        /// example, names "a" and "b" give a negative result without looking at any later field.
        /// </summary>
        public int CompareTo(CompilerParamInfo obj)
        {
            if (obj == null)
            {
                return 1;
            }
            int result = string.CompareOrdinal(this.name, obj.name);
            if (result != 0)
            {
                return result;
            }
            result = string.CompareOrdinal(this.description, obj.description);
            if (result != 0)
            {
                return result;
            }
            result = string.CompareOrdinal(this.type, obj.type);
            if (result != 0)
            {
                return result;
            }
            // Uses branches instead of subtracting, because subtraction can overflow: int.MinValue
            // minus 1 wraps to int.MaxValue and would report the wrong order. This step always
            // yields -1, 0 or 1.
            result = (this.count < obj.count) ? -1 : ((this.count > obj.count) ? 1 : 0);
            if (result != 0)
            {
                return result;
            }
            // The arrays go through F#'s generic comparer, which compares them by their contents
            // rather than by reference.
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<string[]>(LanguagePrimitives.GenericComparer, this.paramDescs, obj.paramDescs);
        }

        public int CompareTo(object obj)
        {
            // The cast throws InvalidCastException when obj is some other type. A null obj stays
            // null and so returns 1 through the typed overload.
            return this.CompareTo((CompilerParamInfo)obj);
        }

        /// <summary>
        /// Same ordering as the typed CompareTo. The supplied comparer is used only for the
        /// paramDescs array; the strings are still compared ordinally and count numerically.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            CompilerParamInfo other = (CompilerParamInfo)obj;
            if (other == null)
            {
                return 1;
            }
            int result = string.CompareOrdinal(this.name, other.name);
            if (result != 0)
            {
                return result;
            }
            result = string.CompareOrdinal(this.description, other.description);
            if (result != 0)
            {
                return result;
            }
            result = string.CompareOrdinal(this.type, other.type);
            if (result != 0)
            {
                return result;
            }
            result = (this.count < other.count) ? -1 : ((this.count > other.count) ? 1 : 0);
            if (result != 0)
            {
                return result;
            }
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<string[]>(comp, this.paramDescs, other.paramDescs);
        }

        /// <summary>
        /// Folds the fields in reverse order, paramDescs first and name last. Each step computes
        /// num = constant + (fieldHash + (num &lt;&lt; 6) + (num &gt;&gt; 2)), so earlier
        /// contributions are shifted into later ones. The first step starts from 0, so it gives
        /// just constant + arrayHash. Null strings add 0, count adds its own value, and the array
        /// hash comes from the supplied comparer. Swapping the values of name and description
        /// changes the result, because position changes the shifts applied.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            int num = 0;
            num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<string[]>(comp, this.paramDescs) + ((num << 6) + (num >> 2)));
            num = -1640531527 + (this.count + ((num << 6) + (num >> 2)));
            num = -1640531527 + ((this.type == null ? 0 : this.type.GetHashCode()) + ((num << 6) + (num >> 2)));
            num = -1640531527 + ((this.description == null ? 0 : this.description.GetHashCode()) + ((num << 6) + (num >> 2)));
            num = -1640531527 + ((this.name == null ? 0 : this.name.GetHashCode()) + ((num << 6) + (num >> 2)));
            return num;
        }

        /// <summary>
        /// Uses F#'s structural equality comparer, so the array is hashed by its contents. This
        /// matches the content-based array check in Equals, so equal instances hash alike.
        /// </summary>
        public sealed override int GetHashCode()
        {
            return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Returns false for null or for any object that is not a CompilerParamInfo. Strings use
        /// ordinal string.Equals, under which two nulls are equal, and only the array check uses
        /// the supplied comparer. The &amp;&amp; chain stops at the first mismatch, so the array is
        /// examined only when every scalar field agrees.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            CompilerParamInfo other = obj as CompilerParamInfo;
            if (other == null)
            {
                return false;
            }
            return string.Equals(this.name, other.name)
                && string.Equals(this.description, other.description)
                && string.Equals(this.type, other.type)
                && this.count == other.count
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<string[]>(comp, this.paramDescs, other.paramDescs);
        }

        public bool Equals(CompilerParamInfo obj)
        {
            if (obj == null)
            {
                return false;
            }
            // Arrays are compared with F#'s equivalence-relation equality, element by element, so
            // two distinct arrays holding the same strings count as equal.
            return string.Equals(this.name, obj.name)
                && string.Equals(this.description, obj.description)
                && string.Equals(this.type, obj.type)
                && this.count == obj.count
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<string[]>(this.paramDescs, obj.paramDescs);
        }

        /// <summary>
        /// Uses an 'as' cast and then the typed overload, so null or an object of another type is
        /// simply unequal instead of throwing.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            CompilerParamInfo other = obj as CompilerParamInfo;
            if (other != null)
            {
                return this.Equals(other);
            }
            return false;
        }
    }

    /// <summary>
    /// Four cases: tag 0 Unknown and tag 1 NoSourceCode are shared single instances, while tag 2
    /// ProvidedType and tag 3 ProvidedMember are nested subclasses that each carry one string. Each
    /// subclass passes its fixed tag to the internal constructor. The comparison and equality
    /// switches rely on that pairing when they cast on the tag alone.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [CompilationMapping(SourceConstructFlags.SumType)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    public class TFindDeclFailureReason : IEquatable<TFindDeclFailureReason>, IStructuralEquatable, IComparable<TFindDeclFailureReason>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// This is the case discriminator read by Tag and the Is* properties. Its values, 0 to 3,
        /// also set the sort order between cases.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int _tag;
        /// <summary>
        /// These cached instances make Unknown and NoSourceCode return the same object on every
        /// call.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TFindDeclFailureReason _unique_Unknown = new TFindDeclFailureReason(0);
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TFindDeclFailureReason _unique_NoSourceCode = new TFindDeclFailureReason(1);

        /// <summary>
        /// Called with 0 or 1 for the single instances, and with 2 or 3 from the subclass
        /// constructors.
        /// </summary>
        [DebuggerNonUserCode]
        internal TFindDeclFailureReason(int _tag)
        {
            this._tag = _tag;
        }

        /// <summary>
        /// No declaration location could be found
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
        public static TFindDeclFailureReason Unknown
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            get
            {
                return TFindDeclFailureReason._unique_Unknown;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
        public bool IsUnknown
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 0;
            }
        }

        /// <summary>
        /// The declaration location is in a file with no source code
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
        public static TFindDeclFailureReason NoSourceCode
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            get
            {
                return TFindDeclFailureReason._unique_NoSourceCode;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
        public bool IsNoSourceCode
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 1;
            }
        }

        /// <summary>
        /// Creates a new ProvidedType on each call; nothing is cached. Two calls with the same
        /// string give distinct objects that are still equal.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        public static TFindDeclFailureReason NewProvidedType(string item)
        {
            return new TFindDeclFailureReason.ProvidedType(item);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
        public bool IsProvidedType
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 2;
            }
        }

        /// <summary>
        /// Works like NewProvidedType but builds a ProvidedMember, whose tag is 3.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        public static TFindDeclFailureReason NewProvidedMember(string item)
        {
            return new TFindDeclFailureReason.ProvidedMember(item);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
        public bool IsProvidedMember
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 3;
            }
        }

        /// <summary>
        /// Exposes the raw discriminator, so callers can switch on the case without type tests.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
        public int Tag
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag;
            }
        }

        /// <summary>
        /// Formats this value with F#'s printf-style %A structured formatter and returns the text,
        /// which the DebuggerDisplay attribute shows.
        /// </summary>
        [SpecialName, DebuggerNonUserCode]
        internal object __DebugDisplay()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<TFindDeclFailureReason, string>>(new PrintfFormat<FSharpFunc<TFindDeclFailureReason, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
        }

        /// <summary>
        /// Orders by tag first, so Unknown &lt; NoSourceCode &lt; ProvidedType &lt; ProvidedMember
        /// whatever the payload. For example, Unknown against ProvidedMember returns 0 - 3 = -3.
        /// Tags stay between 0 and 3, so this subtraction cannot overflow. Only when the tags match
        /// are the strings compared ordinally; the two cases without data then return 0. A null
        /// argument returns 1.
        /// </summary>
        public int CompareTo(TFindDeclFailureReason obj)
        {
            if (obj == null)
            {
                return 1;
            }
            if (this._tag != obj._tag)
            {
                return this._tag - obj._tag;
            }
            // Both values have the same tag at this point, so casting obj to this value's subclass
            // matches its runtime type.
            switch (this.Tag)
            {
                case 2:
                    return string.CompareOrdinal(((TFindDeclFailureReason.ProvidedType)this).item, ((TFindDeclFailureReason.ProvidedType)obj).item);
                case 3:
                    return string.CompareOrdinal(((TFindDeclFailureReason.ProvidedMember)this).item, ((TFindDeclFailureReason.ProvidedMember)obj).item);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// A non-union argument throws on the cast; a null argument returns 1.
        /// </summary>
        public int CompareTo(object obj)
        {
            return this.CompareTo((TFindDeclFailureReason)obj);
        }

        /// <summary>
        /// Gives the same result as the typed CompareTo; the comparer argument is never used, since
        /// the only payload is a string compared ordinally.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            TFindDeclFailureReason other = (TFindDeclFailureReason)obj;
            if (other == null)
            {
                return 1;
            }
            if (this._tag != other._tag)
            {
                return this._tag - other._tag;
            }
            switch (this.Tag)
            {
                case 2:
                    return string.CompareOrdinal(((TFindDeclFailureReason.ProvidedType)this).item, ((TFindDeclFailureReason.ProvidedType)other).item);
                case 3:
                    return string.CompareOrdinal(((TFindDeclFailureReason.ProvidedMember)this).item, ((TFindDeclFailureReason.ProvidedMember)other).item);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The cases without data return their tag directly: 0 for Unknown, 1 for NoSourceCode. The
        /// string cases start num at the tag and mix in the string hash once. For ProvidedType, num
        /// = constant + (h + (2 &lt;&lt; 6) + (2 &gt;&gt; 2)) = constant + h + 128; ProvidedMember
        /// adds 192 instead, so the same string hashes differently in the two cases. A null string
        /// counts as 0, and comp is ignored.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            int num = 0;
            string text;
            switch (this.Tag)
            {
                case 1:
                    return 1;
                case 2:
                    num = 2;
                    text = ((TFindDeclFailureReason.ProvidedType)this).item;
                    num = -1640531527 + ((text == null ? 0 : text.GetHashCode()) + ((num << 6) + (num >> 2)));
                    return num;
                case 3:
                    num = 3;
                    text = ((TFindDeclFailureReason.ProvidedMember)this).item;
                    num = -1640531527 + ((text == null ? 0 : text.GetHashCode()) + ((num << 6) + (num >> 2)));
                    return num;
                default:
                    return 0;
            }
        }

        public sealed override int GetHashCode()
        {
            return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Different tags mean unequal values. Unknown and NoSourceCode carry no data, so each is
        /// equal to any value with the same tag. The string cases compare their item ordinally,
        /// with two nulls equal, and the comparer is never consulted.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            TFindDeclFailureReason other = obj as TFindDeclFailureReason;
            if (other == null)
            {
                return false;
            }
            if (this._tag != other._tag)
            {
                return false;
            }
            switch (this.Tag)
            {
                case 2:
                    return string.Equals(((TFindDeclFailureReason.ProvidedType)this).item, ((TFindDeclFailureReason.ProvidedType)other).item);
                case 3:
                    return string.Equals(((TFindDeclFailureReason.ProvidedMember)this).item, ((TFindDeclFailureReason.ProvidedMember)other).item);
                default:
                    return true;
            }
        }

        public bool Equals(TFindDeclFailureReason obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (this._tag != obj._tag)
            {
                return false;
            }
            switch (this.Tag)
            {
                case 2:
                    return string.Equals(((TFindDeclFailureReason.ProvidedType)this).item, ((TFindDeclFailureReason.ProvidedType)obj).item);
                case 3:
                    return string.Equals(((TFindDeclFailureReason.ProvidedMember)this).item, ((TFindDeclFailureReason.ProvidedMember)obj).item);
                default:
                    return true;
            }
        }

        /// <summary>
        /// The 'as' cast makes null or a foreign type return false instead of throwing.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            TFindDeclFailureReason other = obj as TFindDeclFailureReason;
            if (other != null)
            {
                return this.Equals(other);
            }
            return false;
        }

        /// <summary>
        /// The tag 2 case, holding one string. Its debugger proxy shows only Item.
        /// </summary>
        [Serializable, SpecialName, DebuggerTypeProxy(typeof(TFindDeclFailureReason.ProvidedTypeDebugView)), DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class ProvidedType : TFindDeclFailureReason
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item;

            [DebuggerNonUserCode]
            internal ProvidedType(string item) : base(2)
            {
                this.item = item;
            }

            [CompilationMapping(SourceConstructFlags.Field, 2, 0), DebuggerNonUserCode]
            public string Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this.item;
                }
            }
        }

        /// <summary>
        /// The tag 3 case, holding one string, shown in the debugger through
        /// ProvidedMemberDebugView.
        /// </summary>
        [Serializable, SpecialName, DebuggerTypeProxy(typeof(TFindDeclFailureReason.ProvidedMemberDebugView)), DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class ProvidedMember : TFindDeclFailureReason
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item;

            [DebuggerNonUserCode]
            internal ProvidedMember(string item) : base(3)
            {
                this.item = item;
            }

            [CompilationMapping(SourceConstructFlags.Field, 3, 0), DebuggerNonUserCode]
            public string Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this.item;
                }
            }
        }

        /// <summary>
        /// A debugger proxy that hides the raw fields and shows the wrapped ProvidedType's string
        /// as Item.
        /// </summary>
        [SpecialName]
        internal class ProvidedTypeDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal TFindDeclFailureReason.ProvidedType _obj;

            [DebuggerNonUserCode]
            public ProvidedTypeDebugView(TFindDeclFailureReason.ProvidedType obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 2, 0), DebuggerNonUserCode]
            public string Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj.item;
                }
            }
        }

        /// <summary>
        /// The matching debugger proxy for ProvidedMember, showing its string as Item.
        /// </summary>
        [SpecialName]
        internal class ProvidedMemberDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal TFindDeclFailureReason.ProvidedMember _obj;

            [DebuggerNonUserCode]
            public ProvidedMemberDebugView(TFindDeclFailureReason.ProvidedMember obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 3, 0), DebuggerNonUserCode]
            public string Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj.item;
                }
            }
        }
    }

}
