/*
 * Tests the F# editor parts without the WPF editor control: the lexer and its per-line token
 * cache, completion items, the completion comparer, error squiggles and outlining. Document builds
 * a document whose language registers only FSharpLexer, sets the text and runs RebuildCache at
 * once, so the lexer's cache already holds every line when a test reads it. The lexer tests edit
 * the text and call updateTokens or updateCache themselves, then check that untouched lines keep
 * their cached tokens and that queued updates do not overwrite one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using Garviro.CC;
using Garviro.REPL;
using Microsoft.FSharp.Control;
using Xunit;

namespace IxteRia.Tests.Editor
{
    public class EditorTests
    {
        /// <summary>
        /// Keeps every token the lexer reports; OnPreParse gives no context and OnTokenParsed
        /// returns true so lexing goes on to the end.
        /// </summary>
        class Collect : ILexerTarget
        {
            public readonly List<IToken> Tokens = new List<IToken>();
            public ILexerContext OnPreParse(ref int offset) => null;
            public bool OnTokenParsed(IToken token, object state) { Tokens.Add(token); return true; }
            public void OnPostParse(int endOffset) { }
        }

        /// A document read through FSharpLexer, lexed as ChangeDocument's dispatcher call would.
        /// FSharpSyntaxLanguage itself loads its completion and parameter info providers, which
        /// take the WPF editor control, so only the lexer's registration is made here.
        static EditorDocument Document(string text, FSharpLexer lexer = null)
        {
            var doc = new EditorDocument();
            lexer = lexer ?? new FSharpLexer(new string[0], null);
            var language = new ActiproSoftware.Text.Implementation.SyntaxLanguage("F#");
            language.RegisterService<ILexer>(lexer);
            doc.Language = language;
            doc.SetText(text);
            // RebuildCache is invoked directly with a null argument, so the cache is filled before
            // Document returns.
            new CodeCompletion.RebuildCache(lexer, doc.CurrentSnapshot).Invoke(null);
            return doc;
        }

        [Fact]
        public void LexerClassifiesTokensAndRelexesFromTheEditedLine()
        {
            var lexer = new FSharpLexer(new string[0], null);
            var doc = Document("let x = 1 // c\nlet y = 2", lexer);
            var target = new Collect();
            ((ILexer)lexer).Parse(new TextSnapshotRange(doc.CurrentSnapshot, 0, 14), target);
            // Distinct keeps the token ids in order of first appearance, leaving out id 0.
            Assert.Equal(new[] { 1, 3, 10, 9, 2 }, target.Tokens.Where(t => t.Id != 0).Select(t => t.Id).Distinct());
            var comment = target.Tokens.Where(t => t.Id == 2).ToArray();
            // A comment may be split into several tokens, so the span runs from the first one's
            // start to the last one's end.
            Assert.Equal("// c", doc.CurrentSnapshot.Text.Substring(comment[0].StartOffset, comment.Last().EndOffset - comment[0].StartOffset));

            var before = lexer.cache;
            TextSnapshotChangingEventArgs change = null;
            doc.TextChanging += (s, e) => change = e;
            // The second line starts at 15, so offset 23 is its "2", which becomes a string
            // literal.
            doc.ReplaceText(TextChangeTypes.Typing, 23, 1, "\"two\"");
            lexer.updateTokens(change);
            Assert.Same(before[0], lexer.cache[0]);
            Assert.Contains(4, lexer.cache[1].Item1.Select(t => (int)t.ColorClass));
        }

        [Fact]
        public void AnUpdateQueuedBehindAnotherKeepsItsTokens()
        {
            var lexer = new FSharpLexer(new string[0], null);
            var doc = Document("let a = 1\nlet b = 2", lexer);
            Func<int, bool> isString = line => lexer.cache[line] != null && lexer.cache[line].Item1.Any(t => (int)t.ColorClass == 4);
            // Pausing the executor makes both updates queue before either runs.
            lexer.serialExecutor.PauseBlocking();
            doc.ReplaceText(TextChangeTypes.Typing, 8, 1, "\"a\"");
            lexer.updateCache(0, 0, doc.CurrentSnapshot);
            doc.ReplaceText(TextChangeTypes.Typing, 20, 1, "\"b\"");
            lexer.updateCache(1, 1, doc.CurrentSnapshot);
            lexer.serialExecutor.ResumeBlocking();
            // Both lines must end up with strings, so the second queued update keeps the first
            // one's tokens.
            System.Threading.SpinWait.SpinUntil(() => isString(0) && isString(1), 10000);
            Assert.True(isString(0));
            Assert.True(isString(1));
        }

        /// The completion provider itself takes the WPF editor control; its session is filled by
        /// the step PopulateSession runs for each declaration.
        [Fact]
        public void CompletionItemsQuoteNamesThatAreNotIdentifiers()
        {
            var session = new ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation.CompletionSession();
            var add = new CodeCompletion.AddCompletionItem(session, Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder);
            foreach (var name in new[] { "my value", "my_name" })
                FSharpAsync.RunSynchronously(add.Invoke(new Declaration(name, null, 0)), null, null);
            // A name with a space is inserted between double backticks but shown as written;
            // "my_name" is a valid identifier and stays as is.
            Assert.Equal(new[] { "``my value``", "my_name" }, session.Items.Select(i => i.AutoCompletePreText));
            Assert.Equal(new[] { "my value", "my_name" }, session.Items.Select(i => i.Text));
        }

        [Fact]
        public void CompletionListsNumberedEntriesFirstByNumberThenByName()
        {
            IComparer<ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.ICompletionItem> comparer = new SearchComparer();
            Func<string, ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.ICompletionItem> item =
                text => new ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation.CompletionItem(text, null, null, text, null);
            // Numbered entries like "f  2" sort before plain names, whichever side they are on.
            Assert.True(comparer.Compare(item("f  2"), item("a")) < 0);
            Assert.True(comparer.Compare(item("a"), item("f  2")) > 0);
            // A higher number comes first, and for the same number the name decides, f before g.
            Assert.True(comparer.Compare(item("f  5"), item("f  2")) < 0);
            Assert.True(comparer.Compare(item("f  5"), item("g  5")) < 0);
        }

        [Fact]
        public void TypeCheckErrorBecomesASquiggleOverItsRange()
        {
            var text = "let x : int = \"a\"\n";
            var fsharp = new SourceServices.FSharpDocument { FileName = "Shell.fsx", Source = text };
            FSharpAsync.RunSynchronously(fsharp.TypeCheck(), null, null);
            var doc = Document(text);
            var error = fsharp.Errors.Single();
            // The error is on the first line, so its columns serve as offsets into the document.
            var range = new TextSnapshotRange(doc.CurrentSnapshot, error.startColumn, error.endColumn);
            var tagger = new FSharpSquiggleTagger(doc);
            tagger.SetCurrentErrorRanges(new[] { Tuple.Create(range, ClassificationTypes.CompilerError, error.message) });
            // A newline inserted in front shifts everything by one; the squiggle must follow the
            // text and still cover "\"a\"".
            doc.ReplaceText(TextChangeTypes.Typing, 0, 0, "\n");
            var tag = Assert.Single(tagger.GetTags(new NormalizedTextSnapshotRangeCollection(doc.CurrentSnapshot.SnapshotRange), null));
            Assert.Equal("\"a\"", tag.SnapshotRange.Text);
            Assert.Same(ClassificationTypes.CompilerError, tag.Tag.ClassificationType);
            // A view whose range ends inside the error still shows it.
            Assert.Single(tagger.GetTags(new NormalizedTextSnapshotRangeCollection(new TextSnapshotRange(doc.CurrentSnapshot, 0, 16)), null));
        }

        [Fact]
        public void OutliningFoldsModulesAndTypesByIndentation()
        {
            var text = "module M\n\ntype T =\n    | A\n    | B\n\nlet f x =\n    match x with\n    | A -> 1\n    | B -> 2\n\nmodule N =\n    let y = 1\nlet z = 3\n";
            var doc = Document(text);
            // The parser returns the outlining source whose nodes carry each fold's range in
            // Item2.
            var source = (Outlining.FSharpOutliningSource)new Outlining.FSharpOutliningParser().Parse(new ActiproSoftware.Text.Parsing.Implementation.ParseRequest(doc.CurrentSnapshot));
            var folds = source.Nodes.Select(n => doc.CurrentSnapshot.Text.Substring(n.Item2.StartOffset, n.Item2.Length)).ToArray();
            // Only the type and the nested module fold, each ending at its last indented line; the
            // top-level module and the let with its match give no fold.
            Assert.Equal(new[] { "type T =\n    | A\n    | B", "module N =\n    let y = 1" }, folds);
        }
    }
}
