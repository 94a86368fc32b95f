/*
 * Exercises the F# document model behind the editor. Type checking is either awaited directly or
 * triggered in the background by a connected document, and completion, tooltip and overload
 * queries read the result of a check. Checked builds a document and runs TypeCheck to completion,
 * so later queries see its results. The first test instead sets Source on connected documents and
 * polls TypeCheckResults or lastTypeCheckValid with time limits.
 */
using System;
using System.Linq;
using Garviro.CC;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;

namespace IxteRia.Tests.Garviro
{
    public class LanguageServiceTests
    {
        /// <summary>
        /// Runs TypeCheck through FSharpAsync.RunSynchronously, with the two nulls standing for no
        /// timeout and no cancellation token. The returned document therefore already holds its
        /// check results.
        /// </summary>
        static SourceServices.FSharpDocument Checked(string source)
        {
            var doc = new SourceServices.FSharpDocument { FileName = "Shell.fsx", Source = source };
            FSharpAsync.RunSynchronously(doc.TypeCheck(), null, null);
            return doc;
        }

        [Fact]
        public void TypeCheckGivesErrorsWithSeverityAndRange()
        {
            // As in the editor: the connected document checks its text in the background once
            // typing pauses.
            var doc = new SourceServices.FSharpDocument { FileName = "Shell.fsx" };
            // Source is set only after Connect, as the editor does it. The poll then waits until
            // TypeCheckResults appears or a minute passes.
            using (doc.Connect())
            {
                doc.Source = "let x : int = \"a\"\n";
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (doc.TypeCheckResults == null && watch.ElapsedMilliseconds < 60000)
                    System.Threading.Thread.Sleep(100);
            }
            var error = Assert.Single(doc.Errors);
            Assert.Contains("expected to have type", error.message);
            Assert.Equal(TSeverity.Error, error.severity);
            Assert.Equal(Tuple.Create(0, 14, 0, 17), Tuple.Create(error.startLine, error.startColumn, error.endLine, error.endColumn));

            // With another document connected, an edit still rechecks the document edited.
            var other = new SourceServices.FSharpDocument { FileName = "Other.fsx", Source = "let y = 1\n" };
            using (doc.Connect())
            using (other.Connect())
            {
                var done = System.Diagnostics.Stopwatch.StartNew();
                // First waits until the other document has been checked and doc's last check is
                // current. This makes the following edit the only pending change.
                while ((other.TypeCheckResults == null || !doc.lastTypeCheckValid()) && done.ElapsedMilliseconds < 60000)
                    System.Threading.Thread.Sleep(100);
                doc.Source = "let x : int = 42\n";
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // lastTypeCheckValid turning true after the edit, within 15 seconds, shows that
                // doc itself was rechecked while another document was connected.
                while (!doc.lastTypeCheckValid() && watch.ElapsedMilliseconds < 15000)
                    System.Threading.Thread.Sleep(100);
            }
            Assert.Empty(doc.Errors);

            // The same valid text, checked directly through Checked, also gives no errors.
            Assert.Empty(Checked("let x : int = 42\n").Errors);
        }

        [Fact]
        public void DeclarationsToolTipsAndOverloadsComeFromTheCheck()
        {
            var doc = Checked("/// Adds one to x\nlet addOne x = x + 1\nSystem.Console.\nSystem.Math.Max(");

            var declarations = FSharpAsync.RunSynchronously(doc.GetDeclarationsWithQuickRetry(Tuple.Create(2, 15), PositionalInfo.NewDotAfterName(new[] { "System", "Console" })), null, null).Value;
            var writeLine = declarations.First(d => d.Name == "WriteLine");
            Assert.Contains("System.Console.WriteLine(value: string) : unit", writeLine.GetDescription.Invoke(null));
            Assert.NotEqual(0, writeLine.Glyph);

            var tip = doc.GetDataTipText(Tuple.Create(1, 10), new[] { "addOne" }).Value;
            Assert.Contains("val addOne : x:int -&gt; int", tip);
            Assert.Contains("Adds one to x", tip);

            var overloads = doc.GetMethods(Tuple.Create(3, 16), FSharpOption<string[]>.Some(new[] { "System", "Math", "Max" })).Value;
            Assert.Equal(11, overloads.Length);
            Assert.All(overloads, o => Assert.Equal(2, o.Count));
        }
    }
}
