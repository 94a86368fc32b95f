/*
 * Defines spacer tags that reserve space inside a line and can carry an optional WPF element, and
 * an adornment manager that draws those elements below the text. NotebookSyntaxLanguage registers
 * two services: a per-document provider for the spacer tagger, and the adornment manager. UITagger
 * returns a document's spacer tagger so callers can add tags to it. The two context classes wrap a
 * text range or a line index and compare by that value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using Microsoft.FSharp.Core;

namespace Garviro.CC
{
  //
  // Spacers appear "in-line" on a row given a certain position, adding vertical space just as any # of new lines without seperating text. 
  //

  [Serializable()]
  public class IntraTextCustomTag : IIntraTextSpacerTag
  {
    public double Baseline { get; set; }
    public Size Size { get; set; }
    public object Key { get; set; }
    /// <summary>
    /// An F# option in which None shows up as null, so a tag may reserve space without drawing
    /// anything.
    /// </summary>
    public FSharpOption<UIElement> UI { get; set; }

    /// <summary>
    /// The explicit interface members forward to the settable properties, so the editor reads
    /// whatever values were last assigned.
    /// </summary>
    double IIntraTextSpacerTag.Baseline
    {
      get
      {
        return this.Baseline;
      }
    }

    Size IIntraTextSpacerTag.Size
    {
      get
      {
        return this.Size;
      }
    }
    object IIntraTextSpacerTag.Key
    {
      get
      {
        return this.Key;
      }
    }
  }

  [Serializable()]
  public class IntraTextCustomAdornmentManager : IntraTextAdornmentManagerBase<IEditorView, IntraTextCustomTag>
  {
    /// <summary>
    /// One static layer definition is shared by every manager instance and places adornments below
    /// the text.
    /// </summary>
    internal static AdornmentLayerDefinition layerDefinition = new AdornmentLayerDefinition("IntraTextCustomAdornmentLayer", AdornmentLayerOrder.BelowText);

    public IntraTextCustomAdornmentManager(IEditorView view) : base(view, layerDefinition)
    {
    }

    public static AdornmentLayerDefinition LayerDefinition
    {
      get
      {
        return layerDefinition;
      }
    }

    public override void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<IntraTextCustomTag> tagRange, TextBounds bounds)
    {
      // Tags whose UI is None (null) keep their spacing but add no adornment.
      if (tagRange.Tag.UI != null)
      {
        UIElement element = tagRange.Tag.UI.Value;

        // The element is centred vertically in the bounds and nudged one pixel right. For example,
        // Left 10.4, Top 20, Height 30 and a tag height of 10 give x = 10 + 1 = 11 and y =
        // round(20 + 10) = 30.
        Point pt = new Point(Math.Round(bounds.Left) + 1, Math.Round(bounds.Top + (bounds.Height - tagRange.Tag.Size.Height) / 2));

        // The tag's Key is passed along with the element.
        this.AdornmentLayer.AddAdornment(element, pt, tagRange.Tag.Key, null);
      }
    }

    protected override void OnClosed()
    {
      // Placed elements are removed from the layer before the base close logic runs.
      this.AdornmentLayer.RemoveAllAdornments();

      base.OnClosed();
    }
  }

  //
  // Tagger Helpers
  // 

  [Serializable()]
  public class NotebookSyntaxLanguage : SyntaxLanguage
  {
    internal CodeDocumentTaggerProvider<IntraTextSpacerCustomTagger> adornerTaggerProvider;

    public NotebookSyntaxLanguage() : base("Notebook")
    {
      adornerTaggerProvider = new CodeDocumentTaggerProvider<IntraTextSpacerCustomTagger>();
      // Registering the provider as a language service lets documents that use this language
      // obtain the spacer tagger.
      RegisterService(adornerTaggerProvider);
      RegisterService(new AdornmentManagerProvider<IntraTextCustomAdornmentManager>("IntraTextCustom"));
    }

    public IntraTextSpacerCustomTagger UITagger(ICodeDocument doc)
    {

      // The cast holds because the provider's type argument is IntraTextSpacerCustomTagger.
      return (IntraTextSpacerCustomTagger)adornerTaggerProvider.GetTagger<IIntraTextSpacerTag>(doc);
    }
  }

  /// <summary>The spacer tags of a notebook document.</summary>
  [Serializable()]
  public class IntraTextSpacerCustomTagger : ActiproUtilities.IntraTextSpacerCollectionTagger
  {
    public IntraTextSpacerCustomTagger(ICodeDocument document) : base("IntraTextSpacerCustomTagger", document)
    {
    }
  }

  [Serializable()]
  public partial class TextRangeContext
  {
    public TextRangeContext(ActiproSoftware.Text.TextRange range)
    {
      this.range = range;
    }

    public ActiproSoftware.Text.TextRange Range
    {
      get { return range; }
    }

    // Methods  

    public override bool Equals(object o)
    {

      TextRangeContext context = o as TextRangeContext;

      if (context != null)
      {
        // Equality defers to TextRange.Equals. A null argument or an argument of any other type
        // gives false.
        return context.Range.Equals(range);
      }

      return false;
    }

    public override int GetHashCode()
    {

      // The hash comes from the same range, which keeps it consistent with Equals.
      return range.GetHashCode();
    }

    internal ActiproSoftware.Text.TextRange range;
  }




  [Serializable()]
  public partial class LineNumberMarginContext
  {
    public LineNumberMarginContext(int lineIndex)
    {
      this.lineIndex = lineIndex;
    }

    public int LineIndex
    {
      get { return lineIndex; }
    }

    // Methods  

    public override bool Equals(object o)
    {

      LineNumberMarginContext context = o as LineNumberMarginContext;

      if (context != null)
      {
        // Two contexts are equal exactly when their line indexes match. Anything else gives false.
        return context.LineIndex.Equals(lineIndex);
      }

      return false;
    }

    public override int GetHashCode()
    {

      // Hashing the index keeps equal contexts in the same hash bucket.
      return lineIndex.GetHashCode();
    }

    internal int lineIndex;

  }




}
