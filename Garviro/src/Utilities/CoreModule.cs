using System;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class CoreModule
    {
        /// <summary>Calls f on each event until the returned subscription is disposed.</summary>
        public static IDisposable subscribe<T>(IObservable<T> ev, FSharpFunc<T, Unit> f)
        {
            return CommonExtensions.SubscribeToObservable(ev, f);
        }
    }
}
