/*
 * Runs callbacks on the WPF application's dispatcher thread, either inline when the caller is
 * already on it, posted without waiting, or blocking until the result comes back. When the caller
 * is already on the dispatcher thread, f runs inline; otherwise it is posted with BeginInvoke, run
 * with the blocking Dispatcher.Invoke, or reached through an F# async hop. runOnUIThread chains
 * three closure classes in order. SwitchToUi captures the caller's context and moves to the forced
 * ui context, RunAndSwitchBack runs f there and moves back, and ReturnValue hands f's result out
 * of the workflow.
 */
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    using System;
    using System.Threading;

    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Dispatcher
    {
        [CompilationMapping(SourceConstructFlags.Value)]
        public static Lazy<System.Windows.Threading.DispatcherSynchronizationContext> ui
        {
            get
            {
                return WPF.uiContext;
            }
        }

        /// <summary>
        /// Returns an already-completed workflow when called on the dispatcher thread, so no hop
        /// occurs. Otherwise the workflow resumes from a callback posted to the dispatcher.
        /// </summary>
        public static FSharpAsync<Unit> switchToDispatcher()
        {
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<Unit>(null);
            }
            else
            {
                return FSharpAsync.FromContinuations<Unit>(new ContinueOnDispatcher());
            }
        }

        /// <summary>
        /// Blocks the calling thread until f has run on the UI thread and the workflow has moved
        /// back to the caller's SynchronizationContext, then returns f's result. On the UI thread
        /// itself f runs inline, as the blocked dispatcher could not run it.
        /// </summary>
        public static a runOnUIThread<a>(FSharpFunc<Unit, a> f)
        {
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                return f.Invoke(null);
            FSharpAsyncBuilder defaultAsyncBuilder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Delay defers SwitchToUi until the workflow starts. The caller's
            // SynchronizationContext is therefore captured at run time, not when the workflow is
            // built.
            FSharpAsync<a> fsharpAsync = defaultAsyncBuilder.Delay<a>(new SwitchToUi<a>(f, defaultAsyncBuilder));
            return FSharpAsync.RunSynchronously<a>(fsharpAsync, null, null);
        }

        /// <summary>
        /// Fire-and-forget, unlike invokeSync: off the UI thread, f is only queued and may not have
        /// run when this returns. With no Application, f is dropped after a debug warning.
        /// </summary>
        public static void invoke(FSharpFunc<Unit, Unit> f)
        {
            System.Windows.Application current = System.Windows.Application.Current;
            if (current != null)
            {
                System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current.Dispatcher;
                if (dispatcher.CheckAccess())
                {
                    f.Invoke(null);
                }
                else
                {
                    dispatcher.BeginInvoke((Action)delegate { f.Invoke(null); });
                }
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("WARN: Attempt to dispatch made with no running application.");
            }
        }

        /// <summary>
        /// Posts f even from the dispatcher thread, so it runs after the currently executing
        /// dispatcher work. There is no Application null check here, unlike invoke.
        /// </summary>
        public static void invokeAsync(FSharpFunc<Unit, Unit> f)
        {
            System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current.Dispatcher;
            dispatcher.BeginInvoke((Action)(delegate { f.Invoke(null); }));
        }

        public static a invokeSync<a>(FSharpFunc<Unit, a> f)
        {
            System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current.Dispatcher;
            if (dispatcher.CheckAccess())
            {
                return f.Invoke(null);
            }
            // Dispatcher.Invoke blocks until f returns on the UI thread. The result comes back
            // boxed as object and is unboxed to a.
            object obj = dispatcher.Invoke((Func<object>)(delegate { return f.Invoke(null); }));
            return LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<a>(obj);
        }

        [Serializable]
        internal class UiContextFactory : FSharpFunc<Unit, System.Windows.Threading.DispatcherSynchronizationContext>
        {
            internal UiContextFactory()
            {
            }

            public override System.Windows.Threading.DispatcherSynchronizationContext Invoke(Unit unitVar)
            {
                // Builds a fresh context around the dispatcher of the current Application on every
                // call.
                return new System.Windows.Threading.DispatcherSynchronizationContext(System.Windows.Application.Current.Dispatcher);
            }
        }
        [Serializable]
        internal class ContinueOnDispatcher : FSharpFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>
        {
            internal ContinueOnDispatcher()
            {
            }

            /// <summary>
            /// Only the success continuation is used. The exception and cancellation continuations
            /// in the tuple are ignored.
            /// </summary>
            public override Unit Invoke(Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>> tupledArg)
            {
                FSharpFunc<Unit, Unit> scont = tupledArg.Item1;
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)delegate { scont.Invoke(null); });
                return null;
            }
        }
        [Serializable]
        internal class ReturnValue<a> : FSharpFunc<Unit, FSharpAsync<a>>
        {
            public FSharpAsyncBuilder builder;
            public a x;
            internal ReturnValue(FSharpAsyncBuilder b, a x)
            {
                this.builder = b;
                this.x = x;
            }

            /// <summary>
            /// Returns the value stored at construction, which lets a result computed before a
            /// context switch be produced after it.
            /// </summary>
            public override FSharpAsync<a> Invoke(Unit _arg2)
            {
                return builder.Return<a>(x);
            }
        }
        [Serializable]
        internal class RunAndSwitchBack<a> : FSharpFunc<Unit, FSharpAsync<a>>
        {
            public FSharpFunc<Unit, a> f;
            public FSharpAsyncBuilder builder;
            public SynchronizationContext current;
            internal RunAndSwitchBack(FSharpFunc<Unit, a> f, FSharpAsyncBuilder b, SynchronizationContext current)
            {
                this.f = f;
                this.builder = b;
                this.current = current;
            }

            public override FSharpAsync<a> Invoke(Unit _arg1)
            {
                // Runs on the UI context because this closure is bound after the switch. f's
                // result is stored before switching back to the captured context.
                a x = f.Invoke(null);
                return builder.Bind<Unit, a>(FSharpAsync.SwitchToContext(current), new ReturnValue<a>(builder, x));
            }
        }
        [Serializable]
        internal class SwitchToUi<a> : FSharpFunc<Unit, FSharpAsync<a>>
        {
            public FSharpFunc<Unit, a> f;
            public FSharpAsyncBuilder builder;
            internal SwitchToUi(FSharpFunc<Unit, a> f, FSharpAsyncBuilder b)
            {
                this.f = f;
                this.builder = b;
            }

            public override FSharpAsync<a> Invoke(Unit unitVar)
            {
                // Read before switching, so it is still the caller's context that RunAndSwitchBack
                // returns to.
                SynchronizationContext current = SynchronizationContext.Current;
                return builder.Bind<Unit, a>(FSharpAsync.SwitchToContext(LazyExtensions.Force(ui)), new RunAndSwitchBack<a>(f, builder, current));
            }
        }
    }
}
