using System;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;

namespace Garviro.CC.Adornments
{
  /// <summary>
  /// A note kept beside the text: it reserves Size in the line and tints its range with the
  /// accepted, pending or rejected classification.
  /// </summary>
  [Serializable]
  public class IntraTextNoteTag : IIntraTextSpacerTag, IClassificationTag
  {
    internal static IClassificationType noteAcceptedClassificationType;
    internal static IClassificationType notePendingClassificationType;
    internal static IClassificationType noteRejectedClassificationType;

    public double Baseline { get; set; }
    public Size Size { get; set; }
    public object Key { get; set; }
    public IClassificationType ClassificationType { get; set; }
  }

  [Serializable]
  public class IntraTextNoteAdornmentManager : IntraTextAdornmentManagerBase<IEditorView, IntraTextNoteTag>
  {
    internal static AdornmentLayerDefinition layerDefinition;

    public IntraTextNoteAdornmentManager(IEditorView view) : base(view, layerDefinition)
    {
    }

    public static AdornmentLayerDefinition LayerDefinition
    {
      get { return layerDefinition; }
    }

    /// <summary>Places a box of the tag's size in the space the tag reserves.</summary>
    public override void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<IntraTextNoteTag> tagRange, TextBounds bounds)
    {
      var element = new Border { Width = tagRange.Tag.Size.Width, Height = tagRange.Tag.Size.Height };
      this.AdornmentLayer.AddAdornment(element, new Point(Math.Round(bounds.Left), bounds.Top), tagRange.Tag.Key, null);
    }
  }
}
