/*
 * Wraps F# async computations for C# callers. StartDisposable runs one under its own cancellation
 * token and returns a disposable that cancels it. AwaitNonGenericTask turns a plain Task into an
 * Async<unit>. startInParallel launches a batch without waiting for it. Both function values are
 * built once in static fields, and each getter returns that same instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using IDisposable = System.IDisposable;

// DO NOT rename namespace because of serialization
namespace Garviro.Utilities
{
    public static class Async
    {
        [Serializable]
        internal sealed class CancelOnDispose : IDisposable
        {
            /// <summary>
            /// Dispose cancels this source, and a second Dispose only calls Cancel again, which
            /// changes nothing.
            /// </summary>
            public CancellationTokenSource cts;

            internal CancelOnDispose(CancellationTokenSource cts)
            {
                this.cts = cts;
            }

            void IDisposable.Dispose()
            {
                this.cts.Cancel();
            }
        }

        /// <summary>
        /// Disposing the returned object cancels the computation; the token source is never
        /// disposed.
        /// </summary>
        public static IDisposable StartDisposable(FSharpAsync<Unit> x)
        {
            var cts = new CancellationTokenSource();
            var ct = cts.Token;
            // Dispose cancels the same token that is passed to Start here, so disposing reaches
            // the running computation.
            FSharpAsync.Start(x, FSharpOption<CancellationToken>.Some(ct));
            return new CancelOnDispose(cts);
        }

        /// <summary>
        /// AwaitTask needs a generic task, so ContinueWith wraps the task; GetResult rethrows a
        /// fault or cancellation of the original task, and Ignore drops the bool result.
        /// </summary>
        private static readonly FSharpFunc<Task, FSharpAsync<Unit>> awaitNonGenericTask =
            FSharpFunc<Task, FSharpAsync<Unit>>.FromConverter(task => FSharpAsync.Ignore<bool>(FSharpAsync.AwaitTask<bool>(task.ContinueWith<bool>(t => { t.GetAwaiter().GetResult(); return true; }))));

        private static readonly FSharpFunc<IEnumerable<FSharpAsync<Unit>>, Unit> startInParallelFunc =
            FSharpFunc<IEnumerable<FSharpAsync<Unit>>, Unit>.FromConverter(xs =>
            {
                // Starts without a cancellation token and without waiting; the caller gets no
                // handle, and results and failures are not returned to it.
                FSharpAsync.Start(FSharpAsync.Ignore<Unit[]>(FSharpAsync.Parallel<Unit>(xs)), null);
                // F# represents unit as null.
                return null;
            });

        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<Task, FSharpAsync<Unit>> AwaitNonGenericTask
        {
            get
            {
                return awaitNonGenericTask;
            }
        }

        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<IEnumerable<FSharpAsync<Unit>>, Unit> startInParallel
        {
            get
            {
                return startInParallelFunc;
            }
        }
    }
}
