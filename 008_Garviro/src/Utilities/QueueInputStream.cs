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

        internal FSharpOption<FSharpFunc<Unit, Unit>> callback;

        public override int Read(byte[] buffer, int offset, int count)
        {
            var computationExpression = ExtraTopLevelOperators.DefaultAsyncBuilder;

            // Delay means ReadBody's work starts only when the async is run below.
            FSharpAsync<byte[]> asyncBuilder = computationExpression.Delay<byte[]>(ReadBody(count, computationExpression));

            // Blocks the calling thread until the async finishes.
            byte[] barray = FSharpAsync.RunSynchronously<byte[]>(asyncBuilder, null, null);

            // The buffer needs room from offset for every byte returned, or Array.Copy throws.
            Array.Copy(barray, 0, buffer, offset, barray.Length);
            return barray.Length;
        }
    }
}
