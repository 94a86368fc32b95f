/*
 * Each compile or F# Interactive step builds an object from CodeEditorClosures, fills the fields
 * it needs (usually owner = this plus the step's arguments) and either invokes it at once or
 * returns it as an IDisposable for a session. The methods keep no state of their own, so each call
 * works on a new closure instance.
 */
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
    /// CodeEditorClosures.
    /// </summary>
    public partial class CodeEditor
    {
        internal global::Garviro.Utilities.Utilities.Either<string[], byte[]> compileCodeDom(Tuple<string[], bool> referencesAndLanguage) =>
            new CodeEditorClosures.CompileAssembly { owner = this }.Invoke(referencesAndLanguage);

        internal IEnumerable<string> compilerArguments(string target, string output) => CodeEditorClosures.FscArguments(this, target, output);

        internal string formatError(TErrorInfo error) => new CodeEditorClosures.FormatErrorInfo().Invoke(error);

        internal bool isReference(string reference) => new CodeEditorClosures.IsUserReference().Invoke(reference);

        internal IEnumerable<string> referenceLines() => CodeEditorClosures.ReferenceDirectives(this);

        internal IEnumerable<string> inProcessArguments() => CodeEditorClosures.FsiArguments(this);

        /// <summary>
        /// The session object is built without any state from this editor.
        /// </summary>
        internal IDisposable inProcessSession() => new CodeEditorClosures.StopFsi();

        internal Unit evalInProcess(string text) => new CodeEditorClosures.ExecuteInFsi().Invoke(text);

        internal IEnumerable<string> processArguments() => CodeEditorClosures.FsiProcessArguments(this);

        /// <summary>
        /// The process is captured in the returned object, so the session's lifetime is tied to
        /// disposing that object.
        /// </summary>
        internal IDisposable processSession(Process process) => new CodeEditorClosures.KillProcess { process = process };

        internal Unit sendToProcess(Process process, string text) => new CodeEditorClosures.WriteToProcess { owner = this, process = process }.Invoke(text);

        /// <summary>
        /// The text travels in a field, and Invoke receives null, which is F#'s unit value.
        /// </summary>
        internal Unit appendOutput(string text) => new CodeEditorClosures.AppendTextToConsole { owner = this, text = text }.Invoke(null);

        /// <summary>
        /// Returns an FSharpAsync built with the caller's builder instead of running the work here.
        /// </summary>
        internal FSharpAsync<Unit> appendOutputBytesBody(byte[] bytes, FSharpAsyncBuilder builder) =>
            new CodeEditorClosures.AppendBytesToConsoleAsync { owner = this, bytes = bytes, asyncBuilder = builder }.Invoke(null);

        /// <summary>
        /// A new closure is made for each value, typed by the value's own type a.
        /// </summary>
        internal Unit execValue<a>(a value) => new CodeEditorClosures.ExecTextOnEvent<a> { owner = this }.Invoke(value);
    }
}
