// Stand-in for Actipro SyntaxEditor for WPF: the editor members the code editor's panes use
// (its text, selection, scrolling). Nothing is drawn; the text lives in the editor's document.
using System;
using ActiproSoftware.Text;

namespace ActiproSoftware.Windows.Controls.SyntaxEditor {
  public partial class SyntaxEditor {
    public string Text { get { return Document.CurrentSnapshot.Text; } set { Document.SetText(value); } }
    public event EventHandler<EditorViewSelectionEventArgs> ViewSelectionChanged;
  }

  public enum VerticalDirection { Up, Down }

  public interface ITextViewSelection {
    bool IsZeroLength { get; }
    TextPosition CaretPosition { get; set; }
    void MoveDown();
  }

  public interface IEditorViewScroller { void ScrollLineToVisibleTop(int lineIndex); }
}
