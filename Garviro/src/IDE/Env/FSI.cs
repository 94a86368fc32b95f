/*
 * Starts, stops, interrupts and feeds an F# Interactive evaluation session that runs on a thread
 * of its own. start resets the input queue and reader and stops any running session. It then
 * launches an async workflow that redirects the console, creates the session over the new reader
 * and the shared writers, stores it, and blocks in Run. execute queues script text for that reader
 * and echoes up to ten of its lines to the output.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Microsoft.FSharp.Collections;
using FsiEvaluationSession = Microsoft.FSharp.Compiler.Interactive.Shell.FsiEvaluationSession;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Garviro.Utilities;

namespace Garviro.IDE.Env {
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class FSI {
        [CompilationMapping(SourceConstructFlags.Value)]
        internal static FSharpOption<FsiEvaluationSession> fsi {
            get {return Env._fsi; }
            set {Env._fsi = value;}
        }
        [CompilationMapping(SourceConstructFlags.Value)]
        internal static FSharpOption<System.IDisposable> disposable {
            get {return Env._disposable;}
            set {Env._disposable = value;}
        }
        /// <summary>
        /// Before the first start, the handle is null (None), and nothing is disposed.
        /// </summary>
        public static void stop() {
            if (disposable != null) {
                disposable.Value.Dispose();
            }
        }
        /// <summary>
        /// fsi is set only on the new thread after the session is created. Until then, an interrupt
        /// reaches the previous session, or does nothing if there was none.
        /// </summary>
        public static void interrupt() {
            if (fsi != null) {
                fsi.Value.Interrupt();
            }
        }
        public static void start(string[] args) {
            // Pending input is dropped, and the new session reads a queue of its own, so code
            // queued from now on is not fed to a session still blocked in Run on the old one.
            IO.In.Clear();
            Env._In = new QueueInputStream();
            // The local copy is captured by the closure, so this session keeps its own reader even
            // if a later start replaces Env._inReader.
            var inReader = Env._inReader = new System.IO.StreamReader(Env._In);
            FSI.stop();
            // The workflow is only built here. It runs once StartDisposable starts it, and
            // SwitchToNewThread keeps the blocking Run off the caller's thread.
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            var session = builder.Delay(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(_ =>
                builder.Bind(FSharpAsync.SwitchToNewThread(), FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(__ => {
                    // What the evaluated code prints reaches the console through IO as well.
                    System.Console.SetOut(IO.OutWriter);
                    System.Console.SetError(IO.ErrorWriter);
                    var interaction = FsiEvaluationSession.Create(FsiEvaluationSession.GetDefaultConfiguration(), args, inReader, IO.OutWriter, IO.ErrorWriter, null);
                    FSI.fsi = FSharpOption<FsiEvaluationSession>.Some(interaction);
                    // Run occupies this thread and evaluates what arrives through inReader.
                    // builder.Zero is reached only after Run returns.
                    interaction.Run();
                    return builder.Zero();
                }))));
            disposable = FSharpOption<System.IDisposable>.Some(Garviro.Utilities.Async.StartDisposable(session));
        }
        /// <summary>
        /// Null or empty scripts are ignored entirely, with nothing queued and nothing echoed.
        /// </summary>
        public static void execute(string script) {
            if (!string.IsNullOrEmpty(script)) {
                // The ";;" line ends the submission, so the session evaluates it as one unit.
                IO.In.Add(script + "\n;;\n");

                int truncate = 10;
                // Scripts starting with #silentCd are queued but not echoed.
                if (!script.StartsWith("#silentCd")) {
                    // RemoveEmptyEntries drops blank lines, and it keeps "\r\n" from producing
                    // empty entries. For 12 non-empty lines, the first 10 are echoed with every
                    // line after the first indented by two spaces, followed by "[... and 2 more
                    // line(s)]".
                    var lines = script.Split(new []
                                     {
                                         '\r',
                                         '\n'
                                     }, System.StringSplitOptions.RemoveEmptyEntries);
                    SeqModule.IterateIndexed(FSharpFunc<int, FSharpFunc<string, Unit>>.FromConverter(i =>
                                                 FSharpFunc<string, Unit>.FromConverter(line =>
                                                                {
                                                                    if (i > 0) IO.OutWriter.Write("  ");
                                                                    IO.OutWriter.WriteLine(line);
                                                                    return null;
                                                                })),
                                             SeqModule.Truncate(truncate, lines));
                    if (lines.Length > truncate)
                        IO.OutWriter.WriteLine("  [... and {0} more line(s)]", lines.Length - truncate);
                }
            }
        }
    }
}
