// Stand-in for Actipro SyntaxEditor for WPF (ActiproSoftware.Text): documents, snapshots, lines,
// ranges and a token reader that hold their text plainly so the code's own logic runs. Draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Utility;

namespace ActiproSoftware.Text {
  public struct TextRange {
    public TextRange(int offset) : this(offset, offset) { }
    public TextRange(int startOffset, int endOffset) { StartOffset = startOffset; EndOffset = endOffset; }
    public int StartOffset { get; }
    public int EndOffset { get; }
    public int Length => EndOffset - StartOffset;
    public int LastOffset => EndOffset;
    public bool Contains(TextRange r) => StartOffset <= r.StartOffset && r.EndOffset <= EndOffset;
    public bool IntersectsWith(TextRange r) => StartOffset <= r.EndOffset && r.StartOffset <= EndOffset;
    public override string ToString() => $"{StartOffset}-{EndOffset}";
  }

  public struct TextPosition {
    public TextPosition(int line, int character) { Line = line; Character = character; }
    public int Line { get; }
    public int Character { get; }
  }

  [Flags]
  public enum TextRangeTrackingModes { Default = 0, ExpandFirstEdge = 1, ExpandLastEdge = 2, ExpandBothEdges = 3, DeleteWhenZeroLength = 4, LastEdgeDependent = 8 }
  public enum LineTerminator { CarriageReturn, CarriageReturnNewline, Newline }
  public enum TextChangeTypes { Custom, Typing, Backspace, Delete, Paste }

  public interface ITextRangeProvider { TextRange TextRange { get; } }
  public interface IClassificationType { string Key { get; } string Description { get; } }

  public static class ClassificationTypes {
    public static IClassificationType Warning { get; } = new Implementation.ClassificationType("Warning", "Warning");
    public static IClassificationType CompilerError { get; } = new Implementation.ClassificationType("CompilerError", "Compiler Error");
  }

  public interface ISyntaxLanguage : IKeyedObject {
    T GetService<T>() where T : class;
  }

  public interface ITextChangeOperation { }
  public interface ITextChangeRangedOperation : ITextChangeOperation {
    int StartOffset { get; }
    int DeletionEndOffset { get; }
    int InsertionEndOffset { get; }
  }
  public interface ITextChange {
    TextChangeTypes Type { get; }
    IList<ITextChangeOperation> Operations { get; }
  }

  public class TextSnapshotChangingEventArgs : EventArgs {
    public TextSnapshotChangingEventArgs(ITextSnapshot oldSnapshot, ITextSnapshot newSnapshot, ITextChange change) { OldSnapshot = oldSnapshot; NewSnapshot = newSnapshot; TextChange = change; }
    public ITextSnapshot OldSnapshot { get; }
    public ITextSnapshot NewSnapshot { get; }
    public ITextChange TextChange { get; }
    public string TypedText { get; set; }
  }

  public interface ITextDocument {
    ITextSnapshot CurrentSnapshot { get; }
    event EventHandler<TextSnapshotChangingEventArgs> TextChanging;
    void SetText(string text);
    void ReplaceText(TextChangeTypes type, int offset, int length, string text);
  }

  public interface ICodeDocument : ITextDocument {
    ISyntaxLanguage Language { get; set; }
    PropertyDictionary Properties { get; }
    IParseData ParseData { get; }
  }

  public interface ITextSnapshotLine {
    ITextSnapshot Snapshot { get; }
    int Index { get; }
    int StartOffset { get; }
    int EndOffset { get; }
    int FirstNonWhitespaceCharacterOffset { get; }
    string Text { get; }
  }

  public interface ITextSnapshotLineCollection : ICollection, IEnumerable<ITextSnapshotLine> {
    ITextSnapshotLine this[int index] { get; }
    int IndexOf(int offset);
  }

  public interface ITextSnapshot : ITextRangeProvider {
    ITextDocument Document { get; }
    ITextSnapshotLineCollection Lines { get; }
    string Text { get; }
    int Length { get; }
    TextSnapshotRange SnapshotRange { get; }
    string GetText(LineTerminator terminator);
    TextPosition OffsetToPosition(int offset);
    int PositionToOffset(TextPosition position);
    ITextSnapshotReader GetReader(int offset);
    TextRange GetWordTextRange(int offset);
  }

  public interface ITextSnapshotReader {
    IToken Token { get; }
    string TokenText { get; }
    int Offset { get; }
    TextPosition Position { get; }
    bool IsAtSnapshotStart { get; }
    IToken ReadTokenReverse();
    IToken PeekTokenReverse();
    string PeekTextReverse(int length);
  }

  public struct TextSnapshotOffset {
    public TextSnapshotOffset(ITextSnapshot snapshot, int offset) { Snapshot = snapshot; Offset = offset; }
    public ITextSnapshot Snapshot { get; }
    public int Offset { get; }
  }

  public struct TextSnapshotRange {
    public TextSnapshotRange(ITextSnapshot snapshot, TextRange range) { Snapshot = snapshot; TextRange = range; IsDeleted = false; }
    public TextSnapshotRange(ITextSnapshot snapshot, int startOffset, int endOffset) : this(snapshot, new TextRange(startOffset, endOffset)) { }
    public static TextSnapshotRange FromSpan(ITextSnapshot snapshot, int offset, int length) => new TextSnapshotRange(snapshot, offset, offset + length);
    public ITextSnapshot Snapshot { get; }
    public TextRange TextRange { get; }
    public bool IsDeleted { get; private set; }
    public int StartOffset => TextRange.StartOffset;
    public int EndOffset => TextRange.EndOffset;
    public string Text => Snapshot.Text.Substring(StartOffset, TextRange.Length);
    public ITextSnapshotLine StartLine => Snapshot.Lines[Snapshot.Lines.IndexOf(StartOffset)];
    public bool Contains(TextSnapshotRange r) => TextRange.Contains(r.TextRange);
    public bool Contains(TextRange r) => TextRange.Contains(r);
    public bool IntersectsWith(TextSnapshotRange r) => TextRange.IntersectsWith(r.TextRange);

    /// <summary>Moves the range through the edits made between its snapshot and the target one.</summary>
    public TextSnapshotRange TranslateTo(ITextSnapshot target, TextRangeTrackingModes modes) {
      var from = Snapshot as Implementation.TextSnapshot;
      var to = target as Implementation.TextSnapshot;
      if (from == null || to == null || ReferenceEquals(from, to) || from.Version > to.Version) return new TextSnapshotRange(target, TextRange);
      int start = StartOffset, end = EndOffset;
      bool deleted = false;
      foreach (var op in to.ChangesSince(from)) {
        int delEnd = op.DeletionEndOffset, shift = op.InsertionEndOffset - delEnd;
        if (op.StartOffset < start && delEnd > start || op.StartOffset <= start && delEnd >= end && delEnd > op.StartOffset) deleted = true;
        if (start >= delEnd) start += shift; else if (start > op.StartOffset) start = op.StartOffset;
        if (end >= delEnd) end += shift; else if (end > op.StartOffset) end = op.StartOffset;
      }
      return new TextSnapshotRange(target, new TextRange(start, Math.Max(start, end))) { IsDeleted = deleted };
    }
  }

  public class NormalizedTextSnapshotRangeCollection : IEnumerable<TextSnapshotRange> {
    readonly List<TextSnapshotRange> ranges;
    /// <summary>
    /// The ranges are only sorted by start offset here, and overlapping ranges stay separate;
    /// Actipro's normalized collection merges them into one range.
    /// </summary>
    public NormalizedTextSnapshotRangeCollection(params TextSnapshotRange[] ranges) { this.ranges = ranges.OrderBy(r => r.StartOffset).ToList(); }
    public int Count => ranges.Count;
    public IEnumerator<TextSnapshotRange> GetEnumerator() => ranges.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}

namespace ActiproSoftware.Text.Utility {
  public interface IKeyedObject { string Key { get; } }
  public enum OrderPlacement { Before, After }
  public class Ordering {
    /// <summary>
    /// The placement is dropped here; Actipro keeps it in the ordering's Placement property.
    /// </summary>
    public Ordering(string key, OrderPlacement placement) { Key = key; }
    public string Key { get; }
  }
  public class PropertyDictionary : Dictionary<object, object> {
    public delegate T Creator<T>();
    public T GetOrCreateSingleton<T>(object key, Creator<T> creator) {
      object value;
      if (!TryGetValue(key, out value)) this[key] = value = creator();
      return (T)value;
    }
  }
}

namespace ActiproSoftware.Text.Parsing {
  public interface IParseData { }
  public interface IParseRequest { ITextSnapshot Snapshot { get; } }
  public interface IParser { IParseData Parse(IParseRequest request); }
}

namespace ActiproSoftware.Text.Parsing.Implementation {
  public abstract class ParserBase : IParser {
    public abstract IParseData Parse(IParseRequest request);
  }
  public class ParseRequest : IParseRequest {
    public ParseRequest(ITextSnapshot snapshot) { Snapshot = snapshot; }
    public ITextSnapshot Snapshot { get; }
  }
}
