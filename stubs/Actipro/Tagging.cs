// Stand-in for Actipro SyntaxEditor for WPF (ActiproSoftware.Text.Tagging): taggers that keep
// their tags in memory and hand them out per range. Draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Utility;

namespace ActiproSoftware.Text.Tagging {
  public interface ITag { }
  public interface IClassificationTag : ITag { IClassificationType ClassificationType { get; } }
  public interface ITokenTag : IClassificationTag { IToken Token { get; } }
  public interface ISquiggleTag : IClassificationTag { }
  public interface IIntraTextSpacerTag : ITag {
    double Baseline { get; }
    System.Windows.Size Size { get; }
    object Key { get; }
  }

  public class TagSnapshotRange<T> where T : ITag {
    public TagSnapshotRange(TextSnapshotRange snapshotRange, T tag) { SnapshotRange = snapshotRange; Tag = tag; }
    public TextSnapshotRange SnapshotRange { get; }
    public T Tag { get; }
  }

  public class TagsChangedEventArgs : EventArgs {
    public TagsChangedEventArgs(TextSnapshotRange snapshotRange) { SnapshotRange = snapshotRange; }
    public TextSnapshotRange SnapshotRange { get; }
  }

  public interface ITagger<T> where T : ITag {
    IEnumerable<TagSnapshotRange<T>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter);
    event EventHandler<TagsChangedEventArgs> TagsChanged;
  }

  public interface ICodeDocumentTaggerProvider {
    ITagger<T> GetTagger<T>(ICodeDocument document) where T : ITag;
  }
}

namespace ActiproSoftware.Text.Tagging.Implementation {
  public abstract class TaggerBase<T> : ITagger<T> where T : ITag {
    /// <summary>
    /// The orderings are dropped here, so taggers get no order among themselves; in Actipro they
    /// place the tagger before or after the taggers they name.
    /// </summary>
    protected TaggerBase(string key, IEnumerable<Ordering> orderings, ICodeDocument document) { Key = key; Document = document; }
    public string Key { get; }
    public ICodeDocument Document { get; }
    public abstract IEnumerable<TagSnapshotRange<T>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter);
    public event EventHandler<TagsChangedEventArgs> TagsChanged;
    protected virtual void OnTagsChanged(TagsChangedEventArgs e) => TagsChanged?.Invoke(this, e);
  }

  /// <summary>Keeps tags added to it; GetTags gives those lying within the requested ranges.</summary>
  public class CollectionTagger<T> : TaggerBase<T> where T : ITag {
    readonly List<TagSnapshotRange<T>> tags = new List<TagSnapshotRange<T>>();
    public CollectionTagger(string key, IEnumerable<Ordering> orderings, ICodeDocument document, bool isForLanguage) : base(key, orderings, document) { }
    public void Add(TagSnapshotRange<T> tag) { tags.Add(tag); OnTagsChanged(new TagsChangedEventArgs(tag.SnapshotRange)); }
    public override IEnumerable<TagSnapshotRange<T>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter) {
      // Only tags lying wholly inside a requested range come back here, with the range they were
      // added with, and once for each range that holds them; an Actipro tagger returns the tags
      // that overlap the requested ranges.
      foreach (var range in snapshotRanges)
        foreach (var tag in tags)
          if (range.Contains(tag.SnapshotRange.TranslateTo(range.Snapshot, TextRangeTrackingModes.Default)))
            yield return tag;
    }
  }

  /// <summary>Tags each token the document's lexer gives with its classification.</summary>
  public class TokenTagger : TaggerBase<ITokenTag> {
    public TokenTagger(ICodeDocument document) : base("Token", null, document) { }
    public virtual IClassificationType ClassifyToken(IToken token) => null;
    public override IEnumerable<TagSnapshotRange<ITokenTag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter) {
      foreach (var range in snapshotRanges)
        foreach (var token in ((Text.Implementation.TextSnapshot)range.Snapshot).Tokens())
          if (range.Contains(new TextRange(token.StartOffset, token.EndOffset)))
            yield return new TagSnapshotRange<ITokenTag>(new TextSnapshotRange(range.Snapshot, token.StartOffset, token.EndOffset), new TokenTag(token, ClassifyToken(token)));
    }
    class TokenTag : ITokenTag {
      public TokenTag(IToken token, IClassificationType type) { Token = token; ClassificationType = type; }
      public IToken Token { get; }
      public IClassificationType ClassificationType { get; }
    }
  }

  public class SquiggleTag : ISquiggleTag {
    public IClassificationType ClassificationType { get; set; }
  }

  public abstract class TaggerProviderBase<T> { }

  /// <summary>Creates one tagger of type T per document, through T's (ICodeDocument) constructor.</summary>
  public class CodeDocumentTaggerProvider<T> : TaggerProviderBase<T>, ICodeDocumentTaggerProvider {
    public ITagger<TTag> GetTagger<TTag>(ICodeDocument document) where TTag : ITag {
      if (!typeof(ITagger<TTag>).IsAssignableFrom(typeof(T))) return null;
      return (ITagger<TTag>)document.Properties.GetOrCreateSingleton<T>(typeof(T), () => (T)Activator.CreateInstance(typeof(T), document));
    }
  }
}
