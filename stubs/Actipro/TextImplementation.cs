// Stand-in for Actipro SyntaxEditor for WPF (ActiproSoftware.Text.Implementation): a plain
// in-memory document whose snapshots keep their text, lines and the edits that made them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using ActiproSoftware.Text.Utility;

namespace ActiproSoftware.Text.Implementation {
  public class ClassificationType : IClassificationType {
    public ClassificationType(string key, string description) { Key = key; Description = description; }
    public string Key { get; }
    public string Description { get; }
  }

  public class SyntaxLanguage : ISyntaxLanguage {
    readonly List<object> services = new List<object>();
    public SyntaxLanguage(string key) { Key = key; }
    public string Key { get; }
    public void RegisterService<T>(T service) where T : class { services.Remove(service); services.Add(service); }
    public void UnregisterService<T>(T service) where T : class { services.Remove(service); }
    public T GetService<T>() where T : class => services.OfType<T>().LastOrDefault();
  }

  public class TextRangeOperation : ITextChangeRangedOperation {
    public TextRangeOperation(int start, int deletionEnd, int insertionEnd) { StartOffset = start; DeletionEndOffset = deletionEnd; InsertionEndOffset = insertionEnd; }
    public int StartOffset { get; }
    public int DeletionEndOffset { get; }
    public int InsertionEndOffset { get; }
  }

  public class TextChange : ITextChange {
    public TextChange(TextChangeTypes type, params ITextChangeOperation[] operations) { Type = type; Operations = operations; }
    public TextChangeTypes Type { get; }
    public IList<ITextChangeOperation> Operations { get; }
  }

  public class CodeDocument : ICodeDocument {
    ISyntaxLanguage language;
    public CodeDocument() { CurrentSnapshot = new TextSnapshot(this, "", null, null); }
    public ITextSnapshot CurrentSnapshot { get; private set; }
    public PropertyDictionary Properties { get; } = new PropertyDictionary();
    public IParseData ParseData { get; private set; }
    public ISyntaxLanguage Language { get { return language; } set { language = value; Parse(); } }
    public event EventHandler<TextSnapshotChangingEventArgs> TextChanging;
    public event EventHandler<TextSnapshotChangingEventArgs> TextChanged;

    public void SetText(string text) => ReplaceText(TextChangeTypes.Custom, 0, CurrentSnapshot.Length, text);

    public void ReplaceText(TextChangeTypes type, int offset, int length, string text) {
      var old = (TextSnapshot)CurrentSnapshot;
      var op = new TextRangeOperation(offset, offset + length, offset + text.Length);
      var change = new TextChange(type, op);
      // The new text is kept exactly as given, with any '\r' in it, which is why the line split
      // drops a '\r' before each '\n'; Actipro turns the line ends of inserted text into '\n'.
      var next = new TextSnapshot(this, old.Text.Remove(offset, length).Insert(offset, text), old, op);
      var e = new TextSnapshotChangingEventArgs(old, next, change) { TypedText = text };
      TextChanging?.Invoke(this, e);
      CurrentSnapshot = next;
      Parse();
      TextChanged?.Invoke(this, e);
    }

    void Parse() {
      var parser = language?.GetService<IParser>();
      ParseData = parser?.Parse(new ParseRequest(CurrentSnapshot));
    }
  }

  public class TextSnapshot : ITextSnapshot {
    readonly LineCollection lines;
    readonly ITextChangeRangedOperation change;
    internal TextSnapshot(ITextDocument document, string text, TextSnapshot previous, ITextChangeRangedOperation change) {
      Document = document; Text = text; Previous = previous; this.change = change;
      Version = previous == null ? 0 : previous.Version + 1;
      lines = new LineCollection(this);
    }
    public ITextDocument Document { get; }
    public string Text { get; }
    public int Version { get; }
    internal TextSnapshot Previous { get; }
    public int Length => Text.Length;
    public ITextSnapshotLineCollection Lines => lines;
    public TextRange TextRange => new TextRange(0, Length);
    public TextSnapshotRange SnapshotRange => new TextSnapshotRange(this, TextRange);

    internal IEnumerable<ITextChangeRangedOperation> ChangesSince(TextSnapshot from) {
      var ops = new List<ITextChangeRangedOperation>();
      for (var s = this; s != null && s.Version > from.Version; s = s.Previous) ops.Insert(0, s.change);
      return ops;
    }

    /// <summary>
    /// Every terminator other than Newline joins the lines with "\r\n" here, so CarriageReturn
    /// gives "\r\n" rather than the lone '\r' that Actipro writes for it.
    /// </summary>
    public string GetText(LineTerminator terminator) =>
      string.Join(terminator == LineTerminator.Newline ? "\n" : "\r\n", lines.Select(l => l.Text));

    public TextPosition OffsetToPosition(int offset) {
      int i = lines.IndexOf(offset);
      return new TextPosition(i, offset - lines[i].StartOffset);
    }

    public int PositionToOffset(TextPosition position) {
      var line = lines[Math.Max(0, Math.Min(position.Line, lines.Count - 1))];
      return Math.Min(line.StartOffset + position.Character, line.EndOffset);
    }

    public ITextSnapshotReader GetReader(int offset) => new TextSnapshotReader(this, offset);

    public TextRange GetWordTextRange(int offset) {
      Func<int, bool> word = i => i >= 0 && i < Length && (char.IsLetterOrDigit(Text[i]) || Text[i] == '_');
      int start = offset, end = offset;
      while (word(start - 1)) start--;
      while (word(end)) end++;
      return new TextRange(start, end);
    }

    /// <summary>The tokens the document's language lexer gives for this snapshot.</summary>
    internal IToken[] Tokens() {
      var lexer = (Document as ICodeDocument)?.Language?.GetService<ILexer>();
      var target = new TokenCollector();
      lexer?.Parse(SnapshotRange, target);
      return target.Tokens.ToArray();
    }

    class TokenCollector : ILexerTarget {
      public readonly List<IToken> Tokens = new List<IToken>();
      public ILexerContext OnPreParse(ref int offset) => null;
      public bool OnTokenParsed(IToken token, object lexicalState) { Tokens.Add(token); return true; }
      public void OnPostParse(int endOffset) { }
    }
  }

  class SnapshotLine : ITextSnapshotLine {
    public SnapshotLine(ITextSnapshot snapshot, int index, int start, int end) { Snapshot = snapshot; Index = index; StartOffset = start; EndOffset = end; }
    public ITextSnapshot Snapshot { get; }
    public int Index { get; }
    public int StartOffset { get; }
    public int EndOffset { get; }
    public string Text => Snapshot.Text.Substring(StartOffset, EndOffset - StartOffset);
    public int FirstNonWhitespaceCharacterOffset {
      get { int i = StartOffset; while (i < EndOffset && char.IsWhiteSpace(Snapshot.Text[i])) i++; return i; }
    }
  }

  class LineCollection : ITextSnapshotLineCollection {
    readonly List<SnapshotLine> lines = new List<SnapshotLine>();
    public LineCollection(TextSnapshot snapshot) {
      string text = snapshot.Text;
      int start = 0;
      for (int i = 0; i <= text.Length; i++) {
        if (i == text.Length || text[i] == '\n') {
          int end = i > start && text[i - 1] == '\r' ? i - 1 : i;
          lines.Add(new SnapshotLine(snapshot, lines.Count, start, end));
          start = i + 1;
        }
      }
    }
    public ITextSnapshotLine this[int index] => lines[index];
    public int Count => lines.Count;
    public int IndexOf(int offset) {
      int i = lines.FindLastIndex(l => l.StartOffset <= offset);
      return i < 0 ? 0 : i;
    }
    public IEnumerator<ITextSnapshotLine> GetEnumerator() => lines.Cast<ITextSnapshotLine>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public bool IsSynchronized => false;
    public object SyncRoot => this;
    public void CopyTo(Array array, int index) => ((ICollection)lines).CopyTo(array, index);
  }

  /// <summary>Reads the lexer's tokens of a snapshot backwards from an offset.</summary>
  class TextSnapshotReader : ITextSnapshotReader {
    readonly TextSnapshot snapshot;
    readonly IToken[] tokens;
    public TextSnapshotReader(TextSnapshot snapshot, int offset) { this.snapshot = snapshot; Offset = offset; tokens = snapshot.Tokens(); }
    public int Offset { get; private set; }
    public TextPosition Position => snapshot.OffsetToPosition(Offset);
    public bool IsAtSnapshotStart => Offset <= 0;
    public IToken Token => tokens.FirstOrDefault(t => t.StartOffset <= Offset && Offset < t.EndOffset);
    public string TokenText { get { var t = Token; return t == null ? null : snapshot.Text.Substring(t.StartOffset, t.Length); } }
    public IToken PeekTokenReverse() => tokens.LastOrDefault(t => t.StartOffset < Offset);
    public IToken ReadTokenReverse() {
      var t = PeekTokenReverse();
      Offset = t == null ? 0 : t.StartOffset;
      return t;
    }
    public string PeekTextReverse(int length) {
      int start = Math.Max(0, Offset - length);
      return snapshot.Text.Substring(start, Offset - start);
    }
  }
}
