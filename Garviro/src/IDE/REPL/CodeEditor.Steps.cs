using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Garviro.CC;

namespace Garviro.IDE.REPL
{
    /// <summary>
    /// The compile and F# Interactive steps CodeEditor calls, each handing on to its body in
    /// l.ad.REPL.
    /// </summary>
    public partial class CodeEditor
    {
        internal global::Garviro.Utilities.Utilities.Either<string[], byte[]> compileCodeDom(Tuple<string[], bool> referencesAndLanguage) =>
            new l.ad.REPL.CompileAssembly { owner = this }.Invoke(referencesAndLanguage);

        internal IEnumerable<string> compilerArguments(string target, string output) => l.ad.REPL.FscArguments(this, target, output);

        internal string formatError(TErrorInfo error) => new l.ad.REPL.FormatErrorInfo().Invoke(error);

        internal bool isReference(string reference) => new l.ad.REPL.IsUserReference().Invoke(reference);

        internal IEnumerable<string> referenceLines() => l.ad.REPL.ReferenceDirectives(this);

        internal IEnumerable<string> inProcessArguments() => l.ad.REPL.FsiArguments(this);

        internal IDisposable inProcessSession() => new l.ad.REPL.StopFsi();

        internal Unit evalInProcess(string text) => new l.ad.REPL.ExecuteInFsi().Invoke(text);

        internal IEnumerable<string> processArguments() => l.ad.REPL.FsiProcessArguments(this);

        internal IDisposable processSession(Process process) => new l.ad.REPL.KillProcess { process = process };

        internal Unit sendToProcess(Process process, string text) => new l.ad.REPL.WriteToProcess { owner = this, process = process }.Invoke(text);

        internal Unit appendOutput(string text) => new l.ad.REPL.AppendTextToConsole { owner = this, text = text }.Invoke(null);

        internal FSharpAsync<Unit> f2Body(byte[] bytes, FSharpAsyncBuilder builder) =>
            new l.ad.REPL.AppendBytesToConsoleAsync { owner = this, bytes = bytes, asyncBuilder = builder }.Invoke(null);

        internal Unit execValue<a>(a value) => new l.ad.REPL.ExecTextOnEvent<a> { owner = this }.Invoke(value);
    }
}
