/*
 * Constructors for the closure and sequence classes declared in CodeCompletion, each taking its
 * fields in declaration order. Every constructor only copies its arguments into the fields of the
 * same name: nothing is checked, so a null argument stays null. Arrays such as oldCache, newCache
 * and decls are stored by reference, so the closure and the caller share them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using TokenInformation = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpTokenInfo;
using Microsoft.FSharp.Core;
using Garviro.CC;

namespace Garviro.REPL {
  // Constructors of the closures in CodeCompletion.cs, taking their fields in order.
  internal static partial class CodeCompletion {
    partial class RebuildCache {
      internal RebuildCache(FSharpLexer @this, ITextSnapshot latest) {
        this.@this = @this;
        this.latest = latest;
      }
    }

    partial class ReRegisterTagger {
      internal ReRegisterTagger(FSharpRef<FSharpSyntaxLanguage> @this, FSharpSyntaxLanguage language) {
        this.@this = @this;
        this.language = language;
      }
    }

    partial class UpdateCacheAsync {
      internal UpdateCacheAsync(FSharpLexer @this, int startLine, int endLine, ITextSnapshot latest, bool shouldExecuteImmediately) {
        this.@this = @this;
        this.startLine = startLine;
        this.endLine = endLine;
        this.latest = latest;
        this.shouldExecuteImmediately = shouldExecuteImmediately;
      }
    }

    partial class UpdateCacheBody {
      /// <summary>
      /// Holds everything UpdateCacheAsync holds, plus oldCache and the async builder. Each
      /// oldCache entry pairs a token list with a long.
      /// </summary>
      internal UpdateCacheBody(FSharpLexer @this, int startLine, int endLine, ITextSnapshot latest, Tuple<FSharpList<TokenInformation>, long>[] oldCache, bool shouldExecuteImmediately, FSharpAsyncBuilder builder) {
        this.@this = @this;
        this.startLine = startLine;
        this.endLine = endLine;
        this.latest = latest;
        this.oldCache = oldCache;
        this.shouldExecuteImmediately = shouldExecuteImmediately;
        this.builder = builder;
      }
    }

    partial class ContinueRepopulate {
      /// <summary>
      /// newCache and newLexState are stored together with endLine and the snapshot, so the work
      /// can pick up where an earlier pass stopped.
      /// </summary>
      internal ContinueRepopulate(FSharpLexer @this, int endLine, ITextSnapshot latest, Tuple<FSharpList<TokenInformation>, long>[] newCache, long newLexState) {
        this.@this = @this;
        this.endLine = endLine;
        this.latest = latest;
        this.newCache = newCache;
        this.newLexState = newLexState;
      }
    }

    partial class SquiggleTagSequence {
      /// <summary>
      /// Every working value of the squiggle sequence (ranges, the current error tuple, the tag),
      /// both enumerators and pc with current are fields set here, so the whole state of an
      /// iteration lives in the object itself.
      /// </summary>
      internal SquiggleTagSequence(FSharpSquiggleTagger @this, NormalizedTextSnapshotRangeCollection snapshotRanges, TextSnapshotRange snapshotRange, IClassificationType errorType, TextSnapshotRange errorRange, string _errorMessage, TextSnapshotRange translatedRange, SquiggleTag tag, Tuple<TextSnapshotRange, IClassificationType, string> matchValue, IEnumerator<TextSnapshotRange> @enum, IEnumerator<Tuple<TextSnapshotRange, IClassificationType, string>> errorEnumerator, int pc, TagSnapshotRange<ISquiggleTag> current) {
        this.@this = @this;
        this.snapshotRanges = snapshotRanges;
        this.snapshotRange = snapshotRange;
        this.errorType = errorType;
        this.errorRange = errorRange;
        this._errorMessage = _errorMessage;
        this.translatedRange = translatedRange;
        this.tag = tag;
        this.matchValue = matchValue;
        this.@enum = @enum;
        this.errorEnumerator = errorEnumerator;
        this.pc = pc;
        this.current = current;
      }
    }

    partial class RequestDeclarations {
      internal RequestDeclarations(FSharpCompletionProvider @this, IEditorView view, int line, int @char, PositionalInfo positionalInfo, SynchronizationContext uiContext, CompletionSession session, FSharpAsyncBuilder builder) {
        this.@this = @this;
        this.view = view;
        this.line = line;
        this.@char = @char;
        this.positionalInfo = positionalInfo;
        this.uiContext = uiContext;
        this.session = session;
        this.builder = builder;
      }
    }

    partial class TokenKeySequence {
      /// <summary>
      /// pc and current are taken as arguments like the other fields, so the caller decides the
      /// starting state of the enumeration.
      /// </summary>
      internal TokenKeySequence(FSharpTokenId @this, int i, IEnumerator<int> @enum, int pc, string current) {
        this.@this = @this;
        this.i = i;
        this.@enum = @enum;
        this.pc = pc;
        this.current = current;
      }
    }

    partial class CreateToken {
      /// <summary>
      /// previous is an F# option, so None arrives as null.
      /// </summary>
      internal CreateToken(FSharpLexer @this, ITextSnapshot latest, int offset, FSharpOption<Tuple<FSharpToken, MyLexicalScopeStateNode>> previous) {
        this.@this = @this;
        this.latest = latest;
        this.offset = offset;
        this.previous = previous;
      }
    }

    partial class TokenSequence {
      /// <summary>
      /// min and max are stored alongside the snapshot and both enumerators. v and current each
      /// hold a token paired with its lexical scope node.
      /// </summary>
      internal TokenSequence(FSharpLexer @this, int min, int max, ITextSnapshot snapshot, int i, IEnumerator<int> @enum, Tuple<FSharpToken, MyLexicalScopeStateNode> v, IEnumerator<Tuple<FSharpToken, MyLexicalScopeStateNode>> lineTokenEnumerator, int pc, Tuple<FSharpToken, MyLexicalScopeStateNode> current) {
        this.@this = @this;
        this.min = min;
        this.max = max;
        this.snapshot = snapshot;
        this.i = i;
        this.@enum = @enum;
        this.v = v;
        this.lineTokenEnumerator = lineTokenEnumerator;
        this.pc = pc;
        this.current = current;
      }
    }

    partial class DeclarationContentProvider {
      /// <summary>
      /// Keeps only the declaration; nothing is read from it here.
      /// </summary>
      internal DeclarationContentProvider(Declaration decl) {
        this.decl = decl;
      }
    }

    partial class OpenSession {
      internal OpenSession(FSharpCompletionProvider @this, IEditorView view, CompletionSession session, FSharpAsyncBuilder builder) {
        this.@this = @this;
        this.view = view;
        this.session = session;
        this.builder = builder;
      }
    }

    partial class PopulateSession {
      /// <summary>
      /// Like OpenSession, plus the declarations array that fills the session.
      /// </summary>
      internal PopulateSession(FSharpCompletionProvider @this, IEditorView view, CompletionSession session, FSharpAsyncBuilder builder, Declaration[] decls) {
        this.@this = @this;
        this.view = view;
        this.session = session;
        this.builder = builder;
        this.decls = decls;
      }
    }

    partial class HandleDeclarations {
      /// <summary>
      /// Holds the same values as RequestDeclarations, minus the position and positionalInfo.
      /// </summary>
      internal HandleDeclarations(FSharpCompletionProvider @this, IEditorView view, SynchronizationContext uiContext, CompletionSession session, FSharpAsyncBuilder builder) {
        this.@this = @this;
        this.view = view;
        this.uiContext = uiContext;
        this.session = session;
        this.builder = builder;
      }
    }
  }
}
