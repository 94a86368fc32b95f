/*
 * Turns strings pushed by Add into a readable Stream. Add queues bytes in dataQueue under a lock
 * on that queue and then fires any stored callback. Read runs the async built by ReadBody to
 * completion on the calling thread and copies the returned bytes into the caller's buffer. Clear
 * empties the queue under the same lock. Seeking, writing and setting the position are not
 * supported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public partial class QueueInputStream : Stream
    {
        internal Queue<byte> dataQueue;

        /// <summary>
        /// Holds at most one pending callback, and null means none. Add clears it before invoking
        /// it, so each stored callback runs once.
        /// </summary>
        internal FSharpOption<FSharpFunc<Unit, Unit>> callback;

        public QueueInputStream()
        {
            this.dataQueue = new Queue<byte>();
            this.callback = null;
        }

        /// <summary>
        /// Queues the text as UTF-8 and wakes a read that waits for data.
        /// </summary>
        public void Add(string text)
        {
            Operators.Lock<Queue<byte>, Unit>(dataQueue, new UtilityClosures.EnqueueString { stream = this, text = text });
            // The callback is read after the lock on dataQueue has been released, not while it is
            // held.
            var waiting = callback;
            if (waiting != null)
            {
                // Cleared before the invoke, so a callback that stores a new callback is not wiped
                // out afterwards.
                callback = null;
                waiting.Value.Invoke(null);
            }
        }

        public void Clear()
        {
            Operators.Lock<Queue<byte>, Unit>(dataQueue, FSharpFunc<Unit, Unit>.FromConverter(_ => { dataQueue.Clear(); return null; }));
        }

        internal FSharpFunc<Unit, FSharpAsync<byte[]>> ReadBody(int count, FSharpAsyncBuilder builder)
        {
            return new UtilityClosures.ReadInputAsync(this, count, builder);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Counts the bytes queued right now, reading Count without the lock that Add and Clear
        /// take.
        /// </summary>
        public override long Length => dataQueue.Count;
        public override long Position { get => 0L; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            var computationExpression = ExtraTopLevelOperators.DefaultAsyncBuilder;

            // Delay means ReadBody's work starts only when the async is run below.
            FSharpAsync<byte[]> read = computationExpression.Delay<byte[]>(ReadBody(count, computationExpression));

            // Blocks the calling thread until the async finishes.
            byte[] barray = FSharpAsync.RunSynchronously<byte[]>(read, null, null);

            // The buffer needs room from offset for every byte returned, or Array.Copy throws.
            System.Array.Copy(barray, 0, buffer, offset, barray.Length);
            // The return value is the length of ReadBody's array, not the requested count.
            return barray.Length;
        }
    }
}
