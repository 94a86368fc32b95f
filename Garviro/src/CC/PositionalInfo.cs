/*
 * Describes where a completion request stands in a dotted identifier: after a dot that follows
 * names, after a dot that follows a closing brace, inside a partly typed name, or with nothing
 * known. The four cases share one base class and are told apart by an integer tag from 0 to 3. The
 * two cases that carry data are nested subclasses, and the two without data are handed out as
 * shared static instances. Equality, hashing and ordering compare the tag first and then the names
 * and residual, so instances with equal contents can serve as the same dictionary key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.FSharp.Core;

namespace Garviro.CC
    {
    [Serializable]
    public class PositionalInfo : IEquatable<PositionalInfo>, IStructuralEquatable, IComparable<PositionalInfo>, IComparable, IStructuralComparable
        {
        /// <summary>
        /// Which case this is: 0 dot after names, 1 dot after close brace, 2 partial name, 3 no
        /// information. DotAfterName passes 0, PartialName passes 2, and the shared instances use 1
        /// and 3.
        /// </summary>
        readonly int tag;

        /// <summary>
        /// The data-free cases are created once here, so DotAfterCloseBrace and NoInformation
        /// return the same object on every call. Equality still goes by tag, not by reference.
        /// </summary>
        static readonly PositionalInfo dotAfterCloseBrace = new PositionalInfo(1);
        static readonly PositionalInfo noInformation = new PositionalInfo(3);

        internal PositionalInfo(int tag)
            {
            this.tag = tag;
            }

        public static PositionalInfo NewDotAfterName(string[] item)
            {
            return new DotAfterName(item);
            }

        public bool IsDotAfterName
            {
            get { return this.Tag == 0; }
            }

        public static PositionalInfo DotAfterCloseBrace
            {
            get { return dotAfterCloseBrace; }
            }

        public bool IsDotAfterCloseBrace
            {
            get { return this.Tag == 1; }
            }

        public static PositionalInfo NewPartialName(string[] item1, string item2)
            {
            return new PartialName(item1, item2);
            }

        public bool IsPartialName
            {
            get { return this.Tag == 2; }
            }

        public static PositionalInfo NoInformation
            {
            get { return noInformation; }
            }

        public bool IsNoInformation
            {
            get { return this.Tag == 3; }
            }

        public int Tag
            {
            get { return this.tag; }
            }

        /// <summary>
        /// Casts by tag, relying on tag 0 being a DotAfterName and tag 2 a PartialName, as their
        /// constructors set. Every other case gets a new empty array, so callers can loop without a
        /// null check.
        /// </summary>
        public string[] PriorNames
            {
            get
                {
                switch (this.Tag)
                    {
                    case 0:
                        return ((DotAfterName)this).Item;
                    case 2:
                        return ((PartialName)this).Item1;
                    default:
                        return new string[0];
                    }
                }
            }

        /// <summary>
        /// Only a partial name has a residual, the text after its last dot. Every other case gives
        /// the empty string, so Text can always append it.
        /// </summary>
        public string Residual
            {
            get
                {
                if (this.Tag == 2)
                    return ((PartialName)this).Item2;
                return "";
                }
            }

        /// <summary>
        /// The long identifier as typed: "a.b." after a dot, "a.b.c" for a partial name.
        /// </summary>
        public string Text
            {
            // For DotAfterCloseBrace and NoInformation there are no prior names and no residual,
            // so Text is the empty string.
            get { return string.Concat(Array.ConvertAll(PriorNames, n => n + ".")) + Residual; }
            }

        /// <summary>
        /// A null argument gives 1, so null sorts below every instance. Different cases order by
        /// the tag difference: DotAfterName (0) against PartialName (2) gives -2, so callers should
        /// only test the sign. Within one data case the name arrays are compared with the given
        /// comparer, and data-free cases with equal tags compare as 0.
        /// </summary>
        int CompareWith(PositionalInfo obj, IComparer comp)
            {
            if (obj == null)
                return 1;

            int thisTag = this.tag;
            int otherTag = obj.tag;
            if (thisTag != otherTag)
                return thisTag - otherTag;

            switch (thisTag)
                {
                case 0:
                    return LanguagePrimitives.GenericComparisonWithComparer<string[]>(comp, ((DotAfterName)this).Item, ((DotAfterName)obj).Item);
                case 2:
                    {
                    PartialName self = (PartialName)this;
                    PartialName other = (PartialName)obj;
                    int result = LanguagePrimitives.GenericComparisonWithComparer<string[]>(comp, self.Item1, other.Item1);
                    if (result != 0)
                        return result;
                    // The residual is compared ordinally, not with comp, so the comparer only
                    // affects the name arrays.
                    return string.CompareOrdinal(self.Item2, other.Item2);
                    }
                default:
                    return 0;
                }
            }

        public int CompareTo(PositionalInfo obj)
            {
            return CompareWith(obj, LanguagePrimitives.GenericComparer);
            }

        public int CompareTo(object obj)
            {
            // A null object becomes a null PositionalInfo and compares as 1, while an object of
            // another type throws InvalidCastException in the cast.
            return CompareTo((PositionalInfo)obj);
            }

        public int CompareTo(object obj, IComparer comp)
            {
            return CompareWith((PositionalInfo)obj, comp);
            }

        /// <summary>
        /// Each data case seeds the hash with its tag. Each field is then folded in as hash =
        /// constant + (fieldHash + (hash &lt;&lt; 6) + (hash &gt;&gt; 2)). A partial name folds the
        /// residual first, then the names. The data-free cases return their tag, so
        /// DotAfterCloseBrace hashes to 1 and NoInformation to 3.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
            {
            int hash = 0;
            switch (this.Tag)
                {
                case 0:
                    {
                    DotAfterName self = (DotAfterName)this;
                    hash = 0;
                    hash = -1640531527 + (LanguagePrimitives.GenericHashWithComparer<string[]>(comp, self.Item) + ((hash << 6) + (hash >> 2)));
                    return hash;
                    }
                case 1:
                    return 1;
                case 2:
                    {
                    PartialName self = (PartialName)this;
                    hash = 2;
                    string residual = self.Item2;
                    // A null residual hashes as 0 instead of throwing. The residual uses
                    // string.GetHashCode rather than comp, matching the string.Equals used for it
                    // in both Equals methods.
                    int residualHash = residual == null ? 0 : residual.GetHashCode();
                    hash = -1640531527 + (residualHash + ((hash << 6) + (hash >> 2)));
                    hash = -1640531527 + (LanguagePrimitives.GenericHashWithComparer<string[]>(comp, self.Item1) + ((hash << 6) + (hash >> 2)));
                    return hash;
                    }
                case 3:
                    return 3;
                default:
                    return hash;
                }
            }

        /// <summary>
        /// F#'s generic equality comparer hashes arrays by their elements, so two separately built
        /// ["a";"b"] arrays hash alike, as Equals requires.
        /// </summary>
        public sealed override int GetHashCode()
            {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

        /// <summary>
        /// Follows the same path as CompareWith: a non-PositionalInfo or a different tag gives
        /// false. Names are compared with comp and the residual with string.Equals.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
            {
            PositionalInfo other = obj as PositionalInfo;
            if (other == null)
                return false;
            if (this.tag != other.tag)
                return false;

            switch (this.Tag)
                {
                case 0:
                    return LanguagePrimitives.GenericEqualityWithComparer<string[]>(comp, ((DotAfterName)this).Item, ((DotAfterName)other).Item);
                case 2:
                    {
                    PartialName self = (PartialName)this;
                    PartialName that = (PartialName)other;
                    if (!LanguagePrimitives.GenericEqualityWithComparer<string[]>(comp, self.Item1, that.Item1))
                        return false;
                    return string.Equals(self.Item2, that.Item2);
                    }
                default:
                    return true;
                }
            }

        public bool Equals(PositionalInfo obj)
            {
            if (obj == null)
                return false;
            if (this.tag != obj.tag)
                return false;

            switch (this.Tag)
                {
                case 0:
                    // Compares the arrays element by element, so two different array objects
                    // holding the same names are equal.
                    return LanguagePrimitives.GenericEqualityER<string[]>(((DotAfterName)this).Item, ((DotAfterName)obj).Item);
                case 2:
                    {
                    PartialName self = (PartialName)this;
                    PartialName other = (PartialName)obj;
                    if (!LanguagePrimitives.GenericEqualityER<string[]>(self.Item1, other.Item1))
                        return false;
                    return string.Equals(self.Item2, other.Item2);
                    }
                default:
                    return true;
                }
            }

        public sealed override bool Equals(object obj)
            {
            PositionalInfo other = obj as PositionalInfo;
            if (other != null)
                return Equals(other);
            return false;
            }

        /// <summary>
        /// The case for completion after "a.b.": Item holds the names before the dot, here
        /// ["a";"b"].
        /// </summary>
        [Serializable]
        public class DotAfterName : PositionalInfo
            {
            internal readonly string[] item;

            internal DotAfterName(string[] item) : base(0)
                {
                this.item = item;
                }

            public string[] Item
                {
                get { return this.item; }
                }
            }

        /// <summary>
        /// The case for completion inside "a.b.c": Item1 holds the finished names ["a";"b"] and
        /// Item2 the partial name "c".
        /// </summary>
        [Serializable]
        public class PartialName : PositionalInfo
            {
            internal readonly string[] item1;
            internal readonly string item2;

            internal PartialName(string[] item1, string item2) : base(2)
                {
                this.item1 = item1;
                this.item2 = item2;
                }

            public string[] Item1
                {
                get { return this.item1; }
                }

            public string Item2
                {
                get { return this.item2; }
                }
            }
        }
    }
