using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using System.Windows;
using ActiproSoftware.Windows.Media;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;

namespace ActiproUtilities {
	/// <summary>An implementation of <see cref="IntraTextSpacerCollectionTagger" />.</summary>
	public class IntraTextSpacerCollectionTaggerA : IntraTextSpacerCollectionTagger {
		/// <summary>
		/// Initializes a new instance of the <see cref="IntraTextSpacerCollectionTaggerA"/> class.
		/// </summary>
		/// <param name="document">The <see cref="ICodeDocument"/> with which this tagger is associated.</param>
		public IntraTextSpacerCollectionTaggerA(ICodeDocument document)
			: base("IntraTextSpacerCollectionTaggerA", document) { }
	}
}
