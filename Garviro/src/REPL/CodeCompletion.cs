/*
 * Provides F# editing support for a SyntaxEditor view: shared highlighting styles, adornment
 * layers and outlining node definitions, completion and parameter-info content, squiggle tags and
 * lexer cache upkeep. The static constructor fills the static fields and the registries that
 * editor types read later, so it has to run before any view asks for a style or layer. Completion
 * runs as a chain of async steps: RequestDeclarations asks the document for declarations, and
 * HandleDeclarations switches to the UI context. PopulateSession then adds one item per
 * declaration through AddCompletionItem and finally runs OpenSession. The lexer cache is rebuilt
 * by UpdateCacheAsync and UpdateCacheBody, which re-tokenize an edited line range with
 * PopulateLines and ScanLine and carry each line's end state into the next line. When that end
 * state changes, ContinueRepopulate rebuilds the lines after the range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Media;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using Microsoft.FSharp.Control;
using LineTokenizer = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpLineTokenizer;
using TokenInformation = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpTokenInfo;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Garviro.CC;
using Garviro.CC.Adornments;
using static Garviro.CC.ColorPreview;
using static Garviro.CC.IndentAdorner;
using static Garviro.CC.Outlining;

namespace Garviro.REPL {
  internal static partial class CodeCompletion {
    /// <summary>
    /// Token filter built once in the static constructor. For each token it gives Some () or None,
    /// so callers use it as a yes/no match that composes with F# option code.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IToken, FSharpOption<Unit>> identifierToken;

    /// <summary>
    /// Same shape as identifierToken, built from DefaultTokenFilter paired with a DefaultId
    /// instance.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IToken, FSharpOption<Unit>> defaultToken;

    /// <summary>
    /// Same shape as identifierToken, built from OperatorTokenFilter paired with an OperatorId
    /// instance.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IToken, FSharpOption<Unit>> operatorToken;

    /// <summary>
    /// A string-to-string function object. The static constructor assigns it an EscapeHtml
    /// instance.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<string, string> textFormatter;

    /// <summary>
    /// Holds AmbientHighlightingStyleRegistry.Instance, the same registry the constructor registers
    /// the warning, error and note styles on. Because the field is static readonly, only the static
    /// constructor can set it.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IHighlightingStyleRegistry registry;

    /// <summary>
    /// Created empty in the static constructor. Its keys are strings and its values are
    /// ClassificationType instances.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly Dictionary<string, ClassificationType> classificationTypes;

    /// <summary>
    /// The result of check("Comment", …), kept so tagging code can reuse the same classification
    /// type object instead of looking it up again.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IClassificationType commentClassificationType;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IClassificationType delimiterClassificationType;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IClassificationType identifierClassificationType;

    /// <summary>
    /// The keyword and preprocessor keyword types are registered with the same opaque blue brush,
    /// so the two look alike on screen.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IClassificationType keywordClassificationType;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IClassificationType stringClassificationType;

    /// <summary>
    /// Registered with a light grey foreground, which sets inactive code apart from the coloured
    /// categories.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IClassificationType inactiveCodeClassificationType;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IClassificationType preprocessorKeywordClassificationType;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IClassificationType numberClassificationType;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly IClassificationType operatorClassificationType;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static int initStage;

    /// <summary>
    /// Static setup runs once per AppDomain, on first use of CodeCompletion. It fills the shared
    /// style registry, the adornment layers and the outlining definitions that the editor types
    /// read later, so each definition has to exist before any view asks for it.
    /// </summary>
    static CodeCompletion() {
      // Each token filter is built around its own id object from Garviro.CC.Utilities. None of the
      // three depends on the registry work further down, so their place at the top carries no
      // ordering need.
      identifierToken = new Garviro.CC.Utilities.IdentifierTokenFilter(new Garviro.CC.Utilities.IdentifierId());
      defaultToken = new Garviro.CC.Utilities.DefaultTokenFilter(new Garviro.CC.Utilities.DefaultId());
      operatorToken = new Garviro.CC.Utilities.OperatorTokenFilter(new Garviro.CC.Utilities.OperatorId());
      // The formatter is stored as a plain FSharpFunc<string, string>, so callers apply it with
      // Invoke like any F# function.
      textFormatter = new Garviro.CC.Utilities.EscapeHtml();

      // Warnings and compiler errors get foreground-only styles here. SquiggleTagSequence copies
      // the classification type from each stored error onto its tag, and these entries decide the
      // squiggle colour.
      AmbientHighlightingStyleRegistry.Instance.Register(ClassificationTypes.Warning, new HighlightingStyle(new SolidColorBrush(Colors.Blue)));
      AmbientHighlightingStyleRegistry.Instance.Register(ClassificationTypes.CompilerError, new HighlightingStyle(new SolidColorBrush(Colors.Red)));

      // The intra-text custom layer is ordered after the text foreground, so its adornments draw
      // over the glyphs.
      IntraTextCustomAdornmentManager.layerDefinition = new AdornmentLayerDefinition("IntraTextCustom", new Ordering[] { new Ordering(AdornmentLayerDefinitions.TextForeground.Key, OrderPlacement.After) });

      // The note classification types have to be created before they are registered below.
      IntraTextNoteTag.noteAcceptedClassificationType = new ClassificationType("NoteAccepted", "Note (accepted)");
      // The constructor arguments are a key and a display name, for example "NotePending" with
      // "Note (pending)".
      IntraTextNoteTag.notePendingClassificationType = new ClassificationType("NotePending", "Note (pending)");
      IntraTextNoteTag.noteRejectedClassificationType = new ClassificationType("NoteRejected", "Note (rejected)");

      // Note styles set only a background, with a null foreground. The alpha of 64 out of 255 is
      // about 25% opacity, so the note text stays readable under the tint.
      AmbientHighlightingStyleRegistry.Instance.Register(IntraTextNoteTag.noteAcceptedClassificationType, new HighlightingStyle(null, new SolidColorBrush(Color.FromArgb(64, 108, 226, 108))));
      // Pending notes use a yellow tint with the same alpha of 64 as the accepted and rejected
      // notes, so only the hue differs between the three states.
      AmbientHighlightingStyleRegistry.Instance.Register(IntraTextNoteTag.notePendingClassificationType, new HighlightingStyle(null, new SolidColorBrush(Color.FromArgb(64, 255, 242, 0))));
      AmbientHighlightingStyleRegistry.Instance.Register(IntraTextNoteTag.noteRejectedClassificationType, new HighlightingStyle(null, new SolidColorBrush(Color.FromArgb(64, 226, 108, 108))));

      // The note layer also sits after the text foreground, in the same place as the custom layer.
      IntraTextNoteAdornmentManager.layerDefinition = new AdornmentLayerDefinition("IntraTextNote", new Ordering[] { new Ordering(AdornmentLayerDefinitions.TextForeground.Key, OrderPlacement.After) });

      // Module and type nodes share the settings IsImplementation and "..." as collapsed content.
      // Only the key differs, and that key is what FSharpOutliningSource sees.
      OutliningNodeDefinition moduleDefinition = new OutliningNodeDefinition("Module");
      moduleDefinition.IsImplementation = true;
      moduleDefinition.DefaultCollapsedContent = "...";
      // The definition lives in a static field on FSharpOutliningSource. It has to be assigned
      // here before any outlining source creates a module node from it.
      FSharpOutliningSource.moduleNodeDefinition = moduleDefinition;

      OutliningNodeDefinition typeDefinition = new OutliningNodeDefinition("Type");
      typeDefinition.IsImplementation = true;
      typeDefinition.DefaultCollapsedContent = "...";
      // Same as the module definition: the static field has to be set before type nodes are
      // created.
      FSharpOutliningSource.typeNodeDefinition = typeDefinition;

      // Indent guides sit after the text background and under the foreground, so the text draws
      // over them.
      IndentAdornerManager.layerDefinition = new AdornmentLayerDefinition("Indents", new Ordering[] { new Ordering(AdornmentLayerDefinitions.TextBackground.Key, OrderPlacement.After) });

      // Colour previews are placed before the text foreground, so glyphs paint on top of the
      // preview swatches.
      ColorPreviewAdornmentManager.layerDefinition = new AdornmentLayerDefinition("ColorPreview", new Ordering[] { new Ordering(AdornmentLayerDefinitions.TextForeground.Key, OrderPlacement.Before) });

      // registry and classificationTypes have to be assigned before the check calls below, which
      // read them while registering each F# classification.
      registry = AmbientHighlightingStyleRegistry.Instance;
      // A new empty dictionary is created on every type initialisation. There is one per
      // AppDomain, because the static constructor runs once there.
      classificationTypes = new Dictionary<string, ClassificationType>();

      // The cast to HighlightingStyleLineStyle uses the raw value 6, and each coloured style below
      // passes the same value. Delimiter, identifier, number and operator take a default style, so
      // they keep the editor's default look.
      commentClassificationType = FSharpClassificationTypes.check("Comment", new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 0, 128, 0)), null, null, null, (HighlightingStyleLineStyle)6));
      // new HighlightingStyle() sets no brush. Delimiters therefore draw with whatever the editor
      // uses by default.
      delimiterClassificationType = FSharpClassificationTypes.check("Delimiter", new HighlightingStyle());
      identifierClassificationType = FSharpClassificationTypes.check("Identifier", new HighlightingStyle());
      keywordClassificationType = FSharpClassificationTypes.check("Keyword", new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 0, 0, 255)), null, null, null, (HighlightingStyleLineStyle)6));
      stringClassificationType = FSharpClassificationTypes.check("String", new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 128, 0, 0)), null, null, null, (HighlightingStyleLineStyle)6));
      // Colors.LightGray is a named WPF colour, unlike the FromArgb values on the nearby lines.
      inactiveCodeClassificationType = FSharpClassificationTypes.check("InactiveCode", new HighlightingStyle(new SolidColorBrush(Colors.LightGray), null, null, null, (HighlightingStyleLineStyle)6));
      preprocessorKeywordClassificationType = FSharpClassificationTypes.check("PreprocessorKeyword", new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 0, 0, 255)), null, null, null, (HighlightingStyleLineStyle)6));
      numberClassificationType = FSharpClassificationTypes.check("Number", new HighlightingStyle());
      operatorClassificationType = FSharpClassificationTypes.check("Operator", new HighlightingStyle());
    }

    [Serializable]
    internal sealed partial class SquiggleTagSequence : GeneratedSequenceBase<TagSnapshotRange<ISquiggleTag>> {
      /// <summary>
      /// The owning tagger. Its currentErrors list is read for every requested range, and its
      /// document gives the current snapshot that errors are moved into.
      /// </summary>
      public FSharpSquiggleTagger @this;

      /// <summary>
      /// The requested ranges. When this is null, GenerateNext ends at once with state 4.
      /// </summary>
      public NormalizedTextSnapshotRangeCollection snapshotRanges;

      /// <summary>
      /// The outer range being matched. It is reset to default when its inner error loop is done.
      /// </summary>
      public TextSnapshotRange snapshotRange;

      /// <summary>
      /// The error fields from here to tag hold the values of the error being examined, so they
      /// survive across a yield. They are cleared before the next error is read.
      /// </summary>
      public IClassificationType errorType;

      public TextSnapshotRange errorRange;

      public string _errorMessage;

      public TextSnapshotRange translatedRange;

      public SquiggleTag tag;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<TextSnapshotRange, IClassificationType, string> matchValue;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<TextSnapshotRange> @enum;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<Tuple<TextSnapshotRange, IClassificationType, string>> errorEnumerator;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public TagSnapshotRange<ISquiggleTag> current;

      /// <summary>
      /// Returns 1 with current set when a tag is yielded, and 0 at the end. A null range
      /// collection gives an empty sequence rather than an exception.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<TagSnapshotRange<ISquiggleTag>> next) {
        // The first call opens the outer enumerator. A null collection goes straight to state 4,
        // so CheckClose then reports nothing to dispose.
        if (pc == 0) {
          if (snapshotRanges == null) {
            pc = 4;
            current = null;
            return 0;
          }
          @enum = ((IEnumerable<TextSnapshotRange>)snapshotRanges).GetEnumerator();
          pc = 1;
        } else if (pc == 3) {
          tag = null;
          translatedRange = default(TextSnapshotRange);
          _errorMessage = null;
          errorRange = default(TextSnapshotRange);
          errorType = null;
          matchValue = null;
          pc = 2;
        }
        // One loop handles both levels. State 1 advances the outer range and falls into the inner
        // read, and state 2 reads the next error directly.
        while (pc == 1 || pc == 2) {
          if (pc == 1) {
            // Outer ranges exhausted: the enumerator is disposed and nulled so Close will not
            // dispose it again, and the method returns 0.
            if (!@enum.MoveNext()) {
              pc = 4;
              LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
              @enum = null;
              break;
            }
            snapshotRange = @enum.Current;
            // currentErrors is enumerated again for every requested range. With R ranges and E
            // errors the cost is R×E translations, for example 3 ranges × 50 errors = 150.
            errorEnumerator = ((IEnumerable<Tuple<TextSnapshotRange, IClassificationType, string>>)@this.currentErrors).GetEnumerator();
            pc = 2;
          }
          // When the errors run out for this range, the loop goes back to state 1 for the next
          // range. Each range restarts from the first error.
          if (!errorEnumerator.MoveNext()) {
            pc = 1;
            LanguagePrimitives.IntrinsicFunctions.Dispose(errorEnumerator);
            errorEnumerator = null;
            snapshotRange = default(TextSnapshotRange);
            continue;
          }
          // Each tuple is unpacked into fields rather than locals, so the values are still there
          // after a yield.
          matchValue = errorEnumerator.Current;
          errorType = matchValue.Item2;
          errorRange = matchValue.Item1;
          _errorMessage = matchValue.Item3;
          // Errors are stored against the snapshot they were reported on, so each one is moved
          // into the current snapshot before the containment test. A range whose text was removed
          // is skipped.
          translatedRange = errorRange.TranslateTo(@this.document.CurrentSnapshot, (TextRangeTrackingModes)12);
          if (!translatedRange.IsDeleted) {
            // The tag is built before the intersection test. When the range misses, it is dropped
            // at the null assignment below.
            SquiggleTag squiggleTag = new SquiggleTag();
            squiggleTag.ClassificationType = errorType;
            tag = squiggleTag;
            // An error is yielded for each requested range it reaches, so one that spans lines or
            // runs past a range's edge still gets its squiggle.
            if (snapshotRange.IntersectsWith(translatedRange)) {
              // State 3 makes the next call clear this error's fields before it reads the next
              // one.
              pc = 3;
              current = new TagSnapshotRange<ISquiggleTag>(translatedRange, tag);
              return 1;
            }
            tag = null;
          }
          // Reached for deleted ranges and for ranges that miss. The fields are cleared and the
          // loop reads the next error.
          translatedRange = default(TextSnapshotRange);
          _errorMessage = null;
          errorRange = default(TextSnapshotRange);
          errorType = null;
          matchValue = null;
        }
        current = null;
        return 0;
      }

      /// <summary>
      /// Disposes whichever enumerators are still live for the current state. Default covers states
      /// 2 and 3, where both the inner and outer enumerators are open. The loop repeats until pc is
      /// 4. If disposal throws, the last exception is rethrown after cleanup.
      /// </summary>
      public override void Close() {
        // Only the last exception from disposal is kept. If more than one Dispose throws, the
        // earlier ones are lost.
        Exception error = null;
        while (pc != 4) {
          try {
            switch (pc) {
              // Nothing has been opened yet, so the code after the switch just marks the sequence
              // finished.
              case 0:
                break;
              // Between ranges only the outer enumerator is open.
              case 1:
                pc = 4;
                LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
                break;
              default:
                // pc is set to 1 before the inner Dispose. If that Dispose throws, the next pass
                // of the while loop still disposes the outer enumerator through case 1.
                pc = 1;
                LanguagePrimitives.IntrinsicFunctions.Dispose(errorEnumerator);
                // pc is set to 4 before the outer Dispose, so a throw there ends the loop rather
                // than retrying the same disposal.
                pc = 4;
                LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
                break;
            }
            pc = 4;
            current = null;
          } catch (Exception e) {
            error = e;
          }
        }
        // Rethrowing after the loop means all enumerators get a chance to be disposed before the
        // error reaches the caller.
        if (error != null) {
          throw error;
        }
      }

      /// <summary>
      /// True only in states 1 to 3, the states in which an enumerator may still be open and Close
      /// has work to do.
      /// </summary>
      public override bool CheckClose {
        get {
          return pc != 0 && pc != 4;
        }
      }

      [DebuggerNonUserCode]
      public override TagSnapshotRange<ISquiggleTag> LastGenerated {
        get {
          return current;
        }
      }

      [DebuggerNonUserCode]
      public override IEnumerator<TagSnapshotRange<ISquiggleTag>> GetFreshEnumerator() {
        // Each fresh enumerator starts at pc 0 and keeps only the owning tagger and the requested
        // ranges.
        return new SquiggleTagSequence(@this, snapshotRanges, default(TextSnapshotRange), null, default(TextSnapshotRange), null, default(TextSnapshotRange), null, null, null, null, 0, null);
      }
    }

    /// <summary>
    /// Second stage of the curried two-string formatter. It holds the function that still waits for
    /// the last string and passes it through.
    /// </summary>
    [Serializable]
    internal class DeclarationFormatRest : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      internal DeclarationFormatRest(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }

      /// <summary>
      /// Applies the final argument and returns the finished string.
      /// </summary>
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }

    [Serializable]
    internal class DeclarationFormat : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      internal DeclarationFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10) {
        FSharpFunc<string, string> rest = clo1.Invoke(arg10);
        return new DeclarationFormatRest(rest);
      }
    }

    [Serializable]
    internal sealed partial class DeclarationContentProvider : IContentProvider {
      /// <summary>
      /// The declaration whose name and description the tooltip shows.
      /// </summary>
      public Declaration decl;

      /// <summary>
      /// Builds the tooltip HTML when the content is asked for, not when the item is created. For
      /// example, a declaration named map with description D gives a blue "map", a line break, then
      /// D.
      /// </summary>
      object IContentProvider.GetContent() {
        FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("<span style=\"color: #0000ff;\">%s</span> <br/>%s"));
        // The name passes through ActiproHtml.escape, while the description is inserted as
        // GetDescription returns it. null is passed because the F# unit value is null.
        HtmlContentWithImagesProvider provider = new HtmlContentWithImagesProvider(FSharpFunc<string, string>.InvokeFast(new DeclarationFormat(format), Garviro.Utilities.ActiproHtml.escape(decl.Name), decl.GetDescription.Invoke(null)));
        return provider.GetContent();
      }
    }

    /// <summary>
    /// True for any character other than a letter, a digit or an underscore. An identifier that
    /// contains one is inserted wrapped in double backticks.
    /// </summary>
    [Serializable]
    internal class NeedsQuotingChar : FSharpFunc<char, bool> {
      internal NeedsQuotingChar() {
      }

      /// <summary>
      /// For example, 'a', '7' and '_' give false, while a space or '-' gives true.
      /// char.IsLetterOrDigit also accepts non-ASCII letters, so a name such as "café" is not
      /// quoted.
      /// </summary>
      public override bool Invoke(char c) {
        bool plain;
        if (char.IsLetterOrDigit(c)) {
          plain = true;
        } else {
          plain = c == '_';
        }
        return !plain;
      }
    }

    [Serializable]
    internal class AddCompletionItem : FSharpFunc<Declaration, FSharpAsync<Unit>> {
      /// <summary>
      /// The session that receives the items. The same session is later sorted and opened by
      /// OpenSession.
      /// </summary>
      public CompletionSession session;

      /// <summary>
      /// The async builder passed down the chain so that every step builds on the same builder.
      /// </summary>
      public FSharpAsyncBuilder builder;

      internal AddCompletionItem(CompletionSession session, FSharpAsyncBuilder builder) {
        this.session = session;
        this.builder = builder;
      }

      /// <summary>
      /// Adds one completion entry per declaration. The display text stays the raw name, while
      /// preText is what gets inserted, for example "my value" inserts "``my value``" and "foo"
      /// inserts "foo".
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Declaration declaration) {
        // The declaration's glyph is mapped to a common image for the list icon.
        CommonImage commonimage = Garviro.CC.Utilities.getCommonImage(declaration.Glyph);
        IContentProvider description = new DeclarationContentProvider(declaration);
        string preText;
        // StringModule.Exists is true if any character needs quoting, so one space anywhere is
        // enough to wrap the whole name.
        if (StringModule.Exists(new NeedsQuotingChar(), declaration.Name)) {
          preText = "``" + declaration.Name + "``";
        } else {
          preText = declaration.Name;
        }
        // Arguments in order: the display text (the raw name), the image, the lazy description,
        // the inserted text, and an empty suffix.
        session.Items.Add(new CompletionItem(declaration.Name, new CommonImageSourceProvider(commonimage), description, preText, ""));
        // Adding an item is synchronous. Zero returns an async that does nothing, which For needs
        // as a per-item step.
        return builder.Zero();
      }
    }

    [Serializable]
    internal partial class OpenSession : FSharpFunc<Unit, FSharpAsync<Unit>> {
      /// <summary>
      /// The completion provider. It supplies the comparer used for sorting.
      /// </summary>
      public FSharpCompletionProvider @this;

      public IEditorView view;

      public CompletionSession session;

      public FSharpAsyncBuilder builder;

      /// <summary>
      /// Runs after every item has been added, so sorting happens once on the full list before the
      /// session opens on the view.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unitVar) {
        // Sorting with the provider's searchComparer sets the order the user sees in the list.
        session.SortItems(@this.searchComparer);
        // Open is given the view the request came from, so the list appears in that editor.
        session.Open(view);
        return builder.Zero();
      }
    }

    [Serializable]
    internal partial class PopulateSession : FSharpFunc<Unit, FSharpAsync<Unit>> {
      public FSharpCompletionProvider @this;

      public IEditorView view;

      public CompletionSession session;

      public FSharpAsyncBuilder builder;

      /// <summary>
      /// The declarations returned by the compiler for this request.
      /// </summary>
      public Declaration[] decls;

      /// <summary>
      /// Adds all declarations first, then opens the session. Combine with Delay keeps opening
      /// until the For loop has finished.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unitVar) {
        return builder.Combine(builder.For(decls, new AddCompletionItem(session, builder)), builder.Delay(new OpenSession(@this, view, session, builder)));
      }
    }

    [Serializable]
    internal partial class HandleDeclarations : FSharpFunc<FSharpOption<Declaration[]>, FSharpAsync<Unit>> {
      /// <summary>
      /// The fields here are copied from RequestDeclarations so that the later steps can reach the
      /// same provider, view and session.
      /// </summary>
      public FSharpCompletionProvider @this;

      public IEditorView view;

      /// <summary>
      /// The context captured by the caller. It is only used when declarations are present.
      /// </summary>
      public SynchronizationContext uiContext;

      public CompletionSession session;

      public FSharpAsyncBuilder builder;

      /// <summary>
      /// When the compiler returns no declarations, nothing is shown and no session opens.
      /// Otherwise the work moves to the captured UI context first, since session items and Open
      /// touch the editor.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(FSharpOption<Declaration[]> result) {
        // F# None is null, so a null result means no declarations and the chain ends with Zero.
        if (result != null) {
          Declaration[] decls = result.Value;
          // SwitchToContext moves the rest of the work onto uiContext before PopulateSession runs.
          return builder.Bind(FSharpAsync.SwitchToContext(uiContext), new PopulateSession(@this, view, session, builder, decls));
        }
        return builder.Zero();
      }
    }

    [Serializable]
    internal partial class RequestDeclarations : FSharpFunc<Unit, FSharpAsync<Unit>> {
      public FSharpCompletionProvider @this;

      public IEditorView view;

      /// <summary>
      /// The line and char form the (line, char) tuple that is passed to the document query.
      /// </summary>
      public int line;

      public int @char;

      /// <summary>
      /// Passed unchanged to the document query together with the position.
      /// </summary>
      public PositionalInfo positionalInfo;

      public SynchronizationContext uiContext;

      public CompletionSession session;

      public FSharpAsyncBuilder builder;

      public override FSharpAsync<Unit> Invoke(Unit unitVar) {
        // Completion chain: ask the document for declarations at (line, char), then handle the
        // result on the UI context.
        return builder.Bind(@this.document.GetDeclarationsWithQuickRetry(new Tuple<int, int>(line, @char), positionalInfo), new HandleDeclarations(@this, view, uiContext, session, builder));
      }
    }

    /// <summary>
    /// Last stage of the four-string signature formatter. It takes the description text and returns
    /// the finished HTML.
    /// </summary>
    [Serializable]
    internal class SignatureFormat4 : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo4;

      internal SignatureFormat4(FSharpFunc<string, string> clo4) {
        this.clo4 = clo4;
      }

      public override string Invoke(string arg40) {
        return clo4.Invoke(arg40);
      }
    }

    /// <summary>
    /// Third stage. It applies the type text and wraps the remainder in SignatureFormat4.
    /// </summary>
    [Serializable]
    internal class SignatureFormat3 : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo3;

      internal SignatureFormat3(FSharpFunc<string, FSharpFunc<string, string>> clo3) {
        this.clo3 = clo3;
      }

      public override FSharpFunc<string, string> Invoke(string arg30) {
        FSharpFunc<string, string> rest = clo3.Invoke(arg30);
        return new SignatureFormat4(rest);
      }
    }

    /// <summary>
    /// Second stage. It applies the joined parameter list and wraps the remainder in
    /// SignatureFormat3.
    /// </summary>
    [Serializable]
    internal class SignatureFormat2 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo2;

      internal SignatureFormat2(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo2) {
        this.clo2 = clo2;
      }

      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg20) {
        FSharpFunc<string, FSharpFunc<string, string>> rest = clo2.Invoke(arg20);
        return new SignatureFormat3(rest);
      }
    }

    /// <summary>
    /// First stage. It applies the name and wraps the remainder. InvokeFast in
    /// GenerateSignatureHtml supplies the four strings in order: name, parameters, type,
    /// description.
    /// </summary>
    [Serializable]
    internal class SignatureFormat1 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> clo1;

      internal SignatureFormat1(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Invoke(string arg10) {
        FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> rest = clo1.Invoke(arg10);
        return new SignatureFormat2(rest);
      }
    }

    /// <summary>
    /// A two-argument function used with ArrayModule.MapIndexed, where i is the 0-based element
    /// index and p the parameter text.
    /// </summary>
    [Serializable]
    internal class HighlightParameter : OptimizedClosures.FSharpFunc<int, string, string> {
      /// <summary>
      /// The 1-based position to bold, as passed in by GenerateSignatureHtml.
      /// </summary>
      public int argIndex;

      internal HighlightParameter(int argIndex) {
        this.argIndex = argIndex;
      }

      /// <summary>
      /// argIndex is 1-based here, matching shownIndex from AddSignatureItem. The parameter at
      /// position argIndex - 1 is bolded, for example argIndex 2 bolds the second parameter.
      /// </summary>
      public override string Invoke(int i, string p) {
        if (i == argIndex - 1) {
          // The match wraps the parameter in bold tags, and every other parameter is returned
          // unchanged.
          return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("<b>%s</b>")).Invoke(p);
        }
        return p;
      }
    }

    [Serializable]
    internal class GenerateSignatureHtml : OptimizedClosures.FSharpFunc<CompilerParamInfo, int, string> {
      internal GenerateSignatureHtml() {
      }

      /// <summary>
      /// Every parameter, the Type text and the Description text are escaped before being placed into the
      /// HTML. The parameters are joined with ", ".
      /// </summary>
      public override string Invoke(CompilerParamInfo pi, int argIndex) {
        // Four placeholders: name, parameter list, type, description. The first three share the
        // blue span and the description follows a line break.
        FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>, Unit, string, string, Tuple<string, string, string, string>>("<span style=\"color: Blue;\">%s(%s)%s</span><br/><span stype=\"color: Black;\">%s</span>"));
        FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> formatter = new SignatureFormat1(format);
        string name = pi.Name;
        FSharpFunc<int, FSharpFunc<string, string>> highlight = new HighlightParameter(argIndex);
        // The same escape function is used for the parameters here and for Type and Description
        // below.
        FSharpFunc<string, string> escape = Garviro.CC.Utilities.escape;
        string[] parameters = pi.ParamDescs;
        if (parameters == null) {
          // Guards the array map below. A null parameter array raises
          // ArgumentNullException("array").
          Operators.Raise<Unit>(new ArgumentNullException("array"));
        }
        // Each parameter is escaped before the bold tags are added, so the tags themselves are not
        // escaped.
        string[] escaped = new string[parameters.Length];
        for (int k = 0; k < parameters.Length; k++) {
          escaped[k] = escape.Invoke(parameters[k]);
        }
        // MapIndexed passes 0-based indexes. With argIndex 2 the element at index 1 is bolded, for
        // example x and y give "x, <b>y</b>" when escaping leaves both unchanged.
        string[] highlighted = ArrayModule.MapIndexed(highlight, escaped);
        // The name is used as it is, the joined list is separated by ", ", and an empty parameter
        // array gives "name()" followed by the type.
        return FSharpFunc<string, string>.InvokeFast(formatter, name, StringModule.Concat(", ", highlighted), Garviro.CC.Utilities.escape.Invoke(pi.Type), Garviro.CC.Utilities.escape.Invoke(pi.Description));
      }
    }

    [Serializable]
    internal class AddSignatureItem : FSharpFunc<CompilerParamInfo, Unit> {
      /// <summary>
      /// The parameter-info session that each overload's item is added to.
      /// </summary>
      public IParameterInfoSession session;

      /// <summary>
      /// 0-based index of the argument being typed. It becomes the 1-based shownIndex below.
      /// </summary>
      public int argIndex;

      /// <summary>
      /// Curried HTML builder, normally a GenerateSignatureHtml. It is applied to the overload and
      /// then to the 1-based index.
      /// </summary>
      public FSharpFunc<CompilerParamInfo, FSharpFunc<int, string>> genHtml;

      internal AddSignatureItem(IParameterInfoSession session, int argIndex, FSharpFunc<CompilerParamInfo, FSharpFunc<int, string>> genHtml) {
        this.session = session;
        this.argIndex = argIndex;
        this.genHtml = genHtml;
      }

      public override Unit Invoke(CompilerParamInfo pi) {
        // Highlights the next argument, capped at Count. For example with argIndex 3 and Count 2, the
        // second parameter is bolded instead of going past the end.
        int shownIndex = (argIndex + 1 > pi.Count) ? pi.Count : (argIndex + 1);
        // One SignatureItem per overload, with HtmlContentProvider wrapping the generated HTML
        // string.
        session.Items.Add(new SignatureItem(new HtmlContentProvider(FSharpFunc<CompilerParamInfo, int>.InvokeFast(genHtml, pi, shownIndex))));
        return null;
      }
    }

    [Serializable]
    internal class HasMoreParameters : FSharpFunc<CompilerParamInfo, bool> {
      /// <summary>
      /// 0-based index of the argument being typed, compared against each overload's parameter
      /// count.
      /// </summary>
      public int argIndex;

      internal HasMoreParameters(int argIndex) {
        this.argIndex = argIndex;
      }

      /// <summary>
      /// Keeps only overloads with more than argIndex parameters, so they can still accept the
      /// argument being typed.
      /// </summary>
      public override bool Invoke(CompilerParamInfo pi) {
        // For example, with argIndex 1, overloads with 0 or 1 parameters are dropped and overloads
        // with 2 or more are kept.
        return pi.Count > argIndex;
      }
    }

    [Serializable]
    internal partial class RememberSelection : FSharpFunc<int, Unit> {
      /// <summary>
      /// The provider that holds the selectedIndexes store shared across sessions.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpParameterInfoProvider @this;

      /// <summary>
      /// The offset that serves as the key in selectedIndexes.
      /// </summary>
      public int offset;

      /// <summary>
      /// The name stored next to the index, which lets a later lookup compare it against the
      /// current name.
      /// </summary>
      public string name;

      /// <summary>
      /// Stores the overload the user picked, keyed by offset and tagged with the name, so it can
      /// be looked up later.
      /// </summary>
      public override Unit Invoke(int index) {
        // Writing through the indexer keeps one entry per offset, and a later selection at the
        // same offset takes its place.
        @this.selectedIndexes[offset] = new Tuple<string, int>(name, index);
        return null;
      }
    }

    /// <summary>
    /// Subscribe half of an F# event wrapper over the session's SelectionChanged event, matched by
    /// RemoveSelectionChangedHandler.
    /// </summary>
    [Serializable]
    internal class AddSelectionChangedHandler : FSharpFunc<EventHandler, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IParameterInfoSession eventTarget;

      internal AddSelectionChangedHandler(IParameterInfoSession eventTarget) {
        this.eventTarget = eventTarget;
      }

      public override Unit Invoke(EventHandler eventDelegate) {
        // The F# handler is wrapped in a System.EventHandler before it is attached.
        eventTarget.SelectionChanged += new System.EventHandler(eventDelegate);
        return null;
      }
    }

    /// <summary>
    /// Unsubscribe half that matches AddSelectionChangedHandler.
    /// </summary>
    [Serializable]
    internal class RemoveSelectionChangedHandler : FSharpFunc<EventHandler, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IParameterInfoSession eventTarget;

      internal RemoveSelectionChangedHandler(IParameterInfoSession eventTarget) {
        this.eventTarget = eventTarget;
      }

      public override Unit Invoke(EventHandler eventDelegate) {
        eventTarget.SelectionChanged -= new System.EventHandler(eventDelegate);
        return null;
      }
    }

    /// <summary>
    /// Adapts a curried F# callback (sender, then args) to the two-parameter delegate shape that
    /// .NET events need.
    /// </summary>
    [Serializable]
    internal sealed class SelectionChangedInvoker {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

      public SelectionChangedInvoker(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback) {
        this.callback = callback;
      }

      internal void Invoke(object sender, EventArgs e) {
        // InvokeFast applies both arguments in one call.
        FSharpFunc<object, EventArgs>.InvokeFast(callback, sender, e);
      }
    }

    /// <summary>
    /// Builds an EventHandler from an F# callback by wrapping it in a SelectionChangedInvoker and
    /// binding its Invoke method.
    /// </summary>
    [Serializable]
    internal class CreateSelectionChangedHandler : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler> {
      internal CreateSelectionChangedHandler() {
      }

      public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback) {
        return new SelectionChangedInvoker(callback).Invoke;
      }
    }

    [Serializable]
    internal class RememberOnSelectionChanged : FSharpFunc<EventArgs, Unit> {
      /// <summary>
      /// The session whose DisplaySelectedIndex is read on each change.
      /// </summary>
      public IParameterInfoSession session;

      /// <summary>
      /// Usually a RememberSelection, which stores the converted index.
      /// </summary>
      public FSharpFunc<int, Unit> rememberSelection;

      internal RememberOnSelectionChanged(IParameterInfoSession session, FSharpFunc<int, Unit> rememberSelection) {
        this.session = session;
        this.rememberSelection = rememberSelection;
      }

      /// <summary>
      /// DisplaySelectedIndex is treated as 1-based. It is converted to 0-based and clamped so it
      /// never falls below 0.
      /// </summary>
      public override Unit Invoke(EventArgs args) {
        int lowest = 0;
        // For example, DisplaySelectedIndex 3 gives 2, 1 gives 0, and 0 gives -1, which the
        // comparison below turns into 0.
        int selected = session.DisplaySelectedIndex - 1;
        if (lowest < selected) {
          return rememberSelection.Invoke(selected);
        }
        return rememberSelection.Invoke(lowest);
      }
    }

    /// <summary>
    /// Last stage of a four-argument formatter, taking the final int.
    /// </summary>
    [Serializable]
    internal class ContextFormat4 : FSharpFunc<int, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<int, string> clo4;

      internal ContextFormat4(FSharpFunc<int, string> clo4) {
        this.clo4 = clo4;
      }

      public override string Invoke(int arg40) {
        return clo4.Invoke(arg40);
      }
    }

    /// <summary>
    /// Third stage. It applies the first int and wraps the rest.
    /// </summary>
    [Serializable]
    internal class ContextFormat3 : FSharpFunc<int, FSharpFunc<int, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<int, FSharpFunc<int, string>> clo3;

      internal ContextFormat3(FSharpFunc<int, FSharpFunc<int, string>> clo3) {
        this.clo3 = clo3;
      }

      public override FSharpFunc<int, string> Invoke(int arg30) {
        FSharpFunc<int, string> rest = clo3.Invoke(arg30);
        return new ContextFormat4(rest);
      }
    }

    /// <summary>
    /// Second stage. It applies a string and wraps the rest.
    /// </summary>
    [Serializable]
    internal class ContextFormat2 : FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>> clo2;

      internal ContextFormat2(FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>> clo2) {
        this.clo2 = clo2;
      }

      public override FSharpFunc<int, FSharpFunc<int, string>> Invoke(string arg20) {
        FSharpFunc<int, FSharpFunc<int, string>> rest = clo2.Invoke(arg20);
        return new ContextFormat3(rest);
      }
    }

    /// <summary>
    /// First stage of the context formatter. Its arguments in order are a string array, a string
    /// and two ints, and each stage wraps the remainder of the curried function.
    /// </summary>
    [Serializable]
    internal class ContextFormat1 : FSharpFunc<string[], FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string[], FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>>> clo1;

      internal ContextFormat1(FSharpFunc<string[], FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>> Invoke(string[] arg10) {
        FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>> rest = clo1.Invoke(arg10);
        return new ContextFormat2(rest);
      }
    }

    /// <summary>
    /// Yields every entry of positionalInfo.PriorNames and then name. For example, PriorNames a and
    /// b with name c give a, b, c, and empty PriorNames give only c.
    /// </summary>
    [Serializable]
    internal sealed class PriorNamesWithName : GeneratedSequenceBase<string> {
      /// <summary>
      /// The name appended after all prior names.
      /// </summary>
      public string name;

      public PositionalInfo positionalInfo;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string v;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<string> @enum;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string current;

      public PriorNamesWithName(string name, PositionalInfo positionalInfo, string v, IEnumerator<string> @enum, int pc, string current) {
        this.name = name;
        this.positionalInfo = positionalInfo;
        this.v = v;
        this.@enum = @enum;
        this.pc = pc;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<string> next) {
        // The first call opens PriorNames. Later calls resume from the stored state.
        if (pc == 0) {
          @enum = ((IEnumerable<string>)positionalInfo.PriorNames).GetEnumerator();
          pc = 1;
        } else if (pc == 2) {
          v = null;
        } else if (pc == 3) {
          pc = 4;
        }
        if (pc == 1 || pc == 2) {
          if (@enum.MoveNext()) {
            v = @enum.Current;
            pc = 2;
            current = v;
            return 1;
          }
          // pc is set to 4 before Dispose, so a throwing Dispose leaves the sequence finished and
          // Close does not try again.
          pc = 4;
          LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
          @enum = null;
          pc = 3;
          // The extra name is appended only once PriorNames is used up, so it is always the final
          // element.
          current = name;
          return 1;
        }
        current = null;
        return 0;
      }

      /// <summary>
      /// Only states 1 and 2 hold an open enumerator. States 0 and 3 are just marked finished, and
      /// a single pass sets pc to 4.
      /// </summary>
      public override void Close() {
        Exception error = null;
        while (pc != 4) {
          try {
            if (pc == 1 || pc == 2) {
              pc = 4;
              LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
            }
            pc = 4;
            current = null;
          } catch (Exception e) {
            error = e;
          }
        }
        if (error != null) {
          throw error;
        }
      }

      /// <summary>
      /// States 0, 3 and 4 have nothing to dispose.
      /// </summary>
      public override bool CheckClose {
        get {
          return pc == 1 || pc == 2;
        }
      }

      [DebuggerNonUserCode]
      public override string LastGenerated {
        get {
          return current;
        }
      }

      [DebuggerNonUserCode]
      public override IEnumerator<string> GetFreshEnumerator() {
        // A fresh enumerator keeps name and positionalInfo and restarts at state 0, so the
        // sequence can be enumerated again.
        return new PriorNamesWithName(name, positionalInfo, null, null, 0, null);
      }
    }

    [Serializable]
    internal class SetupSession : FSharpFunc<Tuple<IParameterInfoSession, int, string, int, bool>, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpParameterInfoProvider provider;

      internal SetupSession(FSharpParameterInfoProvider provider) {
        this.provider = provider;
      }

      public override Unit Invoke(Tuple<IParameterInfoSession, int, string, int, bool> tupledArg) {
        provider.setupSession(tupledArg.Item1, tupledArg.Item2, tupledArg.Item3, tupledArg.Item4, tupledArg.Item5);
        return null;
      }
    }

    /// <summary>
    /// Returns the error moved into the view's current snapshot, but only when that range contains
    /// the context range. Otherwise it returns None.
    /// </summary>
    [Serializable]
    internal class ErrorAtRange : FSharpFunc<Tuple<TextSnapshotRange, IClassificationType, string>, FSharpOption<Tuple<TextSnapshotRange, IClassificationType, string>>> {
      public IEditorView view;

      public Garviro.CC.TextRangeContext textRangeContext;

      internal ErrorAtRange(IEditorView view, Garviro.CC.TextRangeContext textRangeContext) {
        this.view = view;
        this.textRangeContext = textRangeContext;
      }

      public override FSharpOption<Tuple<TextSnapshotRange, IClassificationType, string>> Invoke(Tuple<TextSnapshotRange, IClassificationType, string> tupledArg) {
        TextSnapshotRange range = tupledArg.Item1;
        IClassificationType errorType = tupledArg.Item2;
        string errorMessage = tupledArg.Item3;
        TextSnapshotRange value = range.TranslateTo(view.CurrentSnapshot, TextRangeTrackingModes.Default);
        if (value.Contains(textRangeContext.Range)) {
          return FSharpOption<Tuple<TextSnapshotRange, IClassificationType, string>>.Some(new Tuple<TextSnapshotRange, IClassificationType, string>(value, errorType, errorMessage));
        }
        return null;
      }
    }

    /// <summary>
    /// Yields each entry of positionalInfo.PriorNames and then tokenText as the final element. For
    /// example, empty PriorNames with tokenText t give only t.
    /// </summary>
    [Serializable]
    internal sealed class PriorNamesWithToken : GeneratedSequenceBase<string> {
      /// <summary>
      /// The text yielded after the prior names have been used up.
      /// </summary>
      public string tokenText;

      public PositionalInfo positionalInfo;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string v;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<string> @enum;

      /// <summary>
      /// Same states as in PriorNamesWithName: 0 start, 1 and 2 reading, 3 after the final text, 4
      /// done.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string current;

      public PriorNamesWithToken(string tokenText, PositionalInfo positionalInfo, string v, IEnumerator<string> @enum, int pc, string current) {
        this.tokenText = tokenText;
        this.positionalInfo = positionalInfo;
        this.v = v;
        this.@enum = @enum;
        this.pc = pc;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<string> next) {
        if (pc == 0) {
          @enum = ((IEnumerable<string>)positionalInfo.PriorNames).GetEnumerator();
          pc = 1;
        } else if (pc == 2) {
          v = null;
        } else if (pc == 3) {
          pc = 4;
        }
        if (pc == 1 || pc == 2) {
          if (@enum.MoveNext()) {
            v = @enum.Current;
            pc = 2;
            current = v;
            return 1;
          }
          // The enumerator is disposed before the final text is yielded, so nothing stays open
          // while tokenText is current.
          pc = 4;
          LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
          @enum = null;
          pc = 3;
          current = tokenText;
          return 1;
        }
        current = null;
        return 0;
      }

      /// <summary>
      /// Disposes the PriorNames enumerator only when it is still open, in state 1 or 2.
      /// </summary>
      public override void Close() {
        Exception error = null;
        while (pc != 4) {
          try {
            if (pc == 1 || pc == 2) {
              pc = 4;
              LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
            }
            pc = 4;
            current = null;
          } catch (Exception e) {
            error = e;
          }
        }
        if (error != null) {
          throw error;
        }
      }

      public override bool CheckClose {
        get {
          return pc == 1 || pc == 2;
        }
      }

      [DebuggerNonUserCode]
      public override string LastGenerated {
        get {
          return current;
        }
      }

      [DebuggerNonUserCode]
      public override IEnumerator<string> GetFreshEnumerator() {
        // Restarts at state 0 with the same tokenText and positionalInfo.
        return new PriorNamesWithToken(tokenText, positionalInfo, null, null, 0, null);
      }
    }

    /// <summary>
    /// Also yields each of positionalInfo.PriorNames and then tokenText. PriorNames x with
    /// tokenText y give x, y.
    /// </summary>
    [Serializable]
    internal sealed class PriorNamesWithTokenText : GeneratedSequenceBase<string> {
      public string tokenText;

      public PositionalInfo positionalInfo;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string v;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<string> @enum;

      /// <summary>
      /// 0 means not started, 1 and 2 mean reading PriorNames, 3 means tokenText was yielded, and 4
      /// means finished.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string current;

      public PriorNamesWithTokenText(string tokenText, PositionalInfo positionalInfo, string v, IEnumerator<string> @enum, int pc, string current) {
        this.tokenText = tokenText;
        this.positionalInfo = positionalInfo;
        this.v = v;
        this.@enum = @enum;
        this.pc = pc;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<string> next) {
        if (pc == 0) {
          @enum = ((IEnumerable<string>)positionalInfo.PriorNames).GetEnumerator();
          pc = 1;
        } else if (pc == 2) {
          v = null;
        } else if (pc == 3) {
          pc = 4;
        }
        if (pc == 1 || pc == 2) {
          if (@enum.MoveNext()) {
            v = @enum.Current;
            pc = 2;
            current = v;
            return 1;
          }
          pc = 4;
          LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
          @enum = null;
          pc = 3;
          // tokenText is yielded even when it is null or empty. No filtering takes place.
          current = tokenText;
          return 1;
        }
        current = null;
        return 0;
      }

      /// <summary>
      /// Disposes the PriorNames enumerator only in states 1 and 2.
      /// </summary>
      public override void Close() {
        Exception error = null;
        while (pc != 4) {
          try {
            if (pc == 1 || pc == 2) {
              pc = 4;
              LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
            }
            pc = 4;
            current = null;
          } catch (Exception e) {
            error = e;
          }
        }
        if (error != null) {
          throw error;
        }
      }

      public override bool CheckClose {
        get {
          return pc == 1 || pc == 2;
        }
      }

      [DebuggerNonUserCode]
      public override string LastGenerated {
        get {
          return current;
        }
      }

      [DebuggerNonUserCode]
      public override IEnumerator<string> GetFreshEnumerator() {
        // A new state machine at state 0, reading the same PriorNames again.
        return new PriorNamesWithTokenText(tokenText, positionalInfo, null, null, 0, null);
      }
    }

    [Serializable]
    internal sealed partial class TokenKeySequence : GeneratedSequenceBase<string> {
      /// <summary>
      /// The token id object whose maxTokens sets the upper bound of the range.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTokenId @this;

      /// <summary>
      /// The number being formatted, reset to 0 when resuming after a yield.
      /// </summary>
      public int i;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<int> @enum;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string current;

      /// <summary>
      /// Yields "FSharpTokenKey1" through "FSharpTokenKey{maxTokens}", inclusive and formatted with
      /// the invariant culture. A maxTokens below 1 yields nothing. Here 3 is the finished state.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<string> next) {
        if (pc == 0) {
          // Range from 1 to maxTokens with step 1, both ends inclusive.
          @enum = Operators.OperatorIntrinsics.RangeInt32(1, 1, @this.maxTokens).GetEnumerator();
          pc = 1;
        } else if (pc == 2) {
          i = 0;
        }
        if (pc == 1 || pc == 2) {
          if (@enum.MoveNext()) {
            i = @enum.Current;
            pc = 2;
            // For example, i = 12 gives "FSharpTokenKey12". The invariant culture keeps the digits
            // the same on every system locale.
            current = "FSharpTokenKey" + i.ToString((string)null, CultureInfo.InvariantCulture);
            return 1;
          }
          // pc is set to 3 before the dispose so that a throwing Dispose still leaves the sequence
          // finished.
          pc = 3;
          LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
          @enum = null;
          pc = 3;
        }
        current = null;
        return 0;
      }

      public override void Close() {
        Exception error = null;
        while (pc != 3) {
          try {
            // Any state other than 0 that reaches here still holds the range enumerator. State 3
            // never enters the loop.
            if (pc != 0) {
              pc = 3;
              LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
            }
            pc = 3;
            current = null;
          } catch (Exception e) {
            error = e;
          }
        }
        if (error != null) {
          throw error;
        }
      }

      /// <summary>
      /// True only in states 1 and 2, while the range enumerator may be open.
      /// </summary>
      public override bool CheckClose {
        get {
          return pc != 0 && pc != 3;
        }
      }

      [DebuggerNonUserCode]
      public override string LastGenerated {
        get {
          return current;
        }
      }

      [DebuggerNonUserCode]
      public override IEnumerator<string> GetFreshEnumerator() {
        // Restarts at state 0 with the same token id, so maxTokens is read again on each new
        // enumeration.
        return new TokenKeySequence(@this, 0, null, 0, null);
      }
    }

    [Serializable]
    internal sealed partial class EmptyDisposable : IDisposable {
      /// <summary>
      /// Empty Dispose, used where a disposable is required but nothing needs releasing.
      /// </summary>
      void IDisposable.Dispose() {
      }
    }

    /// <summary>
    /// Subscribe half of an F# event wrapper over the document's TextChanging event.
    /// </summary>
    [Serializable]
    internal class AddTextChangingHandler : FSharpFunc<EventHandler<TextSnapshotChangingEventArgs>, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ITextDocument eventTarget;

      internal AddTextChangingHandler(ITextDocument eventTarget) {
        this.eventTarget = eventTarget;
      }

      public override Unit Invoke(EventHandler<TextSnapshotChangingEventArgs> eventDelegate) {
        eventTarget.TextChanging += eventDelegate;
        return null;
      }
    }

    /// <summary>
    /// Unsubscribe half that matches AddTextChangingHandler.
    /// </summary>
    [Serializable]
    internal class RemoveTextChangingHandler : FSharpFunc<EventHandler<TextSnapshotChangingEventArgs>, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ITextDocument eventTarget;

      internal RemoveTextChangingHandler(ITextDocument eventTarget) {
        this.eventTarget = eventTarget;
      }

      public override Unit Invoke(EventHandler<TextSnapshotChangingEventArgs> eventDelegate) {
        eventTarget.TextChanging -= eventDelegate;
        return null;
      }
    }

    /// <summary>
    /// Adapts a curried F# callback to the (sender, args) shape of
    /// EventHandler&lt;TextSnapshotChangingEventArgs&gt;.
    /// </summary>
    [Serializable]
    internal sealed class TextChangingInvoker {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<object, FSharpFunc<TextSnapshotChangingEventArgs, Unit>> callback;

      public TextChangingInvoker(FSharpFunc<object, FSharpFunc<TextSnapshotChangingEventArgs, Unit>> callback) {
        this.callback = callback;
      }

      internal void Invoke(object sender, TextSnapshotChangingEventArgs e) {
        // InvokeFast applies sender and args in one call.
        FSharpFunc<object, TextSnapshotChangingEventArgs>.InvokeFast(callback, sender, e);
      }
    }

    /// <summary>
    /// Builds the typed event delegate from an F# callback through TextChangingInvoker.
    /// </summary>
    [Serializable]
    internal class CreateTextChangingHandler : FSharpFunc<FSharpFunc<object, FSharpFunc<TextSnapshotChangingEventArgs, Unit>>, EventHandler<TextSnapshotChangingEventArgs>> {
      internal CreateTextChangingHandler() {
      }

      public override EventHandler<TextSnapshotChangingEventArgs> Invoke(FSharpFunc<object, FSharpFunc<TextSnapshotChangingEventArgs, Unit>> callback) {
        return new EventHandler<TextSnapshotChangingEventArgs>(new TextChangingInvoker(callback).Invoke);
      }
    }

    [Serializable]
    internal class UpdateTokensOnChange : FSharpFunc<TextSnapshotChangingEventArgs, Unit> {
      /// <summary>
      /// The lexer whose token cache is updated when the text changes.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpLexer lexer;

      internal UpdateTokensOnChange(FSharpLexer lexer) {
        this.lexer = lexer;
      }

      /// <summary>
      /// Re-lexing starts from the changing event.
      /// </summary>
      public override Unit Invoke(TextSnapshotChangingEventArgs args) {
        // The event arguments are passed through unchanged, so the lexer sees the change that is
        // about to happen.
        lexer.updateTokens(args);
        return null;
      }
    }

    [Serializable]
    internal class ForwardToken : FSharpFunc<Tuple<FSharpToken, MyLexicalScopeStateNode>, bool> {
      /// <summary>
      /// The receiver that each parsed token is handed to.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILexerTarget target;

      internal ForwardToken(ILexerTarget target) {
        this.target = target;
      }

      /// <summary>
      /// Its return value is passed straight back to the caller as the lexer target's answer.
      /// </summary>
      public override bool Invoke(Tuple<FSharpToken, MyLexicalScopeStateNode> tupledArg) {
        FSharpToken token = tupledArg.Item1;
        MyLexicalScopeStateNode scope = tupledArg.Item2;
        // The token and its lexical scope node are unpacked from the tuple and passed on as two
        // arguments.
        return target.OnTokenParsed(token, scope);
      }
    }

    [Serializable]
    internal partial class PopulateLines : OptimizedClosures.FSharpFunc<int, long, Unit> {
      /// <summary>
      /// The lexer that owns the line tokenizer used for each line.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpLexer @this;

      /// <summary>
      /// Last line to tokenize, inclusive. When i starts above it, nothing is done.
      /// </summary>
      public int endLine;

      /// <summary>
      /// Lines are read from this snapshot, so the indexes from i to endLine have to exist in it.
      /// </summary>
      public ITextSnapshot snapshot;

      /// <summary>
      /// Indexed by line number. Each entry is that line's tokens together with the lex state at
      /// the line's end.
      /// </summary>
      public Tuple<FSharpList<TokenInformation>, long>[] cache;

      /// <summary>
      /// Curried scanner, normally a ScanLine, taking a tokenizer, the start state and an
      /// accumulator.
      /// </summary>
      public FSharpFunc<LineTokenizer, FSharpFunc<long, FSharpFunc<FSharpList<TokenInformation>, Tuple<FSharpList<TokenInformation>, long>>>> populateLine;

      /// <summary>
      /// Tokenizes lines i to endLine inclusive. Each line starts from the lex state the previous
      /// line ended with, so multi-line constructs carry over, and the cache stores each line's
      /// tokens together with its end state.
      /// </summary>
      public override Unit Invoke(int i, long lexState) {
        while (i <= endLine) {
          // A new tokenizer is made from each line's text and scanned from the carried state.
          ITextSnapshotLine line = snapshot.Lines[i];
          LineTokenizer tokenizer = @this.lexer.CreateLineTokenizer(line.Text);
          // Scanning starts with an empty accumulator on every line, so tokens never leak across
          // lines.
          Tuple<FSharpList<TokenInformation>, long> result = FSharpFunc<LineTokenizer, long>.InvokeFast(populateLine, tokenizer, lexState, FSharpList<TokenInformation>.Empty);
          cache[i] = result;
          // The state carries forward. For example, a line that ends inside a multi-line comment
          // passes that state on, so the next line starts in the comment.
          lexState = result.Item2;
          i = i + 1;
        }
        return null;
      }
    }

    [Serializable]
    internal class ScanLine : OptimizedClosures.FSharpFunc<LineTokenizer, long, FSharpList<TokenInformation>, Tuple<FSharpList<TokenInformation>, long>> {
      internal ScanLine() {
      }

      /// <summary>
      /// Collects tokens by prepending them, then reverses once at the end so they come out in
      /// source order. The state returned is the one from the final scan, which produced no token.
      /// </summary>
      public override Tuple<FSharpList<TokenInformation>, long> Invoke(LineTokenizer tokenizer, long lexState, FSharpList<TokenInformation> acc) {
        while (true) {
          // ScanToken returns the next token, or None, together with the state after the scan.
          Tuple<FSharpOption<TokenInformation>, long> scanned = tokenizer.ScanToken(lexState);
          // None is null. When no token comes back the line is done.
          if (scanned.Item1 == null) {
            return new Tuple<FSharpList<TokenInformation>, long>(ListModule.Reverse(acc), scanned.Item2);
          }
          // Prepending keeps each step constant-time. For tokens A then B the accumulator goes
          // from empty to [A] to [B; A], and Reverse gives [A; B].
          acc = FSharpList<TokenInformation>.Cons(scanned.Item1.Value, acc);
          lexState = scanned.Item2;
        }
      }
    }

    /// <summary>
    /// Blocks the calling thread until the computation ends.
    /// </summary>
    [Serializable]
    internal class RunSynchronously : FSharpFunc<FSharpAsync<Unit>, Unit> {
      internal RunSynchronously() {
      }

      public override Unit Invoke(FSharpAsync<Unit> computation) {
        // The two nulls are F# None for the timeout and the cancellation token, so the library
        // defaults apply.
        return FSharpAsync.RunSynchronously(computation, null, null);
      }
    }

    /// <summary>
    /// Starts the computation and returns at once without waiting for it.
    /// </summary>
    [Serializable]
    internal class StartAsync : FSharpFunc<FSharpAsync<Unit>, Unit> {
      internal StartAsync() {
      }

      public override Unit Invoke(FSharpAsync<Unit> computation) {
        // null is None for the cancellation token, so the default token is used.
        FSharpAsync.Start(computation, null);
        return null;
      }
    }

    [Serializable]
    internal partial class ContinueRepopulate : FSharpFunc<long, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpLexer @this;

      /// <summary>
      /// Last line of the range just re-lexed.
      /// </summary>
      public int endLine;

      /// <summary>
      /// The snapshot that the rebuilt cache describes.
      /// </summary>
      public ITextSnapshot latest;

      /// <summary>
      /// The cache being filled. Its length matches the line count of latest.
      /// </summary>
      public Tuple<FSharpList<TokenInformation>, long>[] newCache;

      /// <summary>
      /// The state at the end of endLine after re-lexing.
      /// </summary>
      public long newLexState;

      /// <summary>
      /// If the re-lexed range now ends in a different lexer state than before, every later line
      /// may tokenize differently, so the rest of the cache is rebuilt. If the state is the same,
      /// the lines copied over stay valid.
      /// </summary>
      public override Unit Invoke(long oldState) {
        if (oldState != newLexState) {
          int start = endLine + 1;
          // When the range already reaches the last line there is nothing after it, and no rebuild
          // runs.
          if (newCache.Length - start > 0) {
            @this.populateCacheRange(start, newCache.Length - 1, latest, newCache);
          }
        }
        return null;
      }
    }

    [Serializable]
    internal partial class UpdateCacheBody : FSharpFunc<Unit, FSharpAsync<Unit>> {
      /// <summary>
      /// The lexer whose cache field is replaced.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpLexer @this;

      /// <summary>
      /// First and last lines to re-lex, inclusive, in latest's line numbering.
      /// </summary>
      public int startLine;

      public int endLine;

      public ITextSnapshot latest;

      /// <summary>
      /// The cache as read when the job ran, compared against the new states.
      /// </summary>
      public Tuple<FSharpList<TokenInformation>, long>[] oldCache;

      /// <summary>
      /// Chooses whether this update resets through the dispatcher.
      /// </summary>
      public bool shouldExecuteImmediately;

      public FSharpAsyncBuilder builder;

      /// <summary>
      /// The new cache is sized to the latest line count and published on the owner before being
      /// filled. Lines outside the edited range are copied from the old cache first.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unitVar) {
        // ZeroCreate fills the array with nulls, so each entry stays null until a copy or re-lex
        // writes it.
        Tuple<FSharpList<TokenInformation>, long>[] newCache = ArrayModule.ZeroCreate<Tuple<FSharpList<TokenInformation>, long>>(((ICollection)latest.Lines).Count);
        @this.cache = newCache;
        @this.copyCacheRange(oldCache, newCache, startLine);
        FSharpOption<long> oldState;
        // The old end-of-range state is known only when that line existed and was cached. If it is
        // unknown, no follow-up rebuild happens.
        if (oldCache.Length <= endLine) {
          oldState = null;
        } else {
          Tuple<FSharpList<TokenInformation>, long> oldEntry = oldCache[endLine];
          if (oldEntry == null) {
            oldState = null;
          } else {
            // Snd takes the end-of-line lex state from the cached tuple.
            oldState = FSharpOption<long>.Some(Operators.Snd(oldEntry));
          }
        }
        // The returned state belongs to endLine and is handed to ContinueRepopulate.
        long newLexState = @this.populateCacheRange(startLine, endLine, latest, newCache);
        // Iterate runs ContinueRepopulate only when oldState is Some. When it is None no rebuild
        // past endLine happens.
        OptionModule.Iterate(new ContinueRepopulate(@this, endLine, latest, newCache, newLexState), oldState);
        if (!shouldExecuteImmediately) {
          // Resets through the dispatcher only on the deferred path.
          Garviro.Utilities.Dispatcher.invoke(@this.reset);
        }
        // The body does its work synchronously when run, and Zero completes the async.
        return builder.Zero();
      }
    }

    [Serializable]
    internal partial class UpdateCacheAsync : FSharpFunc<Unit, FSharpAsync<Unit>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpLexer @this;

      /// <summary>
      /// The inclusive line range to re-lex, passed through to UpdateCacheBody.
      /// </summary>
      public int startLine;

      public int endLine;

      public ITextSnapshot latest;

      public bool shouldExecuteImmediately;

      /// <summary>
      /// Runs when the serial executor takes the job, so the old cache is the one the job before
      /// it published.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unitVar) {
        // DefaultAsyncBuilder is the builder behind F# async blocks.
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        // Volatile.Read returns the most recently published cache reference, including one written
        // on another thread.
        Tuple<FSharpList<TokenInformation>, long>[] oldCache = Volatile.Read(ref @this.cache);
        // Delay defers the body, so nothing is read or written until the async is started.
        return builder.Delay(new UpdateCacheBody(@this, startLine, endLine, latest, oldCache, shouldExecuteImmediately, builder));
      }
    }

    /// <summary>
    /// Gives the start offset of a text change.
    /// </summary>
    [Serializable]
    internal class ChangeStartOffset : FSharpFunc<ITextChangeOperation, int> {
      internal ChangeStartOffset() {
      }

      /// <summary>
      /// Assumes every operation is a ranged change. Any other kind fails on the cast.
      /// </summary>
      public override int Invoke(ITextChangeOperation op) {
        return ((ITextChangeRangedOperation)op).StartOffset;
      }
    }

    /// <summary>
    /// Gives the largest offset a text change touches.
    /// </summary>
    [Serializable]
    internal class ChangeEndOffset : FSharpFunc<ITextChangeOperation, int> {
      internal ChangeEndOffset() {
      }

      /// <summary>
      /// The furthest point the change affects, taking whichever end is larger between the
      /// insertion end and the deletion end.
      /// </summary>
      public override int Invoke(ITextChangeOperation op) {
        // For example, replacing 5 characters at offset 10 with 2 gives insertion end 12 and
        // deletion end 15, so 15 is returned.
        int insertionEnd = ((ITextChangeRangedOperation)op).InsertionEndOffset;
        int deletionEnd = ((ITextChangeRangedOperation)op).DeletionEndOffset;
        if (insertionEnd < deletionEnd) {
          return deletionEnd;
        }
        return insertionEnd;
      }
    }

    /// <summary>
    /// Maps an offset to a line index after clamping it to the snapshot.
    /// </summary>
    [Serializable]
    internal class LineIndexAtOffset : OptimizedClosures.FSharpFunc<ITextSnapshot, int, int> {
      internal LineIndexAtOffset() {
      }

      /// <summary>
      /// Clamps the offset into the snapshot range before looking up its line. For example, offset
      /// 120 in a 0–100 snapshot resolves to the line at 100.
      /// </summary>
      public override int Invoke(ITextSnapshot snapshot, int offset) {
        int start = ((ITextRangeProvider)snapshot).TextRange.StartOffset;
        // Lower clamp. A negative offset such as -5 resolves to the snapshot start.
        int clamped = start < offset ? offset : start;
        int end = ((ITextRangeProvider)snapshot).TextRange.EndOffset;
        clamped = clamped < end ? clamped : end;
        return snapshot.Lines.IndexOf(clamped);
      }
    }

    [Serializable]
    internal partial class RebuildCache : FSharpFunc<Unit, Unit> {
      /// <summary>
      /// The lexer whose relex rebuilds the full range.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpLexer @this;

      /// <summary>
      /// The snapshot to re-lex from start to end.
      /// </summary>
      public ITextSnapshot latest;

      public override Unit Invoke(Unit unitVar) {
        // The last line index. An empty line collection gives -1 here.
        int lastLine = ((ICollection)latest.Lines).Count - 1;
        // An empty snapshot still rebuilds line 0, because endLine is never negative.
        int endLine = 0 < lastLine ? lastLine : 0;
        @this.relex(0, endLine, latest);
        return null;
      }
    }

    /// <summary>
    /// Drops the running offset from a fold state and keeps only the token option.
    /// </summary>
    [Serializable]
    internal class TokenOfResult : FSharpFunc<Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>, FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>> {
      internal TokenOfResult() {
      }

      public override FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>> Invoke(Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int> tuple) {
        // Fst takes the token option and discards the offset.
        return Operators.Fst(tuple);
      }
    }

    [Serializable]
    internal partial class CreateToken : FSharpFunc<TokenInformation, Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>> {
      /// <summary>
      /// The lexer that turns compiler token info into editor tokens.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpLexer @this;

      /// <summary>
      /// The snapshot the token offsets refer to.
      /// </summary>
      public ITextSnapshot latest;

      /// <summary>
      /// Snapshot offset where this token starts. The returned offset is where the next one starts.
      /// </summary>
      public int offset;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>> previous;

      public override Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int> Invoke(TokenInformation tok) {
        // Columns are inclusive, so the length is right minus left plus 1. For example, columns
        // 4–6 give length 3, and the next token's offset advances by 3.
        int length = tok.RightColumn - tok.LeftColumn + 1;
        // tryCreateActiproToken may return None. The offset still advances, so later tokens stay
        // aligned.
        return new Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>(@this.tryCreateActiproToken(latest, offset, length, tok), offset + length);
      }
    }

    [Serializable]
    internal partial class CreateTokenFolder : FSharpFunc<Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>, FSharpFunc<TokenInformation, Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpLexer @this;

      public ITextSnapshot latest;

      /// <summary>
      /// Fold step over one line's tokens. The state (previous, offset) becomes a function of the
      /// next token. For example, a line at offset 100 with columns 0–2 then 3–3 gives tokens at
      /// 100 (length 3) and 103 (length 1).
      /// </summary>
      public override FSharpFunc<TokenInformation, Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int>> Invoke(Tuple<FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>>, int> tupledArg) {
        FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>> previous = tupledArg.Item1;
        int offset = tupledArg.Item2;
        return new CreateToken(@this, latest, offset, previous);
      }
    }

    /// <summary>
    /// Folding with this over a sequence returns Some of its last element, or the initial value
    /// when the sequence is empty.
    /// </summary>
    [Serializable]
    internal class KeepLast : OptimizedClosures.FSharpFunc<FSharpOption<FSharpToken>, FSharpToken, FSharpOption<FSharpToken>> {
      internal KeepLast() {
      }

      /// <summary>
      /// Fold step that keeps only the most recent token, which yields the last one.
      /// </summary>
      public override FSharpOption<FSharpToken> Invoke(FSharpOption<FSharpToken> previous, FSharpToken x) {
        return FSharpOption<FSharpToken>.Some(x);
      }
    }

    /// <summary>
    /// Projects a (token, scope) pair down to the token.
    /// </summary>
    [Serializable]
    internal class TokenOnly : FSharpFunc<Tuple<FSharpToken, MyLexicalScopeStateNode>, FSharpToken> {
      internal TokenOnly() {
      }

      public override FSharpToken Invoke(Tuple<FSharpToken, MyLexicalScopeStateNode> tuple) {
        return Operators.Fst(tuple);
      }
    }

    [Serializable]
    internal sealed partial class TokenSequence : GeneratedSequenceBase<Tuple<FSharpToken, MyLexicalScopeStateNode>> {
      /// <summary>
      /// The lexer that supplies tokenizeLine for each line.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpLexer @this;

      /// <summary>
      /// The inclusive line range min to max. When min is greater than max the sequence is empty.
      /// </summary>
      public int min;

      public int max;

      /// <summary>
      /// The snapshot passed to tokenizeLine for every line.
      /// </summary>
      public ITextSnapshot snapshot;

      public int i;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<int> @enum;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<FSharpToken, MyLexicalScopeStateNode> v;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<Tuple<FSharpToken, MyLexicalScopeStateNode>> lineTokenEnumerator;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<FSharpToken, MyLexicalScopeStateNode> current;

      /// <summary>
      /// Flattens tokenizeLine across lines min..max inclusive. pc is 1 between lines, 2/3 inside a
      /// line, 4 done.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<Tuple<FSharpToken, MyLexicalScopeStateNode>> next) {
        if (pc == 0) {
          // Range from min to max with step 1, both ends inclusive.
          @enum = Operators.OperatorIntrinsics.RangeInt32(min, 1, max).GetEnumerator();
          pc = 1;
        } else if (pc == 3) {
          v = null;
        }
        while (pc == 1 || pc == 2 || pc == 3) {
          if (pc == 1) {
            if (!@enum.MoveNext()) {
              pc = 4;
              LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
              @enum = null;
              pc = 4;
              break;
            }
            i = @enum.Current;
            // A new token enumerator is opened for each line and disposed when that line is used
            // up.
            lineTokenEnumerator = @this.tokenizeLine(i, snapshot).GetEnumerator();
            pc = 2;
          }
          // Yields the line's tokens in order. State 3 clears v on the next call before
          // continuing.
          if (lineTokenEnumerator.MoveNext()) {
            v = lineTokenEnumerator.Current;
            pc = 3;
            current = v;
            return 1;
          }
          pc = 1;
          LanguagePrimitives.IntrinsicFunctions.Dispose(lineTokenEnumerator);
          lineTokenEnumerator = null;
          // Line finished. The loop goes back to state 1 for the next line.
          i = 0;
        }
        current = null;
        return 0;
      }

      /// <summary>
      /// Releases the line enumerator before the range enumerator.
      /// </summary>
      public override void Close() {
        Exception error = null;
        while (pc != 4) {
          try {
            switch (pc) {
              case 0:
                break;
              case 1:
                pc = 4;
                LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
                break;
              default:
                // pc is set to 1 before the line Dispose, so if it throws, the next pass still
                // disposes the range enumerator.
                pc = 1;
                LanguagePrimitives.IntrinsicFunctions.Dispose(lineTokenEnumerator);
                pc = 4;
                LanguagePrimitives.IntrinsicFunctions.Dispose(@enum);
                break;
            }
            pc = 4;
            current = null;
          } catch (Exception e) {
            error = e;
          }
        }
        if (error != null) {
          throw error;
        }
      }

      /// <summary>
      /// True while an enumerator may be open, in states 1 to 3.
      /// </summary>
      public override bool CheckClose {
        get {
          return pc != 0 && pc != 4;
        }
      }

      [DebuggerNonUserCode]
      public override Tuple<FSharpToken, MyLexicalScopeStateNode> LastGenerated {
        get {
          return current;
        }
      }

      [DebuggerNonUserCode]
      public override IEnumerator<Tuple<FSharpToken, MyLexicalScopeStateNode>> GetFreshEnumerator() {
        // Restarts at state 0 with the same lexer, range and snapshot.
        return new TokenSequence(@this, min, max, snapshot, 0, null, null, null, 0, null);
      }
    }

    [Serializable]
    internal sealed class SimpleTokenTaggerFactory {
      /// <summary>
      /// The document each created tagger is bound to.
      /// </summary>
      public ICodeDocument document;

      public SimpleTokenTaggerFactory(ICodeDocument document) {
        this.document = document;
      }

      /// <summary>
      /// A new tagger is made on each call, all for the same document.
      /// </summary>
      internal ActiproUtilities.SimpleTokenTagger Invoke() {
        return Local.MakeSimpleTokenTagger(document);
      }
    }

    [Serializable]
    internal partial class ReRegisterTagger : FSharpFunc<Unit, Unit> {
      /// <summary>
      /// A mutable reference cell. Its contents are read when Invoke runs, so the language has to
      /// be stored in it by then.
      /// </summary>
      public FSharpRef<FSharpSyntaxLanguage> @this;

      /// <summary>
      /// The language whose taggerProvider is unregistered and registered again.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpSyntaxLanguage language;

      /// <summary>
      /// Removes the tagger provider and registers it again, which refreshes tagging. A null
      /// reference is rejected by the CheckThis call.
      /// </summary>
      public override Unit Invoke(Unit unitVar) {
        // Unregistering comes first, so the same provider instance is registered only once.
        LanguagePrimitives.IntrinsicFunctions.CheckThis(@this.contents).UnregisterService(language.taggerProvider);
        LanguagePrimitives.IntrinsicFunctions.CheckThis(@this.contents).RegisterService<FSharpTokenTaggerProvider>(language.taggerProvider);
        return null;
      }
    }

    [Serializable]
    internal sealed partial class NoIndentProvider : IIndentProvider {
      /// <summary>
      /// Always returns indent 0 in block mode, ignoring the default amount.
      /// </summary>
      int IIndentProvider.GetIndentAmount(TextSnapshotOffset snapshotOffset, int defaultAmount) {
        return 0;
      }

      /// <summary>
      /// Block mode goes with the zero indent from GetIndentAmount.
      /// </summary>
      IndentMode IIndentProvider.Mode {
        get {
          return IndentMode.Block;
        }
      }
    }
  }
}
