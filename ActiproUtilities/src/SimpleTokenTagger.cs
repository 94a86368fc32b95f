using System;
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
	/// <summary>A simple custom <see cref="TokenTagger" />.</summary>
	public class SimpleTokenTagger : TokenTagger {
		/// <summary>
		/// Classification is delegated entirely to this function, so one tagger class serves any
		/// token colouring scheme without a subclass per language.
		/// </summary>
		private Func<IToken, IClassificationType>	_classifier;

		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleTokenTagger"/> class.
		/// </summary>
		/// <param name="document">The <see cref="ICodeDocument"/> with which this tagger is associated.</param>
		/// <param name="classifier">A function which can classify tokens.</param>
		public SimpleTokenTagger(ICodeDocument document, Func<IToken, IClassificationType> classifier)
			: base(document) {
			// A null classifier is not rejected here; it only fails, with a
			// NullReferenceException, when the first token is classified.
			_classifier = classifier;
		}

		/// <summary>Performs semantic classification for the specified <see cref="IToken"/>.</summary>
		/// <param name="token">The <see cref="IToken"/> to classify.</param>
		/// <returns>The semantic <see cref="IClassificationType" /> for the specified <see cref="IToken"/>, or <c>null</c> if not handled.</returns>
		/// <remarks>Returning <c>null</c> allows derived classes to run before/after the super-class implementation.</remarks>
		public override IClassificationType ClassifyToken(IToken token) {
			// Whatever the function returns is passed straight through, including null, which per
			// the remarks above leaves the token unhandled by this tagger.
			return _classifier(token);
		}
	}
}
