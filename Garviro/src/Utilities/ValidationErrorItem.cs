/*
 * Immutable pair of strings describing one validation failure: the display name of the field that
 * received the value, and the error text. Ordering and equality both check the field name first
 * and then the message, using ordinal string rules. As a result, items sort by field and then by
 * message, and two items are equal only when both strings match exactly. Hashing mixes both
 * strings so that it stays consistent with that equality.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;
using Garviro.Utilities;

namespace Garviro.Utilities
{
	//contents of each validation error
	[Serializable]
	public sealed class ValidationErrorItem : IStructuralEquatable, IComparable, IComparable<ValidationErrorItem>, IEquatable<ValidationErrorItem>, IStructuralComparable
	{
		public string SourceFieldDisplayName { get; private set; }//valueを渡されているフィールドのname
		public string ErrorContent { get; private set; }//エラーの内容(「null・emptyを渡せません」等)
		/// <summary>
		/// Either argument may be null. Ordinal comparison puts a null string before any non-null
		/// one, equality treats two nulls as equal, and hashing counts null as 0.
		/// </summary>
		public ValidationErrorItem(string sourceFieldDisplayName, string errorContent)
		{
			SourceFieldDisplayName = sourceFieldDisplayName;
			ErrorContent = errorContent;
		}
		#region IStructural Comparable Equatable
		public int CompareTo(ValidationErrorItem obj)
		{
			if (this == null) { return obj == null ? 0 : -1; }
			if (obj == null) { return 1; }
			//item1
			int n = string.CompareOrdinal(this.SourceFieldDisplayName, obj.SourceFieldDisplayName);
			if (n < 0) { return n; }
			if (n > 0) { return n; }
			//item2
			return string.CompareOrdinal(this.ErrorContent, obj.ErrorContent);
		}
		public int CompareTo(object obj)
		{
			return this.CompareTo((ValidationErrorItem)obj);
		}
		public int CompareTo(object obj, IComparer comp)
		{
			var newObj = ((ValidationErrorItem)obj);
			if (this == null) { return obj == null ? 0 : -1; }
			if (newObj == null) { return 1; }
			//SourceFieldDisplayName
			var n = string.CompareOrdinal(this.SourceFieldDisplayName, newObj.SourceFieldDisplayName);
			if (n < 0) { return n; }
			if (n > 0) { return n; }
			//ErrorContent
			return string.CompareOrdinal(this.ErrorContent, newObj.ErrorContent);
		}
		public int GetHashCode(IEqualityComparer comp)
		{
			if (this == null) { return 0; }
			var num = 0;
			// ErrorContent is mixed in first and SourceFieldDisplayName second. Each step adds
			// -1640531527, the string's hash and a shift of the previous num. With both strings
			// null, the first step yields -1640531527, which the second step then shifts into the
			// final value.
			num = -1640531527 + ((this.ErrorContent == null) ? 0 : this.ErrorContent.GetHashCode()) + ((num << 6) + (num >> 2));
			num = -1640531527 + ((this.SourceFieldDisplayName == null) ? 0 : this.SourceFieldDisplayName.GetHashCode()) + ((num << 6) + (num >> 2));
			return num;
		}
		public override int GetHashCode()
		{
			// Stays consistent with Equals, because equal items have equal strings and so equal
			// string hashes.
			return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
		}
		public bool Equals(object obj, IEqualityComparer comp)
		{
			if (this == null) { return !(obj != null); }
			var newObj = (obj as ValidationErrorItem);
			if (newObj == null) { return false; }
			if (string.Equals(this.SourceFieldDisplayName, newObj.SourceFieldDisplayName))
			{
				return string.Equals(this.ErrorContent, newObj.ErrorContent);
			}
			return false;
		}
		public bool Equals(ValidationErrorItem obj)
		{
			if (this == null) { return !(obj != null); }
			if (obj == null) { return false; }
			// Both strings must match under ordinal equality for the items to be equal.
			if (string.Equals(this.SourceFieldDisplayName, obj.SourceFieldDisplayName))
			{
				return string.Equals(this.ErrorContent, obj.ErrorContent);
			}
			return false;
		}
		public override bool Equals(object obj)
		{
			var item1 = (obj as ValidationErrorItem);
			return (item1 != null && this.Equals(item1));
		}
		#endregion
	}
}
