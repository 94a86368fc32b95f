/*
 * Supplies small function objects that turn managed results into values on IxteRiaRtdServer
 * topics. A TopicObserver, or a choice handler reached through a catch binder, takes either a
 * value or an exception. It passes that through the matching converter to XlData, then through
 * PrimitiveConverters.convertXlDataToObject, and adds the object to the topic numbered lastTopic.
 * The catch binders wrap an F# async in Async.Catch, so a failure arrives as data rather than as a
 * thrown exception. DelegateAsyncInvoker lifts an XlDelegates.invokeDel call into an F# async, and
 * each CallerSizeFunc class exposes Util.getCallerSize as an F# unit function.
 */
using System;
using IxteRia.ManagedXll;
using IxteRia.ManagedXll.Rtd;
using IxteRia.Ribbon;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Bootstrap
{
    internal static class AddInSetup
    {
        /// <summary>
        /// Computed once during type initialization; if GetProgId throws, the first use of
        /// AddInSetup fails with a TypeInitializationException.
        /// </summary>
        internal static readonly string ProgId = ComRegistration.GetProgId(typeof(IxteRiaRtdServer));

        /// <summary>
        /// Defers Util.getCallerSize until Invoke, so the tuple reflects the moment of each call
        /// rather than the moment of construction.
        /// </summary>
        internal class CallerSizeFuncOne : FSharpFunc<Unit, Tuple<int, int>>
        {
            internal CallerSizeFuncOne()
            {
            }

            public override Tuple<int, int> Invoke(Unit unit)
            {
                return Util.getCallerSize();
            }
        }

        /// <summary>
        /// Behaves like CallerSizeFuncOne: every Invoke calls Util.getCallerSize again rather than
        /// caching a result.
        /// </summary>
        internal class CallerSizeFuncTwo : FSharpFunc<Unit, Tuple<int, int>>
        {
            internal CallerSizeFuncTwo()
            {
            }

            public override Tuple<int, int> Invoke(Unit unit)
            {
                return Util.getCallerSize();
            }
        }

        /// <summary>
        /// Every notification goes to the one topic number fixed at construction, and the two
        /// converters decide how values and exceptions look as XlData.
        /// </summary>
        internal sealed class TopicObserver<T> : IObserver<T>
        {
            public int lastTopic;
            public Converter<Exception, XlInterop.XlData> ErrorConverter;
            public Converter<T, XlInterop.XlData> ValueConverter;

            internal TopicObserver(int lastTopic, Converter<Exception, XlInterop.XlData> errorConverter, Converter<T, XlInterop.XlData> valueConverter)
            {
                this.lastTopic = lastTopic;
                this.ErrorConverter = errorConverter;
                this.ValueConverter = valueConverter;
            }

            void IObserver<T>.OnNext(T value)
            {
                // The value goes from T to XlData, then to a plain object, before it is added; an
                // exception from ValueConverter propagates out of OnNext to the observable.
                IxteRiaRtdServer.AddTopicValue<object>(lastTopic, PrimitiveConverters.convertXlDataToObject(ValueConverter(value)));
            }

            /// <summary>
            /// Errors are written to the topic like ordinary values, so the topic receives the
            /// ErrorConverter output instead of no update.
            /// </summary>
            void IObserver<T>.OnError(Exception error)
            {
                IxteRiaRtdServer.AddTopicValue<object>(lastTopic, PrimitiveConverters.convertXlDataToObject(ErrorConverter(error)));
            }

            /// <summary>
            /// Completion adds nothing to the topic.
            /// </summary>
            void IObserver<T>.OnCompleted()
            {
            }
        }

        internal class CallerSizeFuncThree : FSharpFunc<Unit, Tuple<int, int>>
        {
            internal CallerSizeFuncThree()
            {
            }

            public override Tuple<int, int> Invoke(Unit unit)
            {
                return Util.getCallerSize();
            }
        }

        internal class CallerSizeFuncFour : FSharpFunc<Unit, Tuple<int, int>>
        {
            internal CallerSizeFuncFour()
            {
            }

            public override Tuple<int, int> Invoke(Unit unit)
            {
                return Util.getCallerSize();
            }
        }

        /// <summary>
        /// Continuation for an Async.Catch result; it ends with a completed unit async, so the
        /// workflow fails from here only if a converter or AddTopicValue throws.
        /// </summary>
        internal class ChoiceTopicHandler<T> : FSharpFunc<FSharpChoice<T, Exception>, FSharpAsync<Unit>>
        {
            public int lastTopic;
            public Converter<Exception, XlInterop.XlData> ErrorConverter;
            public Converter<T, XlInterop.XlData> ValueConverter;

            internal ChoiceTopicHandler(int lastTopic, Converter<Exception, XlInterop.XlData> errorConverter, Converter<T, XlInterop.XlData> valueConverter)
            {
                this.lastTopic = lastTopic;
                this.ErrorConverter = errorConverter;
                this.ValueConverter = valueConverter;
            }

            public override FSharpAsync<Unit> Invoke(FSharpChoice<T, Exception> result)
            {
                // FSharpChoice<T, Exception> has only the cases Choice1Of2 and Choice2Of2, so
                // anything not matched here is a success and the cast below holds; for example, an
                // InvalidOperationException raised by the async arrives as Choice2Of2 and goes to
                // ErrorConverter.
                var failure = result as FSharpChoice<T, Exception>.Choice2Of2;
                if (failure != null)
                {
                    IxteRiaRtdServer.AddTopicValue<object>(lastTopic, PrimitiveConverters.convertXlDataToObject(ErrorConverter(failure.Item)));
                    // Zero is an already finished async yielding unit, so nothing further is
                    // scheduled.
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                var success = (FSharpChoice<T, Exception>.Choice1Of2)result;
                IxteRiaRtdServer.AddTopicValue<object>(lastTopic, PrimitiveConverters.convertXlDataToObject(ValueConverter(success.Item)));
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// Each Invoke builds a new workflow that runs fasync and routes its outcome to a fresh
        /// ChoiceTopicHandler; nothing runs until the returned async is started.
        /// </summary>
        internal class CatchAsyncBinder<T> : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpAsync<T> fasync;
            public int lastTopic;
            public Converter<Exception, XlInterop.XlData> ErrorConverter;
            public Converter<T, XlInterop.XlData> ValueConverter;

            internal CatchAsyncBinder(FSharpAsync<T> fasync, int lastTopic, Converter<Exception, XlInterop.XlData> errorConverter, Converter<T, XlInterop.XlData> valueConverter)
            {
                this.fasync = fasync;
                this.lastTopic = lastTopic;
                this.ErrorConverter = errorConverter;
                this.ValueConverter = valueConverter;
            }

            public override FSharpAsync<Unit> Invoke(Unit unit)
            {
                // Catch turns an exception from fasync into Choice2Of2, so the handler, not the
                // caller, decides what the topic receives.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpChoice<T, Exception>, Unit>(
                    FSharpAsync.Catch<T>(fasync),
                    new ChoiceTopicHandler<T>(lastTopic, ErrorConverter, ValueConverter));
            }
        }

        internal class CallerSizeFuncFive : FSharpFunc<Unit, Tuple<int, int>>
        {
            internal CallerSizeFuncFive()
            {
            }

            public override Tuple<int, int> Invoke(Unit unit)
            {
                return Util.getCallerSize();
            }
        }

        internal class CallerSizeFuncSix : FSharpFunc<Unit, Tuple<int, int>>
        {
            internal CallerSizeFuncSix()
            {
            }

            public override Tuple<int, int> Invoke(Unit unit)
            {
                return Util.getCallerSize();
            }
        }

        internal class DelegateAsyncInvoker<T> : FSharpFunc<Unit, FSharpAsync<T>>
        {
            public Delegate del;
            /// <summary>
            /// Selects the invokeDel layout, 16 or 32; any other count makes invokeDel throw
            /// NotImplementedException inside Invoke, before any async is returned.
            /// </summary>
            public int delArgsCount;
            /// <summary>
            /// XLOPER12 pointers that invokeDel frees after the delegate runs, so they must stay
            /// valid until Invoke is called.
            /// </summary>
            public IntPtr[] clonedArgs;

            internal DelegateAsyncInvoker(Delegate del, int delArgsCount, IntPtr[] clonedArgs)
            {
                this.del = del;
                this.delArgsCount = delArgsCount;
                this.clonedArgs = clonedArgs;
            }

            public override FSharpAsync<T> Invoke(Unit unit)
            {
                // invokeDel runs synchronously here and frees clonedArgs before Return is
                // reached, so this invoker must be called at most once.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<T>(XlDelegates.invokeDel<T>(del, delArgsCount, clonedArgs));
            }
        }

        /// <summary>
        /// Routes a caught async result to topic lastTopic in the same way as ChoiceTopicHandler;
        /// CatchTopicBinder pairs with it.
        /// </summary>
        internal class ChoiceResultTopicHandler<T> : FSharpFunc<FSharpChoice<T, Exception>, FSharpAsync<Unit>>
        {
            public int lastTopic;
            public Converter<Exception, XlInterop.XlData> ErrorConverter;
            public Converter<T, XlInterop.XlData> ValueConverter;

            internal ChoiceResultTopicHandler(int lastTopic, Converter<Exception, XlInterop.XlData> errorConverter, Converter<T, XlInterop.XlData> valueConverter)
            {
                this.lastTopic = lastTopic;
                this.ErrorConverter = errorConverter;
                this.ValueConverter = valueConverter;
            }

            public override FSharpAsync<Unit> Invoke(FSharpChoice<T, Exception> result)
            {
                var failure = result as FSharpChoice<T, Exception>.Choice2Of2;
                if (failure != null)
                {
                    IxteRiaRtdServer.AddTopicValue<object>(lastTopic, PrimitiveConverters.convertXlDataToObject(ErrorConverter(failure.Item)));
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                // Example: if fasync returns 42, it arrives as Choice1Of2 carrying 42,
                // ValueConverter maps it to XlData, and that is added to the topic as an object.
                var success = (FSharpChoice<T, Exception>.Choice1Of2)result;
                IxteRiaRtdServer.AddTopicValue<object>(lastTopic, PrimitiveConverters.convertXlDataToObject(ValueConverter(success.Item)));
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// Same composition as CatchAsyncBinder, but the constructor takes fasync last; each Invoke
        /// creates a new ChoiceResultTopicHandler.
        /// </summary>
        internal class CatchTopicBinder<T> : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public int lastTopic;
            public Converter<Exception, XlInterop.XlData> ErrorConverter;
            public Converter<T, XlInterop.XlData> ValueConverter;
            public FSharpAsync<T> fasync;

            internal CatchTopicBinder(int lastTopic, Converter<Exception, XlInterop.XlData> errorConverter, Converter<T, XlInterop.XlData> valueConverter, FSharpAsync<T> fasync)
            {
                this.lastTopic = lastTopic;
                this.ErrorConverter = errorConverter;
                this.ValueConverter = valueConverter;
                this.fasync = fasync;
            }

            public override FSharpAsync<Unit> Invoke(Unit unit)
            {
                // Bind only builds the workflow; fasync starts when the returned async is run.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpChoice<T, Exception>, Unit>(
                    FSharpAsync.Catch<T>(fasync),
                    new ChoiceResultTopicHandler<T>(lastTopic, ErrorConverter, ValueConverter));
            }
        }
    }
}
