/*
 * Holds the shared static state of the interactive session: the output and error queues with
 * auto-flushing writers over them, the input queue and its reader, the current evaluation session,
 * the handle that stops it, and a counter. IO exposes the streams, and FSI reads and replaces the
 * session, the handle and the input.
 */
using System.Diagnostics;
using System.IO;
using FsiEvaluationSession = Microsoft.FSharp.Compiler.Interactive.Shell.FsiEvaluationSession;
using Microsoft.FSharp.Core;
using Garviro.Utilities;

namespace Garviro.IDE.Env {
    internal static class Env {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly QueueOutputStream _Out = new QueueOutputStream();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly QueueOutputStream _Error = new QueueOutputStream();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly StreamWriter _outWriter = new StreamWriter(IO.Out) {AutoFlush = true};
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly StreamWriter _errorWriter = new StreamWriter(IO.Error) {AutoFlush = true};

        /// <summary>
        /// FSI.start gives each session a fresh input queue and reader.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static QueueInputStream _In = new QueueInputStream();
        /// <summary>
        /// Static initializers run in textual order, so _In already exists when IO.In is read here.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static StreamReader _inReader = new StreamReader(IO.In);

        /// <summary>
        /// In F#, null represents None, so null here means no session has been created yet.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static FSharpOption<FsiEvaluationSession> _fsi = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static FSharpOption<System.IDisposable> _disposable = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int _tabs = 0;
    }
}
