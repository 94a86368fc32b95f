/*
 * Defines a closed result type with two cases: a found case holding a pair of ints and a string,
 * and a not-found case holding a TFindDeclFailureReason. Callers build values through NewDeclFound
 * or NewDeclNotFound and branch on IsDeclFound, IsDeclNotFound or Tag. Equality, hashing and
 * ordering are all structural: the case is checked first, then the payload fields in declaration
 * order. The nested proxy classes only shape what a debugger shows.
 */
using Microsoft.FSharp.Core;
using System;
using System.Collections;

namespace Garviro.CC
{
	[System.Serializable]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	[System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
	[CompilationMapping(SourceConstructFlags.SumType)]
	public abstract class TFindDeclResult : System.IEquatable<TFindDeclResult>, IStructuralEquatable, IComparable<TFindDeclResult>, IComparable, IStructuralComparable
	{
		/// <summary>
		/// Internal so no type outside this assembly can derive from it; the only cases shown here
		/// are the two nested classes.
		/// </summary>
		internal TFindDeclResult() { }
		/// <summary>
		/// Stores its arguments without checking them; comparison, hashing and Equals(object,
		/// IEqualityComparer) read the pair's elements directly, so they need it non-null.
		/// </summary>
		[CompilationMapping(SourceConstructFlags.UnionCase, 0)]
		public static TFindDeclResult NewDeclFound(System.Tuple<int, int> item1, string item2) { return new DeclFound(item1, item2); }

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public bool IsDeclFound
		{
			get
			{
				return (this is DeclFound);
			}
		}

		[CompilationMapping(SourceConstructFlags.UnionCase, 1)]
		public static TFindDeclResult NewDeclNotFound(TFindDeclFailureReason item) { return new DeclNotFound(item); }

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public bool IsDeclNotFound
		{
			get
			{
				return (this is DeclNotFound);
			}
		}
		/// <summary>
		/// DeclFound is 0 and DeclNotFound is 1; CompareTo relies on the same numbering when the
		/// cases differ.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public int Tag
		{
			get
			{
				return
					this is DeclNotFound ? 1 :
					0;
			}
		}
		/// <summary>
		/// Backs the DebuggerDisplay attributes by formatting the value with F# structured "%A"
		/// printing.
		/// </summary>
		internal object __DebugDisplay()
		{
			return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<TFindDeclResult, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
		}
		/// <summary>
		/// Orders by case first, then the pair element by element, then the string.
		/// </summary>
		public int CompareTo(TFindDeclResult obj)
		{
			if (this == null) { return (obj == null) ? 0 : -1; }
			if (obj == null) { return 1; }
			int index1 = (this is DeclNotFound) ? 1 : 0;
			int num = (obj is DeclNotFound) ? 1 : 0;
			// With different cases the result is index1 - num, so every DeclFound sorts before
			// every DeclNotFound.
			if (index1 == num)
			{
				if (this is DeclFound)
				{
					DeclFound declFound1 = (DeclFound)this;
					DeclFound declFound2 = (DeclFound)obj;
					Tuple<int, int> tuple1 = declFound1.item1;
					Tuple<int, int> tuple2 = declFound2.item1;
					int num2 = tuple1.Item1;
					int num3 = tuple1.Item2;
					int num4 = tuple2.Item1;
					int num5 = tuple2.Item2;
					// For pairs (3,5) and (3,7), num6 is 0 because the first elements match, and
					// num7 becomes -1 because 5 < 7.
					int num6 = num2 >= num4 ? (num2 == num4 ? 0 : 1) : -1;
					int num7;
					if (num6 != 0)
					{
						num7 = num6;
					}
					else
					{
						num7 = num3 >= num5 ? (num3 == num5 ? 0 : 1) : -1;
					}
					if (num7 != 0) { return num7; }
					// The string is reached only when both pair elements tie; ordinal comparison
					// is culture-independent and sorts null first.
					return string.CompareOrdinal(declFound1.item2, declFound2.item2);
				}
				TFindDeclResult.DeclNotFound declNotFound1 = (DeclNotFound)this;
				DeclNotFound declNotFound2 = (DeclNotFound)obj;
				// The failure reasons are ordered with F# generic comparison rather than the
				// caller's comparer.
				return declNotFound1.item.CompareTo(declNotFound2.item, LanguagePrimitives.GenericComparer);
			}
			else { return index1 - num; }
		}
		/// <summary>
		/// Throws InvalidCastException for a non-null object of another type; a null argument casts
		/// to null and compares as greater (1).
		/// </summary>
		public int CompareTo(object obj) { return CompareTo((TFindDeclResult)obj); }
		/// <summary>
		/// Same ordering as CompareTo(TFindDeclResult), except that the supplied comparer is passed
		/// on to the failure reason.
		/// </summary>
		public int CompareTo(object obj, IComparer comp)
		{
			TFindDeclResult declResult = (TFindDeclResult)obj;
			if (this == null) { return (declResult == null) ? 0 : -1; }
			if (declResult == null) { return 1; }
			int index1 = (this is DeclNotFound) ? 1 : 0;
			int num = (declResult is DeclNotFound) ? 1 : 0;
			if (index1 == num)
			{
				if (this is DeclFound)
				{
					DeclFound declFound1 = (DeclFound)this;
					DeclFound declFound2 = (DeclFound)declResult;
					Tuple<int, int> tuple1 = declFound1.item1;
					Tuple<int, int> tuple2 = declFound2.item1;
					int num2 = tuple1.Item1;
					int num3 = tuple1.Item2;
					int num4 = tuple2.Item1;
					int num5 = tuple2.Item2;
					int num6 = num2 < num4 ? -1 : (num2 > num4 ? 1 : 0);
					int num7;
					if (num6 != 0)
					{
						num7 = num6;
					}
					else
					{
						num7 = num3 < num5 ? -1 : (num3 > num5 ? 1 : 0);
					}
					if (num7 != 0) { return num7; }
					return string.CompareOrdinal(declFound1.item2, declFound2.item2);
				}
				TFindDeclResult.DeclNotFound declNotFound1 = (DeclNotFound)this;
				DeclNotFound declNotFound2 = (DeclNotFound)declResult;
				return declNotFound1.item.CompareTo(declNotFound2.item, comp);
			}
			else { return index1 - num; }
		}
		/// <summary>
		/// Mixes a fixed seed, the case number and the payload, with shift-and-add steps; comp
		/// reaches only the failure reason.
		/// </summary>
		public int GetHashCode(IEqualityComparer comp)
		{
			if (this != null)
			{
				int num1;
				if (this is DeclFound)
				{
					TFindDeclResult.DeclFound declFound = (DeclFound)this;
					num1 = 0;
					int num2 = -1640531527;
					object obj1 = declFound.item2;
					int num3;
					if (obj1 != null)
					{
						num3 = obj1.GetHashCode();
					}
					else
					{
						num3 = 0;
					}
					// For DeclFound num1 is 0, so (num1 << 6) + (num1 >> 2) adds nothing and only
					// the seed and the string hash count.
					int num4 = num2 + (num3 + ((num1 << 6) + (num1 >> 2)));
					int num5 = -1640531527;
					Tuple<int, int> tuple = declFound.item1;
					int num6 = tuple.Item1;
					int num7 = tuple.Item2;
					// Addition binds tighter than ^, so the pair (2,3) gives ((2 << 5) + 2) ^ 3 =
					// 66 ^ 3 = 65 before the earlier hash is folded in.
					int num9 = num5 + (((num6 << 5) + num6 ^ num7) + ((num4 << 6) + (num4 >> 2)));
					return num9;
				}
				DeclNotFound declNotFound = (DeclNotFound)this;
				num1 = 1;
				// For DeclNotFound num1 is 1, which adds (1 << 6) + (1 >> 2) = 64 to the reason's
				// hash.
				int i = -1640531527 + (declNotFound.item.GetHashCode(comp) + ((num1 << 6) + (num1 >> 2)));
				return i;
			}
			return 0;
		}
		/// <summary>
		/// Routes through the F# generic equality comparer, so it agrees with Equals on the same
		/// fields.
		/// </summary>
		public sealed override int GetHashCode() { return GetHashCode(LanguagePrimitives.GenericEqualityComparer); }
		/// <summary>
		/// Returns false when obj is not a TFindDeclResult or is the other case; otherwise it
		/// compares the payloads field by field.
		/// </summary>
		public bool Equals(object obj, IEqualityComparer comp)
		{
			if (this != null)
			{
				TFindDeclResult obj1 = obj as TFindDeclResult;
				if (obj1 != null)
				{
					int index1 = (this is DeclNotFound) ? 1 : 0;
					int num = (obj1 is DeclNotFound) ? 1 : 0;
					if (index1 == num)
					{
						if (this is DeclFound)
						{
							DeclFound declFound1 = (DeclFound)this;
							DeclFound declFound2 = (DeclFound)obj1;
							Tuple<int, int> tuple1 = declFound1.item1;
							Tuple<int, int> tuple2 = declFound2.item1;
							int num2 = tuple1.Item1;
							int num3 = tuple1.Item2;
							int num4 = tuple2.Item1;
							int num5 = tuple2.Item2;
							if (num2 == num4 && num3 == num5)
							{
								// string.Equals compares ordinally and treats two nulls as equal,
								// which matches the null-to-0 rule in the hash.
								return string.Equals(declFound1.item2, declFound2.item2);
							}
							else { return false; }
						}
						TFindDeclResult.DeclNotFound declNotFound1 = (DeclNotFound)this;
						DeclNotFound declNotFound2 = (DeclNotFound)obj1;
						return declNotFound1.item.Equals(declNotFound2.item, comp);
					}
					else { return false; }
				}
				else { return false; }
			}
			else { return obj == null; }
		}
		/// <summary>
		/// Same rules as Equals(object, IEqualityComparer), except that the pair is compared by F#
		/// structural equality as a whole.
		/// </summary>
		public bool Equals(TFindDeclResult obj)
		{
			if (this != null)
			{
				if (obj != null)
				{
					int num1 = (this is DeclNotFound) ? 1 : 0;
					int num = (obj is DeclNotFound) ? 1 : 0;
					if (num1 == num)
					{
						if (this is DeclFound)
						{
							DeclFound declFound1 = (DeclFound)this;
							DeclFound declFound2 = (DeclFound)obj;
							Tuple<int, int> tuple1 = declFound1.item1;
							Tuple<int, int> tuple2 = declFound2.item1;
							if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Tuple<int, int>>(tuple1, tuple2))
							{
								return string.Equals(declFound1.item2, declFound2.item2);
							}
							else { return false; }
						}
						TFindDeclResult.DeclNotFound declNotFound1 = (DeclNotFound)this;
						DeclNotFound declNotFound2 = (DeclNotFound)obj;
						return declNotFound1.item.Equals(declNotFound2.item);
					}
					else { return false; }
				}
				else { return false; }
			}
			else { return obj == null; }
		}
		/// <summary>
		/// A null or a value of another type yields false before the typed Equals runs.
		/// </summary>
		public sealed override bool Equals(object obj)
		{
			TFindDeclResult declResult = obj as TFindDeclResult;
			return declResult != null && this.Equals(declResult);
		}
		/// <summary>
		/// Found case: item1 is the pair of ints and item2 is the string, both fixed at
		/// construction and exposed as Item1 and Item2.
		/// </summary>
		[System.Serializable]
		[System.Diagnostics.DebuggerTypeProxy(typeof(DeclFoundDebugTypeProxy))]
		[System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
		public class DeclFound : TFindDeclResult
		{
			[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
			internal readonly System.Tuple<int, int> item1;
			[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
			internal readonly string item2;
			internal DeclFound(System.Tuple<int, int> item1, string item2)
			{
				this.item1 = item1;
				this.item2 = item2;
			}
			[CompilationMapping(SourceConstructFlags.Field, 0, 0)]
			public System.Tuple<int, int> Item1
			{
				get
				{
					return item1;
				}
			}
			[CompilationMapping(SourceConstructFlags.Field, 0, 1)]
			public string Item2
			{
				get
				{
					return item2;
				}
			}
		}
		/// <summary>
		/// Not-found case, carrying only the failure reason, exposed as Item.
		/// </summary>
		[System.Serializable]
		[System.Diagnostics.DebuggerTypeProxy(typeof(DeclNotFoundDebugTypeProxy))]
		[System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
		public class DeclNotFound : TFindDeclResult
		{
			[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
			internal readonly TFindDeclFailureReason item;
			internal DeclNotFound(TFindDeclFailureReason item) { this.item = item; }
			[CompilationMapping(SourceConstructFlags.Field, 1, 0)]
			public TFindDeclFailureReason Item
			{
				get
				{
					return item;
				}
			}
		}
		/// <summary>
		/// Installed as DebuggerTypeProxy so a debugger lists Item1 and Item2 in place of the
		/// hidden raw fields.
		/// </summary>
		internal class DeclFoundDebugTypeProxy
		{
			[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
			internal TFindDeclResult.DeclFound _obj;
			public DeclFoundDebugTypeProxy(TFindDeclResult.DeclFound obj) { _obj = obj; }
			[CompilationMapping(SourceConstructFlags.Field, 0, 0)]
			public System.Tuple<int, int> Item1
			{
				get
				{
					return _obj.item1;
				}
			}
			[CompilationMapping(SourceConstructFlags.Field, 0, 1)]
			public string Item2
			{
				get
				{
					return _obj.item2;
				}
			}
		}
		/// <summary>
		/// Installed as DebuggerTypeProxy so a debugger lists Item in place of the hidden raw
		/// field.
		/// </summary>
		internal class DeclNotFoundDebugTypeProxy
		{
			[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
			internal TFindDeclResult.DeclNotFound _obj;
			public DeclNotFoundDebugTypeProxy(TFindDeclResult.DeclNotFound obj) { _obj = obj; }
			[CompilationMapping(SourceConstructFlags.Field, 1, 0)]
			public TFindDeclFailureReason Item
			{
				get
				{
					return _obj.item;
				}
			}
		}
	}
}
