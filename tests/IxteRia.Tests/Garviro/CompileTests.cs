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
        static object Call(byte[] assembly, string type, string method) =>
            Assembly.Load(assembly).GetType(type).GetMethod(method).Invoke(null, new object[0]);

        [Fact]
        public void FSharpTextCompilesInMemoryOrGivesPositionedErrors()
        {
            var args = new[] { "fsc.exe", "C:\\Shell.fs", "--target:library", "-o", "C:\\CodeEditorFS.dll" };
            FileSystem.fileSystem.WriteAllBytesShim("C:\\Shell.fs", global::Garviro.Utilities.String.toBytes("module M\nlet answer () = 40 + 2\n"));
            var compiled = SourceServices.srcCodeServices.Compile(args);
            Assert.Equal(0, compiled.Item2);
            Assert.Equal(42, Call(FileSystem.fileSystem.ReadAllBytesShim("C:\\CodeEditorFS.dll"), "M", "answer"));

            FileSystem.fileSystem.WriteAllBytesShim("C:\\Shell.fs", global::Garviro.Utilities.String.toBytes("module M\nlet answer () = 40 + \"2\"\n"));
            var failed = SourceServices.srcCodeServices.Compile(args);
            Assert.NotEqual(0, failed.Item2);
            var error = failed.Item1.First(e => e.severity == TSeverity.Error);
            Assert.Equal(2, error.startLine);
            Assert.Equal(21, error.startColumn);
        }

        [Fact]
        public void CSharpTextCompilesThroughTheCodeDomProvider()
        {
            var parameters = new CompilerParameters { GenerateInMemory = false, OutputAssembly = System.IO.Path.GetTempFileName() + ".dll" };
            var results = Compilers.csharp.Value.CompileAssemblyFromSource(parameters, "public static class C { public static int Answer() { return 42; } }");
            Assert.Empty(results.Errors);
            Assert.Equal(42, Call(System.IO.File.ReadAllBytes(parameters.OutputAssembly), "C", "Answer"));
        }
    }
}
