/*
 * Two-case union for C# callers: a Success carrying a value, or a Failed carrying a message
 * string. Values are created only through NewSuccess and NewFailed, because both subclass
 * constructors are internal. Tag numbers the cases, Success 0 and Failed 1. Every comparison,
 * equality and hash method checks the case before looking at the payload. Success payloads go
 * through F# generic comparison, equality and hashing, while Failed messages use ordinal string
 * rules.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
	//result = a result defined by execution of expression which is only "Success" or "Failed"
	//result is like option, but it is for arbitrary databinding, not just executing parsing
	[Serializable]
	public abstract class Result<ValType> : IEquatable<Result<ValType>>, IStructuralEquatable, IComparable<Result<ValType>>, IComparable, IStructuralComparable
	{
		internal Result()
		{
		}
		public static Result<ValType> NewSuccess(ValType item)
		{
			return new Success(item);
		}
		public static Result<ValType> NewFailed(string item)
		{
			return new Failed(item);
		}
		public bool IsSuccess { get { return this is Success; } }
		public bool IsFailed { get { return this is Failed; } }
		public int Tag { get { return this is Failed ? 1 : 0; } }
		#region IStructural Comparable Equatable
		public int CompareTo(Result<ValType> obj)
		{
			return this.CompareTo(obj, LanguagePrimitives.GenericComparer);
		}
		public int CompareTo(object obj)
		{
			return this.CompareTo((Result<ValType>)obj);
		}
		public int CompareTo(object obj, IComparer comp)
		{
			var newObj = ((Result<ValType>)obj);
			if (this == null) { return newObj == null ? 0 : -1; }
			if (newObj == null) { return 1; }
			//case
			int thisTag = this.Tag;
			int objTag = newObj.Tag;
			// When the cases differ, the tag difference is the result, so a Success compared with
			// a Failed gives 0 - 1 = -1 and sorts first.
			if (thisTag != objTag) { return thisTag - objTag; }
			//item
			var success = this as Success;
			if (success != null)
			{
				return LanguagePrimitives.GenericComparisonWithComparer(comp, success.item, ((Success)newObj).item);
			}
			return string.CompareOrdinal(((Failed)this).item, ((Failed)newObj).item);
		}
		public int GetHashCode(IEqualityComparer comp)
		{
			if (this == null) { return 0; }
			var success = this as Success;
			if (success != null)
			{
				var num = 0;
				// num starts at 0, so the shift term adds nothing and the hash is -1640531527 plus
				// the item's hash, wrapping on overflow in the default unchecked context.
				num = -1640531527 + LanguagePrimitives.GenericHashWithComparer(comp, success.item) + ((num << 6) + (num >> 2));
				return num;
			}
			else
			{
				var errorMessage = ((Failed)this).item;
				var num = 1;
				// Here num starts at 1, which adds (1 << 6) + (1 >> 2) = 64. A Failed with a null
				// message therefore hashes to -1640531527 + 0 + 64 = -1640531463, unlike a Success
				// whose item hashes to 0.
				num = -1640531527 + ((errorMessage == null) ? 0 : errorMessage.GetHashCode()) + ((num << 6) + (num >> 2));
				return num;
			}
		}
		public sealed override int GetHashCode()
		{
			return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
		}
		public bool Equals(object obj, IEqualityComparer comp)
		{
			if (this == null) { return !(obj != null); }
			var newObj = (obj as Result<ValType>);
			if (newObj == null) { return false; }
			if (this.Tag != newObj.Tag) { return false; }
			var success = this as Success;
			if (success != null)
			{
				return LanguagePrimitives.GenericEqualityWithComparer(comp, success.item, ((Success)newObj).item);
			}
			// Failed messages compare with ordinal string equality, where null equals only null.
			return string.Equals(((Failed)this).item, ((Failed)newObj).item);
		}
		public bool Equals(Result<ValType> obj)
		{
			if (this == null) { return !(obj != null); }
			if (obj == null) { return false; }
			if (this.Tag != obj.Tag) { return false; }
			var success = this as Success;
			if (success != null)
			{
				// Unlike the comparer overload, this path uses F#'s equivalence-relation generic
				// equality for the value.
				return LanguagePrimitives.GenericEqualityER(success.item, ((Success)obj).item);
			}
			return string.Equals(((Failed)this).item, ((Failed)obj).item);
		}
		public sealed override bool Equals(object obj)
		{
			var item1 = (obj as Result<ValType>);
			// Any object that is not a Result of the same ValType, including null, is unequal.
			return (item1 != null && this.Equals(item1));
		}
		#endregion
		[Serializable]
		public class Success : Result<ValType>
		{
			internal readonly ValType item;
			public ValType Item { get { return this.item; } }
			internal Success(ValType item)
			{
				this.item = item;
			}
		}
		[Serializable]
		public class Failed : Result<ValType>
		{
			internal readonly string item;
			public string Item { get { return this.item; } }
			internal Failed(string item)
			{
				this.item = item;
			}
		}
	}
}
