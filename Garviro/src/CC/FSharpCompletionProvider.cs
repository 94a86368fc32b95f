/*
 * Provides F# code completion for a SyntaxEditor view. Each document text change copies the full
 * editor text into the shared document, and typing "." opens a completion request. RequestSession
 * looks at the token before the caret. Unless that token is a comment, string, inactive code,
 * preprocessor keyword or number, it sets up a CompletionSession and starts an F# async workflow
 * that asks the document for declarations at that position.
 */
using System;
using System.Threading;
using System.Windows;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using TokenColorKind = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpTokenColorKind;

namespace Garviro.CC {
  [ Serializable()
  , CompilationMapping(SourceConstructFlags.ObjectType) ]
  public partial class FSharpCompletionProvider
      : ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation.CompletionProviderBase
      , ActiproSoftware.Windows.Controls.SyntaxEditor.IEditorViewSelectionChangeEventSink
      , ActiproSoftware.Windows.Controls.SyntaxEditor.IEditorDocumentTextChangeEventSink {
    /// <summary>
    /// Holds the source text that NotifyDocumentTextChanged writes and that declaration requests
    /// read.
    /// </summary>
    internal SourceServices.FSharpDocument document;
    internal bool filterUnmatchedItems;
    internal SearchComparer searchComparer;

    internal FSharpCompletionProvider(SourceServices.FSharpDocument document) {
      this.document = document;
      this.filterUnmatchedItems = true;
      this.searchComparer = new SearchComparer();
    }

    /// <summary>
    /// Asks the document for the declarations at (line, ch) and fills and opens the session with
    /// them on the captured context.
    /// </summary>
    internal FSharpAsync<Unit> CompleteAsync(IEditorView view, int line, int ch, PositionalInfo info, SynchronizationContext syncContext, CompletionSession session, FSharpAsyncBuilder builder) {
      return new Garviro.REPL.CodeCompletion.RequestDeclarations(this, view, line, ch, info, syncContext, session, builder).Invoke(null);
    }

    /// <summary>An open completion session follows the caret by itself; nothing to do here.</summary>
    void IEditorViewSelectionChangeEventSink.NotifySelectionChanged(IEditorView view, EditorViewSelectionEventArgs e) {
    }

    public override bool RequestSession(IEditorView view, bool canCommitWithoutPopup) {
      var reader = view.GetReader();
      bool suppress;
      // At the start of the snapshot there is no token before the caret, so completion is allowed.
      if (reader.IsAtSnapshotStart) {
        suppress = false;
      } else {
        IToken token = reader.PeekTokenReverse();
        if (token == null) {
          suppress = false;
        } else {
          // The token id is read as an FSharpTokenColorKind, so only those five kinds block
          // completion.
          switch ((TokenColorKind)token.Id) {
            case TokenColorKind.Comment:
            case TokenColorKind.String:
            case TokenColorKind.InactiveCode:
            case TokenColorKind.PreprocessorKeyword:
            case TokenColorKind.Number:
              suppress = true;
              break;
            default:
              suppress = false;
              break;
          }
        }
      }

      if (!suppress) {
        // Line, character and positional info are read now, before any async work, so later caret
        // moves do not shift the request.
        int line = reader.Position.Line;
        int ch = reader.Position.Character;
        PositionalInfo info = Utilities.getPositionalInfo(reader);
        // Captured on the calling thread, because the workflow started below runs elsewhere, where
        // Current may differ.
        SynchronizationContext syncContext = SynchronizationContext.Current;
        var completionSession = new CompletionSession();
        completionSession.CanCommitWithoutPopup = false;
        completionSession.CanFilterUnmatchedItems = true;
        completionSession.MatchOptions = CompletionMatchOptions.UseAcronyms | CompletionMatchOptions.UseShorthand | CompletionMatchOptions.IsCaseInsensitive;
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        // Delay postpones the CompleteAsync call until the started workflow runs, so no request
        // work happens on this thread.
        FSharpAsync<Unit> workflow = builder.Delay(
          FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(
            _ => CompleteAsync(view, line, ch, info, syncContext, completionSession, builder)));
        FSharpAsync.Start(workflow, null);
      }

      // Returns true even when completion is suppressed.
      return true;
    }

    void IEditorDocumentTextChangeEventSink.NotifyDocumentTextChanged(SyntaxEditor editor, EditorSnapshotChangedEventArgs e) {
      // Copies the whole text on every change, with CRLF line endings.
      document.Source = ((ITextDocument)editor.Document).CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline);
      var s = e.TypedText;
      // Only a change whose typed text is exactly "." triggers completion, so pasted text ending
      // in a dot does not.
      if (string.Equals(s, ".")) {
        EditorCommands.RequestIntelliPromptCompletionSession.Execute(null, editor);
        e.Handled = true;
      }
    }
  }
}
