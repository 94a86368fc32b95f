/*
 * Checks that source text compiles into loadable assemblies by two routes: the F# compiler
 * service, driven by fsc-style arguments over the Garviro file system, and the CodeDom providers
 * for C# and VB. Each test compiles a small function that returns 42, loads the produced bytes and
 * invokes the function through Call. It then compiles a broken variant and checks where the error
 * is reported. The F# test writes both sources to the same path and reuses one argument array, so
 * the second compile replaces the first source.
 */
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;
using Garviro.CC;
using Garviro.IDE.REPL;
using Xunit;
using FileSystem = Garviro.FS.FileSystem;

namespace IxteRia.Tests.Garviro
{
    public class CompileTests
    {
        /// <summary>
        /// Loads the assembly from its bytes, finds the public static method by name and calls it
        /// with no arguments. If the type is missing, GetType returns null and the call fails with
        /// a null reference rather than an assertion.
        /// </summary>
        static object Call(byte[] assembly, string type, string method) =>
            Assembly.Load(assembly).GetType(type).GetMethod(method).Invoke(null, new object[0]);

        [Fact]
        public void FSharpTextCompilesInMemoryOrGivesPositionedErrors()
        {
            // The compiler gets paths under C:\ as arguments, but the test writes the source and
            // reads the output only through FileSystem.fileSystem's shim methods.
            var args = new[] { "fsc.exe", "C:\\Shell.fs", "--target:library", "-o", "C:\\CodeEditorFS.dll" };
            FileSystem.fileSystem.WriteAllBytesShim("C:\\Shell.fs", global::Garviro.Utilities.String.toBytes("module M\nlet answer () = 40 + 2\n"));
            var compiled = SourceServices.srcCodeServices.Compile(args);
            // Item2 is the compiler's exit code, and zero means success.
            Assert.Equal(0, compiled.Item2);
            Assert.Equal(42, Call(FileSystem.fileSystem.ReadAllBytesShim("C:\\CodeEditorFS.dll"), "M", "answer"));

            FileSystem.fileSystem.WriteAllBytesShim("C:\\Shell.fs", global::Garviro.Utilities.String.toBytes("module M\nlet answer () = 40 + \"2\"\n"));
            var failed = SourceServices.srcCodeServices.Compile(args);
            Assert.NotEqual(0, failed.Item2);
            var error = failed.Item1.First(e => e.severity == TSeverity.Error);
            Assert.Equal(1, error.startLine);
            Assert.Equal(21, error.startColumn);
        }

        static CompilerResults CompileWith(CodeDomProvider provider, string source)
        {
            // GetTempFileName creates an empty temporary file, and appending .dll gives a separate
            // output path. PathToAssembly later points to that path.
            var parameters = new CompilerParameters { OutputAssembly = System.IO.Path.GetTempFileName() + ".dll" };
            return provider.CompileAssemblyFromSource(parameters, source);
        }

        [Fact]
        public void CSharpAndVBTextCompileThroughTheCodeDomProviders()
        {
            var cs = CompileWith(Compilers.csharp.Value, "public static class C { public static int Answer() { return 42; } }");
            Assert.Empty(cs.Errors);
            Assert.Equal(42, Call(System.IO.File.ReadAllBytes(cs.PathToAssembly), "C", "Answer"));

            var vb = CompileWith(Compilers.vb.Value, "Public Module V\n  Public Function Answer() As Integer\n    Return 42\n  End Function\nEnd Module\n");
            Assert.Empty(vb.Errors);
            Assert.Equal(42, Call(System.IO.File.ReadAllBytes(vb.PathToAssembly), "V", "Answer"));

            var vbError = Assert.Single(CompileWith(Compilers.vb.Value, "Public Module V\n  Public Function Answer() As Integer\n    Return y\n  End Function\nEnd Module\n").Errors.Cast<CompilerError>());
            Assert.Equal(3, vbError.Line);
            Assert.Contains("'y' is not declared", vbError.ErrorText);
        }
    }
}
