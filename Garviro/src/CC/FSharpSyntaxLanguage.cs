/*
 * Gives an F# editor document syntax colouring by lexing each line with the F# compiler's
 * tokenizer and passing the tokens to the editor. FSharpLexer keeps a per-line cache that holds
 * each line's token list and its end-of-line tokenizer state. An edit re-lexes the changed lines
 * through a serial executor, which copies the published array, fills in the changed lines and then
 * publishes the new array. The editor's Parse calls read whichever array is currently published
 * and turn the cached tokens into editor tokens by offset. FSharpSyntaxLanguage builds this lexer
 * and registers it with the tagger, completion, quick info, outlining, squiggle and adornment
 * services. IDECommands and Resources expose static commands and a lazily built console style.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using SourceTokenizer = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpSourceTokenizer;
using LineTokenizer = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpLineTokenizer;
using TokenInformation = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpTokenInfo;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Utility;
using Garviro.CC;
using Garviro.IDE.UI;
namespace Garviro.CC {
/// <summary>
/// Lexer whose Parse only reads a line cache and never calls the F# tokenizer itself; the cache is
/// filled by the rebuild and update paths, so Parse can run ahead of or behind the text it is
/// given.
/// </summary>
[Serializable]
public class FSharpLexer : global::ActiproSoftware.Text.Lexing.ILexer {
  /// <summary>
  /// reset is called once the cache has been rebuilt in the background, so the editor parses again.
  /// </summary>
  public FSharpLexer(String[] defines, FSharpFunc<Unit, Unit> reset) {
    this.defines = defines;
    this.reset = reset;
    // The tokenizer is built once here, with the defines as its conditional symbols, and every
    // line tokenizer in populateCacheRange comes from it.
    this.lexer = new SourceTokenizer(ListModule.OfArray(defines), "Shell.fs");
    this.documentTextSubscription = new Garviro.REPL.CodeCompletion.EmptyDisposable();
    this.serialExecutor = new Garviro.Utilities.SerialAsyncExecutor();
    // An empty cache makes tokenizeLine yield no tokens for any line until a rebuild or update
    // publishes an array.
    this.cache = new Tuple<FSharpList<TokenInformation>, long>[0];
    this.key = "FSharpLexer";
    this.tokenIdProvider = new FSharpTokenId(10);
  }
  /// <summary>
  /// Re-lexes the lines an edit touched, from the first changed line to the last one.
  /// </summary>
  internal void updateTokens(TextSnapshotChangingEventArgs args) {
    ITextSnapshot latest = args.NewSnapshot;
    var lineAt = new Garviro.REPL.CodeCompletion.LineIndexAtOffset();
    var ops = args.TextChange.Operations;
    // A change with no operations gives no offsets to bound, and Min or Max would throw on an
    // empty sequence, so the whole snapshot is rebuilt instead.
    if (ops.Count == 0) {
      new Garviro.REPL.CodeCompletion.RebuildCache(this, latest).Invoke(null);
      return;
    }
    // All operations are merged into one span, from the smallest start offset to the largest end
    // offset, so with edits at both ends of a file every line between them is re-lexed too.
    int start = SeqModule.Min(SeqModule.Map(new Garviro.REPL.CodeCompletion.ChangeStartOffset(), ops));
    int end = SeqModule.Max(SeqModule.Map(new Garviro.REPL.CodeCompletion.ChangeEndOffset(), ops));
    // Both offsets are turned into line indexes in the new snapshot, not the old one.
    relex(lineAt.Invoke(latest, start), lineAt.Invoke(latest, end), latest);
  }
  /// <summary>
  /// Re-lexes startLine to endLine into the cache: small edits run at once; if the edited lines
  /// end in another lexer state than before, the lines below are re-lexed too.
  /// </summary>
  internal void relex(int startLine, int endLine, global::ActiproSoftware.Text.ITextSnapshot latest) {
    // A span of one or two lines (endLine - startLine of 0 or 1) selects RunSynchronously and
    // passes true to UpdateCacheAsync; a wider span selects StartAsync.
    bool shouldExecuteImmediately = ((endLine - startLine) < 2);
    FSharpFunc<FSharpAsync<Unit>, Unit> run = shouldExecuteImmediately ? (FSharpFunc<FSharpAsync<Unit>, Unit>)new Garviro.REPL.CodeCompletion.RunSynchronously() : new Garviro.REPL.CodeCompletion.StartAsync();
    run.Invoke(serialExecutor.ExecuteAsync<Unit>(new Garviro.REPL.CodeCompletion.UpdateCacheAsync(this, startLine, endLine, latest, shouldExecuteImmediately)));
  }
  internal FSharpFunc<Unit, Unit> reset;
  internal SourceTokenizer lexer;
  /// <summary>
  /// Starts as an empty disposable, so the first ChangeDocument can dispose it without a null
  /// check.
  /// </summary>
  internal IDisposable documentTextSubscription;
  internal Garviro.Utilities.SerialAsyncExecutor serialExecutor;
  /// <summary>
  /// One entry per snapshot line: the line's tokens in order and the tokenizer state after the
  /// line, which seeds the scan of the next line. A published array is replaced whole, not edited;
  /// readers take it with Volatile.Read, and an entry is null until its line is lexed.
  /// </summary>
  [VolatileField()]
  internal Tuple<FSharpList<TokenInformation>, long>[] cache;
  internal String[] defines;
  public String[] Defines {
    get {
      return defines;
    }
  }
  /// <summary>
  /// The cache is rebuilt for the new document before the old subscription is disposed. Afterwards
  /// every text change on the new document re-lexes the lines it touches (updateTokens).
  /// </summary>
  public void ChangeDocument(global::ActiproSoftware.Text.ITextDocument doc) {
    ITextSnapshot snapshot = doc.CurrentSnapshot;
    updateAll(snapshot);
    documentTextSubscription.Dispose();
    // The add and remove delegates attach and detach the handler on doc.TextChanging; the
    // disposable that subscribe returns is kept so the next ChangeDocument call can release this
    // document.
    IEvent<EventHandler<TextSnapshotChangingEventArgs>, TextSnapshotChangingEventArgs> textChanging = RuntimeHelpers.CreateEvent<EventHandler<TextSnapshotChangingEventArgs>, TextSnapshotChangingEventArgs>(
      FSharpFunc<EventHandler<TextSnapshotChangingEventArgs>, Unit>.FromConverter(h => { doc.TextChanging += h; return null; }),
      FSharpFunc<EventHandler<TextSnapshotChangingEventArgs>, Unit>.FromConverter(h => { doc.TextChanging -= h; return null; }),
      FSharpFunc<FSharpFunc<object, FSharpFunc<TextSnapshotChangingEventArgs, Unit>>, EventHandler<TextSnapshotChangingEventArgs>>.FromConverter(f => new EventHandler<TextSnapshotChangingEventArgs>((sender, e) => FSharpFunc<object, TextSnapshotChangingEventArgs>.InvokeFast<Unit>(f, sender, e))));
    documentTextSubscription = Garviro.Utilities.CoreModule.subscribe<TextSnapshotChangingEventArgs>(textChanging, new Garviro.REPL.CodeCompletion.UpdateTokensOnChange(this));
  }
  internal String key;
  String global::ActiproSoftware.Text.Utility.IKeyedObject.Key {
    get {
      return key;
    }
  }
  internal global::ActiproSoftware.Text.Lexing.ITokenIdProvider tokenIdProvider;
  global::ActiproSoftware.Text.Lexing.ITokenIdProvider global::ActiproSoftware.Text.Lexing.ILexer.TokenIdProvider {
    get {
      return tokenIdProvider;
    }
  }
  global::ActiproSoftware.Text.TextRange global::ActiproSoftware.Text.Lexing.ILexer.Parse(global::ActiproSoftware.Text.TextSnapshotRange s, global::ActiproSoftware.Text.Lexing.ILexerTarget lt) {
    // Lexing always starts at the start of the range's first line, because the cache holds whole
    // lines. The returned range runs from there to the end of the last token the target accepted.
    int startOffset = s.StartLine.StartOffset;
    int curOffset = startOffset;
    // Only the side effect on the target matters here; the returned context and any change to
    // curOffset are not used afterwards.
    global::ActiproSoftware.Text.Lexing.ILexerContext ctx = lt.OnPreParse(ref curOffset);
    int minLine = s.Snapshot.Lines.IndexOf(startOffset);
    // The last line is the one holding the range's final character (EndOffset - 1). For an empty
    // range, such as start 50 and end 50, it falls back to the line containing offset 50.
    int maxLine = s.Snapshot.Lines.IndexOf(((startOffset <= (s.EndOffset - 1))?(s.EndOffset - 1):startOffset));
    FSharpOption<FSharpToken> lastToken = tokenizeLines(minLine, maxLine, FSharpFunc<Tuple<FSharpToken, MyLexicalScopeStateNode>, bool>.FromConverter(t => lt.OnTokenParsed(t.Item1, t.Item2)), s.Snapshot);
    // If the target accepted no token, the range ends where it starts and is empty.
    int endOffset = ((!(lastToken == null))?lastToken.Value.EndOffset:startOffset);
    lt.OnPostParse(endOffset);
    return new global::ActiproSoftware.Text.TextRange(startOffset, endOffset);
  }
  internal long populateCacheRange(int startLine, int endLine, global::ActiproSoftware.Text.ITextSnapshot snapshot, Tuple<FSharpList<TokenInformation>, long>[] cache) {
    Func<LineTokenizer, long, Tuple<FSharpList<TokenInformation>, long>> populateLine = (tokenizer, state) => {
      FSharpList<TokenInformation> tokens = FSharpList<TokenInformation>.Empty;
      // ScanToken returns an optional token and the state to continue with; the first None ends
      // the line, and the state returned with it is the line's end state.
      Tuple<FSharpOption<TokenInformation>, long> scanned = tokenizer.ScanToken(state);
      while (scanned.Item1 != null) {
        // Consing builds the list back to front, which the Reverse below puts right.
        tokens = FSharpList<TokenInformation>.Cons(scanned.Item1.Value, tokens);
        scanned = tokenizer.ScanToken(scanned.Item2);
      }
      return new Tuple<FSharpList<TokenInformation>, long>(ListModule.Reverse<TokenInformation>(tokens), scanned.Item2);
    };
    Action<int, long> f = (firstLine, firstState) => {
      long state = firstState;
      for (int line = firstLine; line <= endLine; line++) {
        LineTokenizer tokenizer = lexer.CreateLineTokenizer(snapshot.Lines[line].Text);
        Tuple<FSharpList<TokenInformation>, long> entry = populateLine(tokenizer, state);
        cache[line] = entry;
        state = entry.Item2;
      }
    };
    // When startLine > endLine nothing is scanned, but the result is still read from
    // cache[endLine].
    if (startLine <= endLine) {
      f(startLine, ((startLine == 0)?0L:Operators.Snd<FSharpList<TokenInformation>, long>(cache[(startLine - 1)])));
    }
    return Operators.Snd<FSharpList<TokenInformation>, long>(cache[endLine]);
  }
  /// <summary>
  /// Lines up the two arrays by their ends, then restores the head. With 10 old lines, 12 new lines
  /// and startLine 3, old[0..9] lands in new[2..11] and then old[0..2] in new[0..2], so lines below
  /// a two-line insertion keep their entries shifted down by two. Slots from startLine to the
  /// edit's last line keep old entries until populateCacheRange overwrites them. startLine may not
  /// exceed either length, or the second copy throws.
  /// </summary>
  internal void copyCacheRange<a>(a[] oldCache, a[] newCache, int startLine) {
    int length = Math.Min(oldCache.Length, newCache.Length);
    int offset1 = (oldCache.Length - length);
    int offset2 = (newCache.Length - length);
    if (length > 0) {
      ArrayModule.CopyTo<a>(oldCache, offset1, newCache, offset2, length);
    }
    if (startLine > 0) {
      ArrayModule.CopyTo<a>(oldCache, 0, newCache, 0, startLine);
    }
  }
  internal void updateCache(int startLine, int endLine, global::ActiproSoftware.Text.ITextSnapshot latest) {
    // Here a span of one or two lines is started with FSharpAsync.Start and the call returns at
    // once. Wider spans run with RunSynchronously and block the caller until the new array is
    // published.
    bool threaded = ((endLine - startLine) < 2);
    FSharpFunc<FSharpAsync<Unit>, Unit> run = threaded
      ? FSharpFunc<FSharpAsync<Unit>, Unit>.FromConverter(work => { FSharpAsync.Start(work, FSharpOption<CancellationToken>.None); return null; })
      : FSharpFunc<FSharpAsync<Unit>, Unit>.FromConverter(work => FSharpAsync.RunSynchronously<Unit>(work, FSharpOption<int>.None, FSharpOption<CancellationToken>.None));
    run.Invoke(serialExecutor.ExecuteAsync<Unit>(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(_ => {
      // The array is read when the serial executor runs the job, so an edit queued behind
      // another copies what that one published.
      Tuple<FSharpList<TokenInformation>, long>[] cache = Volatile.Read<Tuple<FSharpList<TokenInformation>, long>[]>(ref (this.cache));
      // The new array is sized to the new snapshot's line count, so lines added or removed by the
      // edit change its length.
      Tuple<FSharpList<TokenInformation>, long>[] newCache = new Tuple<FSharpList<TokenInformation>, long>[latest.Lines.Count];
      copyCacheRange<Tuple<FSharpList<TokenInformation>, long>>(cache, newCache, startLine);
      populateCacheRange(startLine, endLine, latest, newCache);
      // Publishing the finished array in one write means tokenizeLine sees either the whole old
      // cache or the whole new one, never a half-filled array.
      Volatile.Write<Tuple<FSharpList<TokenInformation>, long>[]>(ref (this.cache), newCache);
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    })));
  }
  internal void updateAll(global::ActiproSoftware.Text.ITextSnapshot latest) {
    // The whole-snapshot rebuild is handed to the dispatcher helper rather than run on the calling
    // thread here.
    Garviro.Utilities.Dispatcher.invoke(new Garviro.REPL.CodeCompletion.RebuildCache(this, latest));
  }
  internal FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>> tryCreateActiproToken(global::ActiproSoftware.Text.ITextSnapshot s, int curOffset, int matchedLength, TokenInformation tok) {
    // A token is kept only if it starts before the snapshot's LastOffset and ends at or before it.
    // With LastOffset 100, a 2-character token at 98 is kept and one at 99 is dropped. Because the
    // cache can lag the text, this is what keeps stale tokens from producing ranges outside the
    // snapshot.
    if (((curOffset < s.TextRange.LastOffset) && ((curOffset + matchedLength) <= s.TextRange.LastOffset))) {
      // The F# colour class becomes the editor token's id, and the node keeps the F# tag and token
      // name.
      FSharpToken tok1 = new FSharpToken(curOffset, matchedLength, s.OffsetToPosition(curOffset), s.OffsetToPosition((curOffset + matchedLength)), (int)tok.ColorClass);
      MyLexicalScopeStateNode node = new MyLexicalScopeStateNode(tok.Tag, tok.TokenName);
      return FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>.Some(new Tuple<FSharpToken, MyLexicalScopeStateNode>(tok1, node));
    } else {
      return null;
    }
  }
  internal IEnumerable<Tuple<FSharpToken, MyLexicalScopeStateNode>> tokenizeLine(int i, global::ActiproSoftware.Text.ITextSnapshot latest) {
    Tuple<FSharpList<TokenInformation>, long>[] cache = Volatile.Read<Tuple<FSharpList<TokenInformation>, long>[]>(ref (this.cache));
    // A line past the end of the cache, or one not lexed yet, yields no tokens rather than
    // failing.
    if ((((cache.Length) <= i) || ReferenceEquals(cache[i], null))) {
      return SeqModule.Empty<Tuple<FSharpToken, MyLexicalScopeStateNode>>();
    } else {
      // Offsets are found by adding up FullMatchedLength from the line's start in latest, not from
      // the tokens' own columns. Lengths 3, 1 and 5 on a line starting at 40 give tokens at 40, 43
      // and 44.
      int curOffset = latest.Lines[i].StartOffset;
      FSharpFunc<Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>, FSharpFunc<TokenInformation, Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>>> next =
        FSharpFunc<Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>, FSharpFunc<TokenInformation, Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>>>.FromConverter(state =>
          FSharpFunc<TokenInformation, Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>>.FromConverter(tok =>
            new Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>(tryCreateActiproToken(latest, state.Item2, tok.FullMatchedLength, tok), (state.Item2 + tok.FullMatchedLength))));
      // Scan emits its seed (no token, line start) first. Choose drops it along with every
      // rejected token, but a rejected token still moves the offset on by its length.
      return SeqModule.Choose<Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>, Tuple<FSharpToken, MyLexicalScopeStateNode>>(FSharpFunc<Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>, FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>>.FromConverter(state => state.Item1), SeqModule.Scan<TokenInformation, Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>>(next, new Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>(null, curOffset), Operators.Fst<FSharpList<TokenInformation>, long>(cache[i])));
    }
  }
  internal FSharpOption<FSharpToken> tokenizeLines(int min, int max, FSharpFunc<Tuple<FSharpToken, MyLexicalScopeStateNode>, bool> onParse, global::ActiproSoftware.Text.ITextSnapshot snapshot) {
    // One lazy sequence covers lines min to max, and none at all when max < min. Because TakeWhile
    // stops at the first token onParse rejects, later lines are never tokenized. That rejected
    // token has still been passed to onParse.
    IEnumerable<Tuple<FSharpToken, MyLexicalScopeStateNode>> tokens = SeqModule.Concat<IEnumerable<Tuple<FSharpToken, MyLexicalScopeStateNode>>, Tuple<FSharpToken, MyLexicalScopeStateNode>>(SeqModule.Initialize<IEnumerable<Tuple<FSharpToken, MyLexicalScopeStateNode>>>(Math.Max(0, ((max - min) + 1)), FSharpFunc<int, IEnumerable<Tuple<FSharpToken, MyLexicalScopeStateNode>>>.FromConverter(x => tokenizeLine((min + x), snapshot))));
    // The fold keeps only the most recent token, so the result is the last accepted token, or None
    // when nothing was accepted.
    return SeqModule.Fold<FSharpToken, FSharpOption<FSharpToken>>(FSharpFunc<FSharpOption<FSharpToken>, FSharpFunc<FSharpToken, FSharpOption<FSharpToken>>>.FromConverter(last => FSharpFunc<FSharpToken, FSharpOption<FSharpToken>>.FromConverter(tok => FSharpOption<FSharpToken>.Some(tok))), null, SeqModule.Map<Tuple<FSharpToken, MyLexicalScopeStateNode>, FSharpToken>(FSharpFunc<Tuple<FSharpToken, MyLexicalScopeStateNode>, FSharpToken>.FromConverter(x => x.Item1), SeqModule.TakeWhile<Tuple<FSharpToken, MyLexicalScopeStateNode>>(onParse, tokens)));
  }
}
/// <summary>The lexer state a token was scanned in: the F# token's tag and name.</summary>
[Serializable]
public class MyLexicalScopeStateNode {
  public MyLexicalScopeStateNode(int tag, String tokenName) {
    Tag = tag;
    TokenName = tokenName;
  }
  public int Tag { get; }
  public String TokenName { get; }
}
/// <summary>
/// Hands out one SimpleTokenTagger per document, stored in the document's properties under the
/// ITagger&lt;ITokenTag&gt; type key. Any T that a TokenTagger satisfies gets that same instance,
/// and other tag types get null.
/// </summary>
[Serializable]
public class FSharpTokenTaggerProvider : global::ActiproSoftware.Text.Tagging.Implementation.TaggerProviderBase<global::ActiproSoftware.Text.Tagging.Implementation.TokenTagger>, global::ActiproSoftware.Text.Tagging.ICodeDocumentTaggerProvider {
  global::ActiproSoftware.Text.Tagging.ITagger<T> global::ActiproSoftware.Text.Tagging.ICodeDocumentTaggerProvider.GetTagger<T>(global::ActiproSoftware.Text.ICodeDocument document) {
    if (typeof(global::ActiproSoftware.Text.Tagging.ITagger<T>).IsAssignableFrom(typeof(global::ActiproSoftware.Text.Tagging.Implementation.TokenTagger))) {
      ActiproUtilities.SimpleTokenTagger tagger = document.Properties.GetOrCreateSingleton<ActiproUtilities.SimpleTokenTagger>(typeof(global::ActiproSoftware.Text.Tagging.ITagger<global::ActiproSoftware.Text.Tagging.ITokenTag>), new ActiproSoftware.Text.Utility.PropertyDictionary.Creator<ActiproUtilities.SimpleTokenTagger>(new Garviro.REPL.CodeCompletion.SimpleTokenTaggerFactory(document).Invoke));
      return (global::ActiproSoftware.Text.Tagging.ITagger<T>)tagger;
    } else {
      return null;
    }
  }
}
/// <summary>
/// Syntax language for one F# document: the constructor builds every provider from that document
/// and registers them, and the public members give access to the same instances.
/// </summary>
[Serializable]
public class FSharpSyntaxLanguage : global::ActiproSoftware.Text.Implementation.SyntaxLanguage {
  /// <summary>
  /// Registers the lexer, token tagger, IntelliPrompt providers, outlining, squiggle, colour
  /// preview, indent guide and note services for one F# document.
  /// </summary>
  public FSharpSyntaxLanguage(SourceServices.FSharpDocument document) : base("F#") {
    // The styles, adornment layers and outlining definitions the services read are made by the
    // static initialiser of REPL/CodeCompletion.cs.
    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Garviro.REPL.CodeCompletion).TypeHandle);
    // The reference cell stays empty while the providers are built and is pointed at this instance
    // only once every field is set. ReRegisterTagger receives both the cell and this.
    FSharpRef<FSharpSyntaxLanguage> self = new FSharpRef<FSharpSyntaxLanguage>(null);
    taggerProvider = new FSharpTokenTaggerProvider();
    // The lexer starts with no defines, so every conditional block is lexed as if none is defined.
    lexer = new FSharpLexer(new String[0], new Garviro.REPL.CodeCompletion.ReRegisterTagger(self, this));
    quickInfoProvider = new FSharpQuickInfoProvider(document);
    completionProvider = new FSharpCompletionProvider(document);
    codeDocumentTaggerProvider = new global::ActiproSoftware.Text.Tagging.Implementation.CodeDocumentTaggerProvider<FSharpSquiggleTagger>();
    adornerTaggerProvider = new global::ActiproSoftware.Text.Tagging.Implementation.CodeDocumentTaggerProvider<global::ActiproUtilities.IntraTextSpacerCollectionTaggerB>();
    adornmentManagerProvider = new global::ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation.AdornmentManagerProvider<global::Garviro.CC.Adornments.IntraTextNoteAdornmentManager>("IntraTextNote");
    self.contents = this;
    // The lexer goes in under ILexer, so the editor reaches it through the service lookup; the
    // same instance is also returned by the Lexer property.
    RegisterService<global::ActiproSoftware.Text.Lexing.ILexer>(lexer);
    RegisterService<FSharpTokenTaggerProvider>(taggerProvider);
    RegisterService(completionProvider);
    RegisterService(quickInfoProvider);
    RegisterService(new FSharpParameterInfoProvider(document));
    RegisterService<global::ActiproSoftware.Text.Parsing.IParser>(new Outlining.FSharpOutliningParser());
    RegisterService<global::ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.IOutliner>(new Outlining.FSharpOutliner());
    RegisterService(codeDocumentTaggerProvider);
    RegisterService(adornerTaggerProvider);
    RegisterService(adornmentManagerProvider);
    RegisterService(new global::ActiproSoftware.Text.Tagging.Implementation.CodeDocumentTaggerProvider<ColorPreview.ColorPreviewTagger>());
    RegisterService(new global::ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation.AdornmentManagerProvider<ColorPreview.ColorPreviewAdornmentManager>("ColorPreview"));
    RegisterService(new global::ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation.AdornmentManagerProvider<IndentAdorner.IndentAdornerManager>("Indents"));
    // Indentation is taken over by NoIndentProvider in place of the base language's default.
    RegisterService<global::ActiproSoftware.Windows.Controls.SyntaxEditor.IIndentProvider>(new Garviro.REPL.CodeCompletion.NoIndentProvider());
  }
  internal FSharpTokenTaggerProvider taggerProvider;
  public FSharpTokenTaggerProvider TaggerProvider {
    get {
      return taggerProvider;
    }
  }
  internal FSharpQuickInfoProvider quickInfoProvider;
  public FSharpQuickInfoProvider QuickInfoProvider {
    get {
      return quickInfoProvider;
    }
  }
  internal global::ActiproSoftware.Text.Tagging.Implementation.CodeDocumentTaggerProvider<FSharpSquiggleTagger> codeDocumentTaggerProvider;
  /// <summary>
  /// The tagger comes from the same provider instance registered as a service, asked for
  /// ISquiggleTag on this document and cast to FSharpSquiggleTagger.
  /// </summary>
  public FSharpSquiggleTagger SquiggleTagger(global::ActiproSoftware.Text.ICodeDocument doc) {
    return (FSharpSquiggleTagger)codeDocumentTaggerProvider.GetTagger<global::ActiproSoftware.Text.Tagging.ISquiggleTag>(doc);
  }
  internal FSharpCompletionProvider completionProvider;
  public FSharpCompletionProvider CompletionProvider {
    get {
      return completionProvider;
    }
  }
  internal FSharpLexer lexer;
  public FSharpLexer Lexer {
    get {
      return lexer;
    }
  }
  internal global::ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation.AdornmentManagerProvider<global::Garviro.CC.Adornments.IntraTextNoteAdornmentManager> adornmentManagerProvider;
  internal global::ActiproSoftware.Text.Tagging.Implementation.CodeDocumentTaggerProvider<global::ActiproUtilities.IntraTextSpacerCollectionTaggerB> adornerTaggerProvider;
  /// <summary>
  /// Same pattern as SquiggleTagger: the registered spacer provider is asked for
  /// IIntraTextSpacerTag on the document, and the result is cast.
  /// </summary>
  public global::ActiproUtilities.IntraTextSpacerCollectionTaggerB NoteTagger(global::ActiproSoftware.Text.ICodeDocument doc) {
    return (global::ActiproUtilities.IntraTextSpacerCollectionTaggerB)adornerTaggerProvider.GetTagger<global::ActiproSoftware.Text.Tagging.IIntraTextSpacerTag>(doc);
  }
  public global::Garviro.CC.Adornments.IntraTextNoteAdornmentManager NoteAdornmentManager(global::ActiproSoftware.Windows.Controls.SyntaxEditor.ITextView view) {
    // The manager is looked up per view through the provider registered under the "IntraTextNote"
    // key.
    return (global::Garviro.CC.Adornments.IntraTextNoteAdornmentManager)adornmentManagerProvider.GetAdornmentManager(view);
  }
}
}
namespace Garviro.IDE.UI {
/// <summary>
/// Routed commands exposed as read-only static properties; this class gives the fields no initial
/// value, so each property reads null until its field is assigned.
/// </summary>
[Serializable]
public class IDECommands {
  internal static RoutedUICommand runSelected;
  public static RoutedUICommand RunSelected {
    get {
      return runSelected;
    }
  }
  internal static RoutedUICommand runLine;
  public static RoutedUICommand RunLine {
    get {
      return runLine;
    }
  }
  internal static RoutedUICommand runDocument;
  public static RoutedUICommand RunDocument {
    get {
      return runDocument;
    }
  }
  internal static RoutedUICommand compileWinEXE;
  public static RoutedUICommand CompileWinEXE {
    get {
      return compileWinEXE;
    }
  }
  internal static RoutedUICommand compileEXE;
  public static RoutedUICommand CompileEXE {
    get {
      return compileEXE;
    }
  }
  internal static RoutedUICommand compileDLL;
  public static RoutedUICommand CompileDLL {
    get {
      return compileDLL;
    }
  }
  internal static RoutedUICommand compileInstaller;
  public static RoutedUICommand CompileInstaller {
    get {
      return compileInstaller;
    }
  }
  internal static RoutedUICommand interruptBuiltInFSI;
  public static RoutedUICommand InterruptBuiltInFSI {
    get {
      return interruptBuiltInFSI;
    }
  }
  internal static RoutedUICommand resetBuiltInFSI;
  public static RoutedUICommand ResetBuiltInFSI {
    get {
      return resetBuiltInFSI;
    }
  }
  internal static RoutedUICommand switchLanguage;
  public static RoutedUICommand SwitchLanguage {
    get {
      return switchLanguage;
    }
  }
}
[Serializable]
public class Resources {
  /// <summary>
  /// Reading ConsoleStyle forces the lazy value, so its factory runs on the first read only and
  /// later reads return the same Style.
  /// </summary>
  internal static Lazy<System.Windows.Style> consoleStyle;
  public static System.Windows.Style ConsoleStyle {
    get {
      return LazyExtensions.Force<System.Windows.Style>(consoleStyle);
    }
  }
}
}
