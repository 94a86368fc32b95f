using System.IO;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;

namespace Garviro.Utilities
{
  [AutoOpen]
  public static class StreamReaderExtensions
  {
    /// <summary>
    /// Asynchronously read a reader fully on a new thread, then continue on the thread pool.
    /// </summary>
    public static FSharpAsync<string> ReadAllAsync(this StreamReader s)
    {
      FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
      // Delay defers all work until the async is started, so calling this method reads nothing;
      // each run of the returned async reads from wherever the shared reader stands.
      return builder.Delay(FSharpFunc<Unit, FSharpAsync<string>>.FromConverter(start =>
        builder.Bind(FSharpAsync.SwitchToNewThread(), FSharpFunc<Unit, FSharpAsync<string>>.FromConverter(onNewThread =>
        {
          // Blocks the dedicated new thread until end of stream, keeping pool threads free during
          // a long read.
          string res = s.ReadToEnd();
          return builder.Bind(FSharpAsync.SwitchToThreadPool(), FSharpFunc<Unit, FSharpAsync<string>>.FromConverter(onPool =>
            builder.Return(res)));
        }))));
    }
  }
}
