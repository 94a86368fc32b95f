/*
 * Exposes the streams stored in Env: the output and error queues, their writers, and the current
 * input queue and reader.
 */
using System.IO;
using Microsoft.FSharp.Core;
using Garviro.Utilities;

namespace Garviro.IDE.Env {
    [AutoOpen]
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class IO {
        [CompilationMapping(SourceConstructFlags.Value)]
        public static QueueOutputStream Out { get { return Env._Out; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static QueueOutputStream Error { get {return Env._Error; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static StreamWriter OutWriter { get {return Env._outWriter; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static StreamWriter ErrorWriter { get {return Env._errorWriter; } }

        /// <summary>
        /// In and InReader read Env on each access, so after FSI.start replaces them, callers see
        /// the new session's input. A reference kept from earlier would still point at the old
        /// queue.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static QueueInputStream In { get { return Env._In; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static StreamReader InReader { get {return Env._inReader; } }
    }
}
