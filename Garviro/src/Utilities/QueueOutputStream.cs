/*
 * Collects bytes written through the Stream API so other code can pull them out. Write appends a
 * byte range to dataQueue under a lock on that queue and then signals hasDataEvent. Read takes
 * everything queued so far under the same lock. ReadAsync and Subscribe build their asyncs from
 * ReadBody and SubscribeBody, which receive this stream and so share the queue and the event.
 * Reading through the Stream API, seeking and setting the position are not supported.
 */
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
        /// <summary>
        /// Write, Read and the closures all use this queue, and every access to it in this file
        /// except Length goes through a lock on it.
        /// </summary>
        internal Queue<byte> dataQueue;

        /// <summary>
        /// One Set releases a single waiter and then resets, so a burst of writes made while nobody
        /// waits leaves a single signal, not one per write.
        /// </summary>
        internal AutoResetEvent hasDataEvent;

        public QueueOutputStream()
        {
            this.dataQueue = new Queue<byte>();
            this.hasDataEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Takes every byte queued so far; an empty array when there is none.
        /// </summary>
        public byte[] Read()
        {
            return Operators.Lock<Queue<byte>, byte[]>(dataQueue, new UtilityClosures.ReadOutputBytes { stream = this });
        }

        /// <summary>
        /// delayMilliseconds goes unchanged to WaitForOutputData, and ReadAsync is the caller here.
        /// </summary>
        internal FSharpFunc<Unit, FSharpAsync<byte[]>> ReadBody(int delayMilliseconds, FSharpAsyncBuilder builder)
        {
            return new UtilityClosures.WaitForOutputData(this, delayMilliseconds, builder);
        }

        internal FSharpFunc<Unit, FSharpAsync<Unit>> SubscribeBody(FSharpFunc<Unit, Unit> zeroLength, FSharpFunc<byte[], FSharpAsync<Unit>> f, FSharpAsyncBuilder builder)
        {
            return new UtilityClosures.PumpOutputLoop(this, zeroLength, f, builder);
        }

        /// <summary>
        /// Supplies the handler that the one-argument Subscribe passes as zeroLength.
        /// </summary>
        internal FSharpFunc<Unit, Unit> DefaultZeroLength()
        {
            return new UtilityClosures.IgnoreUnit();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // stop is the exclusive end index. For example, offset 4 with count 3 gives stop 7,
            // which covers buffer[4], buffer[5] and buffer[6].
            Operators.Lock<Queue<byte>, Unit>(dataQueue, new UtilityClosures.EnqueueBufferRange { stream = this, offset = offset, buffer = buffer, stop = offset + count });
            // The event is set after the lock is released, so a waiter woken here can take the
            // lock and find the new bytes already queued.
            hasDataEvent.Set();
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Counts the queued bytes without the lock, even though CanRead is false.
        /// </summary>
        public override long Length => dataQueue.Count;
        public override long Position { get => 0L; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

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
            return Async.StartDisposable(computationExpression.Delay<Unit>(SubscribeBody(zeroLength, f, computationExpression)));
        }

        public IDisposable Subscribe(FSharpFunc<byte[], FSharpAsync<Unit>> f)
        {
            // The zero-length case falls back to DefaultZeroLength.
            var zero = DefaultZeroLength();
            return Subscribe(f, zero);
        }
    }
}
