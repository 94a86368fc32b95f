using System;
using System.Linq;
using Microsoft.FSharp.Compiler;
using Microsoft.FSharp.Compiler.SimpleSourceCodeServices;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Garviro.CC
{
    /// <summary>
    /// The compiler services the editor calls: compile to an assembly and type check a text,
    /// with the compiler's messages turned into TErrorInfo.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class SourceCodeServices
    {
        internal readonly SimpleSourceCodeServices simple = new SimpleSourceCodeServices();
        internal readonly FSharpChecker checker = FSharpChecker.Create();

        /// <summary>
        /// argv as for fsc.exe (the first element is the program name); the exit code is 0 when
        /// the output was written.
        /// </summary>
        public Tuple<TErrorInfo[], int> Compile(string[] argv)
        {
            Tuple<FSharpErrorInfo[], int> result = simple.Compile(argv);
            return new Tuple<TErrorInfo[], int>(Array.ConvertAll(result.Item1, ErrorInfo.toTErrorInfo), result.Item2);
        }

        public TTypeCheckResults TypeCheckScript(string fileName, string source, string[] flags)
        {
            FSharpProjectOptions options = FSharpAsync.RunSynchronously(
                checker.GetProjectOptionsFromScript(fileName, source, null, flags == null ? null : FSharpOption<string[]>.Some(flags), null), null, null);
            return TypeCheckProject(fileName, source, options);
        }

        public TTypeCheckResults TypeCheckProject(string fileName, string source, FSharpProjectOptions options)
        {
            Tuple<FSharpParseFileResults, FSharpCheckFileAnswer> answer = FSharpAsync.RunSynchronously(
                checker.ParseAndCheckFileInProject(fileName, 0, source, options, null, null), null, null);
            // An aborted check gives no results, the same as a check that has not run.
            FSharpCheckFileAnswer.Succeeded checkedFile = answer.Item2 as FSharpCheckFileAnswer.Succeeded;
            if (checkedFile == null)
                throw new OperationCanceledException("type check aborted: " + fileName);
            return new TTypeCheckResults(answer.Item1, checkedFile.Item, source.Split('\n'), DateTime.Now);
        }
    }

    [CompilationMapping(SourceConstructFlags.Module)]
    public static class ErrorInfo
    {
        /// <summary>
        /// Lines are counted from 0, as the editor's text positions are.
        /// </summary>
        public static TErrorInfo toTErrorInfo(FSharpErrorInfo e)
        {
            return new TErrorInfo(e.EndColumn, e.EndLine, e.FileName, e.Message,
                e.Severity.IsError ? TSeverity.Error : TSeverity.Warning,
                e.StartColumn, e.StartLine, e.Subcategory);
        }
    }

    public static partial class SourceServices
    {
        /// <summary>
        /// The token tag of an identifier, which the tooltip and declaration lookups are given.
        /// </summary>
        public static int identToken => FSharpTokenTag.Identifier;

        /// <summary>
        /// The document keeps no snapshots of its text, so no range is known to have changed since
        /// the check.
        /// </summary>
        internal static bool hasChangedSinceLastTypeCheck(Tuple<object, Tuple<Tuple<int, int>, Tuple<int, int>>> range) => false;
    }
}
