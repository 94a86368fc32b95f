using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using System.Collections;
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using System.Windows;
using ActiproSoftware.Windows.Media;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;

namespace ActiproUtilities {
	/// <summary>A simple custom <see cref="CollectionTagger{TTag}" /> implementation for <see cref="IIntraTextSpacerTag" /> objects.</summary>
	/// <remarks>
	/// This class must be inherited by other classes which implement the usage of the tags the tagger produces.
	/// This is a base that is used to prevent the need for generic variance support.
	/// </remarks>
	public class IntraTextSpacerCollectionTagger : CollectionTagger<IIntraTextSpacerTag>, ITagger<IClassificationTag> {
		/// <summary>
		/// Initializes a new instance of the <see cref="IntraTextSpacerCollectionTagger"/> class.
		/// </summary>
		/// <param name="key">The specific identifying key for the current instance of this object type.</param>
		/// <param name="document">The <see cref="ICodeDocument"/> with which this tagger is associated.</param>
		/// <remarks>This base class prevents taggers of this type from obtaining the global singleton instances.</remarks>
		public IntraTextSpacerCollectionTagger(string key, ICodeDocument document)
			: base(key, null, document, true) {
		}

		/// <summary>Gets the <see cref="TagSnapshotRange{TTag}" /> instances intersecting the specified <see cref="NormalizedTextSnapshotRangeCollection" />.</summary>
		/// <param name="snapshotRanges">The <see cref="NormalizedTextSnapshotRangeCollection" />.</param>
		/// <param name="parameter">An optional parameter.</param>
		/// <returns>
		/// A collection of <see cref="IClassificationTag" /> ranges.
		/// </returns>
		IEnumerable<TagSnapshotRange<IClassificationTag>> ITagger<IClassificationTag>.GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter) {
			// Every tag added to this collection must also implement IClassificationTag, because
			// the explicit cast below throws InvalidCastException otherwise. Because this is an
			// iterator, the base lookup runs only when the caller enumerates the result, not when
			// GetTags is called. The range is reused unchanged and only the tag type is
			// re-labelled, so spacer and classification views of the same tag always cover
			// identical text. Being an explicit interface member, this is reached only through an
			// ITagger<IClassificationTag> reference.
			foreach (TagSnapshotRange<IIntraTextSpacerTag> snapshotRange in base.GetTags(snapshotRanges, parameter))
                yield return new TagSnapshotRange<IClassificationTag>(snapshotRange.SnapshotRange, (IClassificationTag)snapshotRange.Tag);
		}

		/// <summary>Raises the <see cref="E:TagsChanged" /> event.</summary>
		/// <param name="e">The <see cref="TagsChangedEventArgs" /> instance containing the event data.</param>
		public void RaiseTagsChanged(TagsChangedEventArgs e) {
			// OnTagsChanged is protected, so this public wrapper lets code that edits the tag
			// collection from outside tell listeners which ranges need refreshing.
			base.OnTagsChanged(e);
		}
	}
}
