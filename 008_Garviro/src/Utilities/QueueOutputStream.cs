using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public partial class QueueOutputStream : Stream
    {
        internal Queue<byte> dataQueue;

        internal AutoResetEvent hasDataEvent;

        public FSharpAsync<byte[]> ReadAsync(int delayMilliseconds)
        {
            var computationExpression = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Because of Delay, nothing is read until the caller runs the returned async. Each run
            // starts ReadBody again.
            return computationExpression.Delay<byte[]>(ReadBody(delayMilliseconds, computationExpression));
        }

        public IDisposable Subscribe(FSharpFunc<byte[], FSharpAsync<Unit>> f, FSharpFunc<Unit, Unit> zeroLength)
        {
            var computationExpression = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // The loop is started here, not when the caller acts on the returned handle.
            var task = Async.StartDisposable(computationExpression.Delay<Unit>(SubscribeBody(zeroLength, f, computationExpression)));

            return task;
        }

        public IDisposable Subscribe(FSharpFunc<byte[], FSharpAsync<Unit>> f)
        {
            // The zero-length case falls back to DefaultZeroLength.
            var zero = DefaultZeroLength();
            return Subscribe(f, zero);
        }
    }
}
