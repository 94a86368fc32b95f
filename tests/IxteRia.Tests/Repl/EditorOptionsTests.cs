/*
 * Checks the fsc-style option list the editor builds for the F# checker from references, include
 * folders and defines.
 */
using System.Linq;
using Xunit;

namespace IxteRia.Tests.Repl
{
    /// <summary>
    /// Script mode and references (the editor's SetOptions): the F# checker's options follow.
    /// </summary>
    public class EditorOptionsTests
    {
        /// <summary>
        /// Only the first three arguments vary in these tests. The rest are passed as null or 0.
        /// </summary>
        static string[] Options(string[] references, string[] dirs, string[] defines) =>
            new global::Garviro.IDE.UI.EditorPaneClosures.CompilerArguments(references, dirs, defines, null, null, null, null, null, null, null, 0, null).ToArray();

        [Fact]
        public void CompiledModeDefinesCompiledAndKeepsOnlyUserReferencesScriptModeDefinesNothing()
        {
            var compiled = Options(new[] { "mscorlib.dll", @"C:\lib\a.dll", "FSharp.Core.dll" }, new[] { @"C:\lib" }, new[] { "COMPILED" });
            // mscorlib.dll and FSharp.Core.dll are dropped after --noframework. A user reference
            // becomes -r and a folder becomes -I, with -I:C:\ appended in both cases. Each define
            // becomes --define.
            Assert.Equal(new[] { "--noframework", @"-r:C:\lib\a.dll", @"-I:C:\lib", @"-I:C:\", "--define:COMPILED" }, compiled);
            Assert.Equal(new[] { "--noframework", @"-I:C:\" }, Options(new string[0], new string[0], new string[0]));
        }
    }
}
