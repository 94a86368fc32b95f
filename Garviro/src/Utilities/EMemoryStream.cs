/*
 * On Close, passes a copy of everything written to the stream to the callback in f, then closes
 * the underlying memory stream.
 */
using System.IO;
using Microsoft.FSharp.Core;
using System;
using Microsoft.FSharp.Control;

namespace Garviro.Utilities
{
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    [Serializable]
    public class EMemoryStream : MemoryStream
    {
        internal FSharpFunc<byte[], Unit> f;

        public override void Close()
        {
            this.f.Invoke(ToArray());
            base.Close();
        }
    }
}
