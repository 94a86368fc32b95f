// Stand-in for Actipro SyntaxEditor for WPF (ActiproSoftware.Windows.Controls.SyntaxEditor and its
// Adornments, Highlighting, IntelliPrompt, Margins and Outlining parts, ActiproSoftware.Windows.Media):
// the types and members the code uses. The editor's text, sessions, layers and registries keep plain state;
// nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins;

namespace ActiproSoftware.Windows.Controls.SyntaxEditor {
  public interface IEditorDocument : ICodeDocument { bool IsModified { get; set; } }
  public class EditorDocument : CodeDocument, IEditorDocument {
    public EditorDocument() { TextChanged += (sender, e) => IsModified = true; }
    public bool IsModified { get; set; }
  }

  /// <summary>The editor control: its text lives in its document.</summary>
  public class SyntaxEditor : System.Windows.Controls.Control {
    public IEditorDocument Document { get; set; } = new EditorDocument();
    public IEditorView ActiveView { get; set; }
    public IntelliPromptManager IntelliPrompt { get; } = new IntelliPromptManager();
    public string Text { get { return Document.CurrentSnapshot.Text; } set { Document.SetText(value); } }
    /// <summary>
    /// Nothing in this stub raises these three events, unlike Actipro's control, which raises them
    /// when the document's language or text, or a view's selection, changes.
    /// </summary>
    public event EventHandler<EditorDocumentLanguageChangedEventArgs> DocumentLanguageChanged;
    public event EventHandler<EditorSnapshotChangedEventArgs> DocumentTextChanged;
    public event EventHandler<EditorViewSelectionEventArgs> ViewSelectionChanged;
  }

  public enum VerticalDirection { Up, Down }

  public interface ITextViewSelection {
    bool IsZeroLength { get; }
    TextPosition CaretPosition { get; set; }
    void MoveDown();
  }

  public interface IEditorViewScroller { void ScrollLineToVisibleTop(int lineIndex); }

  public interface ITextViewLine {
    Rect Bounds { get; }
    TextPosition StartPosition { get; }
    TextBounds GetCharacterBounds(int offset);
  }
  public interface IEditorViewLine : ITextViewLine { }

  public interface ITextView {
    ITextSnapshot CurrentSnapshot { get; }
    object VisualElement { get; }
    Rect TransformFromTextArea(Rect rect);
    event EventHandler<TextViewTextAreaLayoutEventArgs> TextAreaLayout;
  }

  public interface IEditorView : ITextView {
    SyntaxEditor SyntaxEditor { get; }
    ITextSnapshotReader GetReader();
    EditorViewMarginCollection Margins { get; }
    IEditorViewLine GetViewLine(TextPosition position);
    event EventHandler<EditorViewSelectionEventArgs> SelectionChanged;
    ITextViewSelection Selection { get; }
    string SelectedText { get; }
    IList<ITextViewLine> VisibleViewLines { get; }
    IEditorViewScroller Scroller { get; }
  }

  public class TextViewTextAreaLayoutEventArgs : EventArgs { public ITextView View { get; set; } }
  public class EditorViewSelectionEventArgs : EventArgs { public IEditorView View { get; set; } }
  public class EditorDocumentLanguageChangedEventArgs : EventArgs { }
  public class EditorSnapshotChangedEventArgs : EventArgs {
    public string TypedText { get; set; }
    public ITextChange TextChange { get; set; }
    public ITextSnapshot OldSnapshot { get; set; }
    public bool Handled { get; set; }
  }

  public interface IEditorViewSelectionChangeEventSink { void NotifySelectionChanged(IEditorView view, EditorViewSelectionEventArgs e); }
  public interface IEditorDocumentTextChangeEventSink { void NotifyDocumentTextChanged(SyntaxEditor editor, EditorSnapshotChangedEventArgs e); }

  public static class EditorCommands {
    public static RoutedUICommand ScrollUp { get; } = new RoutedUICommand("Scroll Up", "ScrollUp", typeof(EditorCommands));
    public static RoutedUICommand ScrollDown { get; } = new RoutedUICommand("Scroll Down", "ScrollDown", typeof(EditorCommands));
    public static RoutedUICommand Indent { get; } = new RoutedUICommand("Indent", "Indent", typeof(EditorCommands));
    public static RoutedUICommand Outdent { get; } = new RoutedUICommand("Outdent", "Outdent", typeof(EditorCommands));
    public static RoutedUICommand CommentLines { get; } = new RoutedUICommand("Comment Lines", "CommentLines", typeof(EditorCommands));
    public static RoutedUICommand UncommentLines { get; } = new RoutedUICommand("Uncomment Lines", "UncommentLines", typeof(EditorCommands));
    public static RoutedUICommand RequestIntelliPromptCompletionSession { get; } = new RoutedUICommand("Complete", "RequestIntelliPromptCompletionSession", typeof(EditorCommands));
  }

  public enum HitTestResultType { None, Character, ViewMargin }
  public interface IHitTestResult {
    HitTestResultType Type { get; }
    IEditorView View { get; }
    int Offset { get; }
    TextPosition Position { get; }
  }

  public struct TextBounds {
    public TextBounds(double left, double top, double width, double height) { Left = left; Top = top; Width = width; Height = height; }
    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }
    public double Bottom => Top + Height;
  }

  public enum IndentMode { None, Block, Smart }
  public interface IIndentProvider {
    IndentMode Mode { get; }
    int GetIndentAmount(TextSnapshotOffset snapshotOffset, int defaultAmount);
  }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Margins {
  public interface ITextViewMargin { object VisualElement { get; } }
  public interface IEditorViewMargin : ITextViewMargin { string Key { get; } }
  public class EditorViewMarginCollection : List<IEditorViewMargin> {
    public IEditorViewMargin this[string key] => this.FirstOrDefault(m => m.Key == key);
  }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments {
  public enum AdornmentLayerOrder { BelowText, AboveText }
  public class AdornmentLayerDefinition {
    /// <summary>
    /// Both constructors drop the ordering argument, unlike Actipro, whose definition keeps it to
    /// place the layer among the others.
    /// </summary>
    public AdornmentLayerDefinition(string key, Ordering[] orderings) { Key = key; }
    public AdornmentLayerDefinition(string key, AdornmentLayerOrder order) { Key = key; }
    public string Key { get; }
  }
  public static class AdornmentLayerDefinitions {
    public static AdornmentLayerDefinition TextBackground { get; } = new AdornmentLayerDefinition("TextBackground", AdornmentLayerOrder.BelowText);
    public static AdornmentLayerDefinition TextForeground { get; } = new AdornmentLayerDefinition("TextForeground", AdornmentLayerOrder.AboveText);
  }
  public interface IAdornment { object Tag { get; } }
  public interface IAdornmentLayer {
    void AddAdornment(UIElement element, Point location, object tag, TextSnapshotRange snapshotRange, TextRangeTrackingModes trackingMode, Action<IAdornment> removedCallback);
    void AddAdornment(UIElement element, Point location, object tag, Action<IAdornment> removedCallback);
    void RemoveAllAdornments();
  }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation {
  using ActiproSoftware.Text.Tagging;
  public abstract class AdornmentManagerBase<TView> where TView : class, ITextView {
    /// <summary>
    /// The layer definition is ignored here, and AdornmentLayer stays null until something sets it.
    /// In Actipro, the base gets the view's layer for that definition.
    /// </summary>
    protected AdornmentManagerBase(TView view, AdornmentLayerDefinition layerDefinition) { View = view; }
    public TView View { get; }
    public IAdornmentLayer AdornmentLayer { get; set; }
    protected virtual void OnClosed() { }
    public void Close() => OnClosed();
  }
  public abstract class DecorationAdornmentManagerBase<TView, TTag> : AdornmentManagerBase<TView> where TView : class, ITextView where TTag : ITag {
    protected DecorationAdornmentManagerBase(TView view, AdornmentLayerDefinition layerDefinition) : base(view, layerDefinition) { }
    public abstract void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<TTag> tagRange, TextBounds bounds);
  }
  public abstract class IntraTextAdornmentManagerBase<TView, TTag> : AdornmentManagerBase<TView> where TView : class, ITextView where TTag : IIntraTextSpacerTag {
    protected IntraTextAdornmentManagerBase(TView view, AdornmentLayerDefinition layerDefinition) : base(view, layerDefinition) { }
    public abstract void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<TTag> tagRange, TextBounds bounds);
  }
  /// <summary>Creates one manager of type T per view, through T's (view) constructor.</summary>
  public class AdornmentManagerProvider<T> where T : class {
    readonly Dictionary<ITextView, T> managers = new Dictionary<ITextView, T>();
    public AdornmentManagerProvider(string key) { Key = key; }
    public string Key { get; }
    public object GetAdornmentManager(ITextView view) {
      T m;
      if (!managers.TryGetValue(view, out m)) managers[view] = m = (T)Activator.CreateInstance(typeof(T), view);
      return m;
    }
  }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting {
  public enum HighlightingStyleLineStyle { Default, None, Solid, Dot, Dash, DashDot, Wave }
  public interface IHighlightingStyle { }
  public interface IHighlightingStyleRegistry {
    IClassificationType GetClassificationType(string key);
    void Register(IClassificationType classificationType, IHighlightingStyle style);
  }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation {
  using System.Windows.Media;
  public class HighlightingStyle : IHighlightingStyle {
    public HighlightingStyle() { }
    /// <summary>
    /// Each constructor drops its arguments, so a style here has no colours, weight, slant or
    /// underline, unlike Actipro's HighlightingStyle, which keeps them as its properties.
    /// </summary>
    public HighlightingStyle(Brush foreground) { }
    public HighlightingStyle(Brush foreground, Brush background) { }
    public HighlightingStyle(Brush foreground, Brush background, bool? bold, bool? italic, HighlightingStyleLineStyle underlineStyle) { }
  }
  public class AmbientHighlightingStyleRegistry : IHighlightingStyleRegistry {
    readonly Dictionary<string, Tuple<IClassificationType, IHighlightingStyle>> styles = new Dictionary<string, Tuple<IClassificationType, IHighlightingStyle>>();
    public static AmbientHighlightingStyleRegistry Instance { get; } = new AmbientHighlightingStyleRegistry();
    public IClassificationType GetClassificationType(string key) {
      Tuple<IClassificationType, IHighlightingStyle> v;
      return styles.TryGetValue(key, out v) ? v.Item1 : null;
    }
    public void Register(IClassificationType classificationType, IHighlightingStyle style) {
      styles[classificationType.Key] = Tuple.Create(classificationType, style);
    }
  }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt {
  public enum IntelliPromptSessionTypes { Completion, ParameterInfo, QuickInfo }
  [Flags]
  public enum CompletionMatchOptions { None = 0, IsCaseInsensitive = 1, UseAcronyms = 2, UseShorthand = 4 }
  public interface IContentProvider { object GetContent(); }
  public interface IImageSourceProvider { }
  public interface ICompletionItem {
    string Text { get; }
    string AutoCompletePreText { get; }
  }
  public interface ISignatureItem { }
  public interface IIntelliPromptSession {
    IntelliPromptSessionTypes SessionType { get; }
    bool IsOpen { get; }
    IEditorView View { get; }
    void Close(bool cancelled);
  }
  public interface IParameterInfoSession : IIntelliPromptSession {
    int DisplaySelectedIndex { get; }
    IList<ISignatureItem> Items { get; }
    ISignatureItem Selection { get; set; }
    TextSnapshotRange SnapshotRange { get; }
    event EventHandler SelectionChanged;
  }
  public class IntelliPromptSessionCollection : List<IIntelliPromptSession> {
    public IIntelliPromptSession this[IntelliPromptSessionTypes type] => this.LastOrDefault(s => s.SessionType == type);
  }
  public class IntelliPromptManager {
    public IntelliPromptSessionCollection Sessions { get; } = new IntelliPromptSessionCollection();
  }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation {
  /// <summary>Images of the code-element kinds, by number.</summary>
  public enum CommonImage { }
  public abstract class IntelliPromptSessionBase : IIntelliPromptSession {
    public abstract IntelliPromptSessionTypes SessionType { get; }
    public bool IsOpen { get; private set; }
    public IEditorView View { get; private set; }
    /// <summary>
    /// Unlike Actipro, opening does not add the session to the editor's IntelliPrompt.Sessions.
    /// Only a view that is an IIntelliPromptHost records it, after dropping any session of the same
    /// type; any other view records nothing.
    /// </summary>
    protected void OpenOn(IEditorView view) {
      View = view; IsOpen = true;
      var sessions = SessionsOf(view);
      if (sessions != null) { sessions.RemoveAll(s => s.SessionType == SessionType); sessions.Add(this); }
    }
    public void Close(bool cancelled) { IsOpen = false; SessionsOf(View)?.Remove(this); }
    static IntelliPromptSessionCollection SessionsOf(IEditorView view) => view is IIntelliPromptHost h ? h.Sessions : null;
  }
  /// <summary>A view that keeps its open sessions without a SyntaxEditor control.</summary>
  public interface IIntelliPromptHost { IntelliPromptSessionCollection Sessions { get; } }

  public abstract class CompletionProviderBase {
    public abstract bool RequestSession(IEditorView view, bool canCommitWithoutPopup);
  }
  public class CompletionItem : ICompletionItem {
    /// <summary>
    /// Only the text and pre-text are kept. The image, description provider and post-text are
    /// dropped, unlike Actipro, whose item exposes them.
    /// </summary>
    public CompletionItem(string text, IImageSourceProvider imageSourceProvider, IContentProvider descriptionProvider, string autoCompletePreText, string autoCompletePostText) {
      Text = text; AutoCompletePreText = autoCompletePreText;
    }
    public string Text { get; }
    public string AutoCompletePreText { get; }
  }
  public class CommonImageSourceProvider : IImageSourceProvider {
    /// <summary>
    /// The image argument is dropped, so this provider gives no image, unlike Actipro's, which
    /// supplies the picture for that image kind.
    /// </summary>
    public CommonImageSourceProvider(CommonImage image) { }
  }
  public class CompletionSession : IntelliPromptSessionBase {
    public override IntelliPromptSessionTypes SessionType => IntelliPromptSessionTypes.Completion;
    public bool CanCommitWithoutPopup { get; set; }
    public bool CanFilterUnmatchedItems { get; set; }
    public CompletionMatchOptions MatchOptions { get; set; }
    public List<ICompletionItem> Items { get; } = new List<ICompletionItem>();
    public void SortItems(IComparer<ICompletionItem> comparer) => Items.Sort(comparer);
    public void Open(IEditorView view) => OpenOn(view);
  }
  /// <summary>Holds the HTML markup; a real provider renders it.</summary>
  public class HtmlContentProvider : IContentProvider {
    public HtmlContentProvider(string htmlSnippet) { HtmlSnippet = htmlSnippet; }
    public string HtmlSnippet { get; }
    public object GetContent() => HtmlSnippet;
    public virtual System.Windows.Controls.Image GetImage(string source) => null;
  }
  public class SignatureItem : ISignatureItem {
    /// <summary>
    /// The content provider is dropped, unlike Actipro, whose signature item keeps it to show the
    /// signature.
    /// </summary>
    public SignatureItem(IContentProvider contentProvider) { }
  }
  public abstract class ParameterInfoProviderBase {
    public abstract bool RequestSession(IEditorView view);
  }
  public class ParameterInfoSession : IntelliPromptSessionBase, IParameterInfoSession {
    ISignatureItem selection;
    public override IntelliPromptSessionTypes SessionType => IntelliPromptSessionTypes.ParameterInfo;
    public IList<ISignatureItem> Items { get; } = new List<ISignatureItem>();
    public int DisplaySelectedIndex => selection == null ? 0 : Items.IndexOf(selection) + 1;
    public ISignatureItem Selection { get { return selection; } set { selection = value; SelectionChanged?.Invoke(this, EventArgs.Empty); } }
    public TextSnapshotRange SnapshotRange { get; private set; }
    public event EventHandler SelectionChanged;
    public void Open(IEditorView view, TextRange range) { SnapshotRange = new TextSnapshotRange(view.CurrentSnapshot, range); OpenOn(view); }
  }
  public abstract class QuickInfoProviderBase {
    public abstract IEnumerable<Type> ContextTypes { get; }
    public abstract object GetContext(IHitTestResult hitTestResult);
    public abstract object GetContext(IEditorView view, int offset);
    public abstract bool RequestSession(IEditorView view, object context);
  }
  public class QuickInfoSession : IntelliPromptSessionBase {
    public override IntelliPromptSessionTypes SessionType => IntelliPromptSessionTypes.QuickInfo;
    public object Context { get; set; }
    public object Content { get; set; }
    public TextRange Range { get; private set; }
    public void Open(IEditorView view, TextRange range) { Range = range; OpenOn(view); }
    /// <summary>
    /// The placement arguments are ignored here, while Actipro uses them to position the popup.
    /// </summary>
    public void Open(IEditorView view, PlacementMode placement, UIElement placementTarget, Rect placementRectangle) => OpenOn(view);
  }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining {
  public interface IOutliningSource { }
  public interface IOutliner { IOutliningSource GetOutliningSource(ITextSnapshot snapshot); }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation {
  public class OutliningNodeDefinition {
    public OutliningNodeDefinition(string key) { Key = key; }
    public string Key { get; }
    public bool IsImplementation { get; set; }
    public object DefaultCollapsedContent { get; set; }
  }
  /// <summary>Keeps the collapsible ranges added to it over a snapshot.</summary>
  public abstract class RangeOutliningSourceBase : Outlining.IOutliningSource {
    readonly List<Tuple<OutliningNodeDefinition, TextRange>> nodes = new List<Tuple<OutliningNodeDefinition, TextRange>>();
    protected RangeOutliningSourceBase(ITextSnapshot snapshot) { Snapshot = snapshot; }
    public ITextSnapshot Snapshot { get; private set; }
    public IList<Tuple<OutliningNodeDefinition, TextRange>> Nodes => nodes;
    public void AddNode(OutliningNodeDefinition definition, TextRange range) => nodes.Add(Tuple.Create(definition, range));
    public void TranslateTo(ITextSnapshot snapshot) {
      for (int i = 0; i < nodes.Count; i++)
        nodes[i] = Tuple.Create(nodes[i].Item1, new TextSnapshotRange(Snapshot, nodes[i].Item2).TranslateTo(snapshot, TextRangeTrackingModes.Default).TextRange);
      Snapshot = snapshot;
    }
  }
}

namespace ActiproSoftware.Windows.Media {
  using System.Windows.Media;
  public struct UIColor {
    readonly Color color;
    UIColor(Color color) { this.color = color; }
    /// <summary>Parses "#rgb" or "#rrggbb".</summary>
    public static UIColor FromWebColor(string web) {
      string h = web.TrimStart('#');
      if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
      int v = Convert.ToInt32(h, 16);
      return new UIColor(Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v));
    }
    public Color ToColor() => color;
  }
}
