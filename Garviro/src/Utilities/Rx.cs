/*
 * Helpers that connect Rx observables with F# async workflows, lenses and an observable cell kept
 * inside an F# mailbox. RxRef holds one value inside a mailbox body. Mutate, Subscribe and Dispose
 * post commands that HandleCommand runs one at a time, updating the value, a readable snapshot and
 * the observers, and then raising PropertyChanged through Dispatcher. The Ref module builds child
 * cells that read and write through a parent cell by getter and setter functions. AsyncBuilderFor
 * lets an async loop over an observable by queueing materialized notifications and pulling them
 * one by one. Other functions combine latest values, switch inner streams, wrap add/remove handler
 * pairs, and turn the first value of an observable into an async.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Linq;
using Unit = Microsoft.FSharp.Core.Unit;

namespace Garviro.Utilities
{
    [AutoOpen]
    public static partial class Rx
    {
        // hashtables in FSharp use structural equality
        // so define this instead
        public static IEqualityComparer<T> referenceComparer<T>()
        {
            // A new comparer is made on each call. It holds no state, so any two instances behave
            // the same. For a value type T, each argument is boxed separately before
            // ReferenceEquals, so Equals returns false even for the same value and no two values
            // ever compare equal.
            return new ReferenceComparer<T>();
        }

        /// <summary>
        /// The asyncBuilder argument is ignored and the default builder is used. This is what lets
        /// an async workflow write `for x in observable do`, where each element is handled in turn
        /// while a queue buffers values that arrive in the meantime.
        /// </summary>
        public static FSharpAsync<Unit> AsyncBuilderFor<a, T1>(FSharpAsyncBuilder asyncBuilder, a xs, FSharpFunc<T1, FSharpAsync<Unit>> f) where a : IObservable<T1>
        {
            FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Delay defers the whole body, so nothing subscribes to xs until the returned async is
            // started. Each start builds a new wait handle, queue and subscription through
            // ForObservableBody. The loop ends normally when the source completes and fails when
            // the source errors.
            return builder.Delay<Unit>(new ForObservableBody<a, T1>(xs, f, builder));
        }

        /// <summary>
        /// Returns the builder instance held by WPF, so every rx block goes through that one
        /// object. RxBuilder has no fields, so sharing it carries no state between blocks.
        /// </summary>
        public static RxBuilder rx
        {
            get
            {
                return WPF.rx;
            }
        }

        /// <summary>
        /// Same shared-instance pattern as rx, for the builder whose For runs each element's body
        /// through Dispatcher.invoke.
        /// </summary>
        public static RxUiBuilder rxUi
        {
            get
            {
                return WPF.rxUi;
            }
        }

        /// <summary>
        /// The composed getter applies l1 and then l2. The composed setter goes the other way,
        /// rebuilding from the inside out.
        /// </summary>
        public static Lens<a, c> combineLens<a, b, c>(Lens<a, b> l1, Lens<b, c> l2)
        {
            // l1.Get and l2.Get are read once, when the lens is composed. The setter keeps both
            // whole lenses and reads their Get and Set on every call. Composing a
            // person-to-address lens with an address-to-street lens gives a person-to-street lens.
            return new Lens<a, c>(new ComposeGetters<a, c, b>(l1.Get, l2.Get), new ComposeSetters<a, c, b>(l1, l2));
        }

        [SpecialName]
        public static IObservable<FSharpOption<FSharpFunc<Unit, Unit>>> op_GreaterGreaterBarMinus<a>(IRxRef<a> @ref, Modifier<a> modifier)
        {
            // For each value the ref emits, TryModifyAction asks the modifier whether it applies.
            // The stream carries None when it does not and Some action when it does. Subscribing
            // never changes the ref. Only invoking a received action posts a mutation, and each
            // invocation posts one more.
            return Microsoft.FSharp.Control.ObservableModule.Map<a, FSharpOption<FSharpFunc<Unit, Unit>>>(new TryModifyAction<a>(@ref, modifier), @ref);
        }

        [SpecialName]
        public static void op_LessMinusMinus<a>(IRxRef<a> r, a v)
        {
            // The new value is set through Mutate, so it is queued and takes effect
            // asynchronously. Observers hear of it only when it differs from the current value.
            r.Mutate(new SetValue<a>(v));
        }

        public static IObservable<Tuple<T1, T2>> latestOf<T1, T2>(IObservable<T1> xs, IObservable<T2> ys)
        {
            // Nothing is emitted until both xs and ys have produced a value. After that, each new
            // value from either side is paired with the other side's latest value. For example,
            // x1, y1 and then x2 give (x1, y1) and then (x2, y1).
            return Observable.CombineLatest(xs, ys, (arg1, arg2) => new Tuple<T1, T2>(arg1, arg2));
        }

        /// <summary>
        /// Emits (side, x, y) each time either source produces a value once both have one. Side is
        /// Choice1Of2 when xs produced the value and Choice2Of2 when ys did. For example, with x1
        /// and then y1 and then y2, the output is (2, x1, y1) followed by (2, x1, y2).
        /// </summary>
        public static IObservable<Tuple<FSharpChoice<Unit, Unit>, a, b>> latestOfDetailed<a, b>(IObservable<a> xs, IObservable<b> ys)
        {
            // it may be useful to know which latest was just updated
            var xs0 = Microsoft.FSharp.Control.ObservableModule.Map<a, FSharpChoice<a, b>>(new ToChoice1Of2<a, b>(), xs);
            // Both streams are tagged as Choice1Of2 or Choice2Of2, so each element still shows
            // which source it came from after the merge.
            var ys0 = Microsoft.FSharp.Control.ObservableModule.Map<b, FSharpChoice<a, b>>(new ToChoice2Of2<a, b>(), ys);

            // The seed holds no values. The side in the seed is never emitted, because
            // ChooseComplete lets nothing through until both sides have a value.
            var initial = new Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>(FSharpChoice<Unit, Unit>.NewChoice1Of2(null), null, null);

            // Scan folds every tagged element into a (side, latest x, latest y) state, and Choose
            // turns that state into output only when both latest values are present. With y1 first
            // and then x1, the first state is (2, None, Some y1) and is dropped. The second state
            // is (1, Some x1, Some y1) and is emitted as (1, x1, y1).
            return Microsoft.FSharp.Control.ObservableModule.Choose<Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>, Tuple<FSharpChoice<Unit, Unit>, a, b>>(
                new ChooseComplete<a, b>(),
                Microsoft.FSharp.Control.ObservableModule.Scan<Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>, FSharpChoice<a, b>>(
                    new StartAccumulate<a, b>(),
                    initial,
                    Microsoft.FSharp.Control.ObservableModule.Merge<FSharpChoice<a, b>>(xs0, ys0)));
        }

        /// <summary>
        /// Wraps a handler that is added and removed by delegate. conv turns the Rx callback into
        /// the event's delegate type, and add and remove run on subscribe and on dispose.
        /// </summary>
        public static IObservable<T> fromAddRemove<T, TObj>(FSharpFunc<FSharpFunc<T, Unit>, TObj> conv, FSharpFunc<TObj, Unit> add, FSharpFunc<TObj, Unit> remove)
        {
            // conv receives a callback that pushes each value into the Rx stream, and returns the
            // handler object of type TObj. Rx passes that same handler object to add on
            // subscription and to remove on disposal, so remove always gets the object that add
            // was given.
            return Observable.FromEvent<TObj, T>(new Func<Action<T>, TObj>(new ConvertHandler<T, TObj>(conv).Invoke), new Action<TObj>(new AddEventHandler<TObj>(add).Invoke), new Action<TObj>(new RemoveEventHandler<TObj>(remove).Invoke));
        }

        public static IObservable<Tuple<T1, T2, T3>> latestOf3<T1, T2, T3>(IObservable<T1> xs, IObservable<T2> ys, IObservable<T3> zs)
        {
            // Three-source form of latestOf. No tuple appears until each of xs, ys and zs has
            // produced a value.
            return Observable.CombineLatest(xs, ys, zs, (arg1, arg2, arg3) => new Tuple<T1, T2, T3>(arg1, arg2, arg3));
        }

        public static IObservable<Tuple<T1, T2, T3, T4>> latestOf4<T1, T2, T3, T4>(IObservable<T1> xs, IObservable<T2> ys, IObservable<T3> zs, IObservable<T4> ks)
        {
            // Four-source form of latestOf. The fourth source is named ks, and all four must have
            // produced a value before the first tuple.
            return Observable.CombineLatest(xs, ys, zs, ks, (arg1, arg2, arg3, arg4) => new Tuple<T1, T2, T3, T4>(arg1, arg2, arg3, arg4));
        }

        /// <summary>
        /// Each new inner observable replaces the previous one, so only values from the observable
        /// made from the latest source value are passed on.
        /// </summary>
        public static IObservable<T2> switchMap<T1, T3, T2>(FSharpFunc<T1, T3> f, IObservable<T1> xs) where T3 : IObservable<T2>
        {
            // SelectObservable only returns the result of f as IObservable<T2>, which is the
            // element type Switch needs. Values that still arrive from an inner observable made
            // for an older source value are not passed on.
            return @switch<T2>(Microsoft.FSharp.Control.ObservableModule.Map<T1, IObservable<T2>>(new SelectObservable<T1, T2, T3>(f), xs));
        }

        /// <summary>
        /// Drops a value that is the same object as the one before it (reference, not structural,
        /// equality).
        /// </summary>
        public static IObservable<T> distinctUntilReferenceChanged<T>(IObservable<T> xs)
        {
            // Because the comparison is by identity, a new object with equal content is still
            // passed on, while the same object sent twice in a row is dropped. For value types no
            // value is dropped, because each comparison boxes both sides separately.
            return xs.DistinctUntilChanged(referenceComparer<T>());
        }

        public static IObservable<T> @switch<T>(IObservable<IObservable<T>> xss)
        {
            // Rx Switch subscribes to each inner observable as it arrives and stops forwarding
            // from the previous one.
            return xss.Switch();
        }

        public static FSharpAsync<T> firstAsync<T>(IObservable<T> xs)
        {
            // FromContinuations runs FirstContinuation when the async starts, so xs is not
            // subscribed until then. Starting the same async again subscribes to xs again and
            // waits for a new first value.
            return FSharpAsync.FromContinuations<T>(new FirstContinuation<T>(xs));
        }

        /// <summary>
        /// A union of the three commands an RxRef's mailbox handles. Mutate carries a function from
        /// the old value to the new one, and AddObserver and RemoveObserver each carry one
        /// observer. The case constructors are internal, so outside code builds cases only through
        /// the New factories.
        /// </summary>
        [Serializable]
        public abstract class RxRefCommand<a>
        {
            [DebuggerNonUserCode]
            internal RxRefCommand()
            {
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static RxRefCommand<a> NewMutate(FSharpFunc<a, a> item)
            {
                return new RxRefCommand<a>.Mutate(item);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [DebuggerNonUserCode]
            public bool IsMutate
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is RxRefCommand<a>.Mutate;
                }
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static RxRefCommand<a> NewAddObserver(IObserver<a> item)
            {
                return new RxRefCommand<a>.AddObserver(item);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [DebuggerNonUserCode]
            public bool IsAddObserver
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is RxRefCommand<a>.AddObserver;
                }
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
            public static RxRefCommand<a> NewRemoveObserver(IObserver<a> item)
            {
                return new RxRefCommand<a>.RemoveObserver(item);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [DebuggerNonUserCode]
            public bool IsRemoveObserver
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is RxRefCommand<a>.RemoveObserver;
                }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [DebuggerNonUserCode]
            public int Tag
            {
                [DebuggerNonUserCode]
                get
                {
                    RxRefCommand<a> rxRefCommand = this;
                    int @int;
                    // Tag numbers follow the CompilationMapping order: 0 for Mutate, 1 for
                    // AddObserver, 2 for RemoveObserver. An instance that is neither of the last
                    // two reports 0.
                    if (rxRefCommand is RxRefCommand<a>.RemoveObserver)
                    {
                        @int = 2;
                    }
                    else if (rxRefCommand is RxRefCommand<a>.AddObserver)
                    {
                        @int = 1;
                    }
                    else
                    {
                        @int = 0;
                    }
                    return @int;
                }
            }

            [SpecialName]
            [DebuggerNonUserCode]
            internal object __DebugDisplay()
            {
                // Used by the DebuggerDisplay attribute on each case. It gives the F# %A
                // structured text of the case together with its item.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<RxRefCommand<a>, string>>(new PrintfFormat<FSharpFunc<RxRefCommand<a>, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            [Serializable]
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [DebuggerTypeProxy(typeof(RxRefCommand<>.MutateDebugView))]
            public class Mutate : RxRefCommand<a>
            {
                /// <summary>
                /// HandleCommand reads this field directly rather than the Item property, and calls
                /// it with the value that is current when the command runs.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly FSharpFunc<a, a> item;

                [DebuggerNonUserCode]
                internal Mutate(FSharpFunc<a, a> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                [DebuggerNonUserCode]
                public FSharpFunc<a, a> Item
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return item;
                    }
                }
            }

            [Serializable]
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [DebuggerTypeProxy(typeof(RxRefCommand<>.AddObserverDebugView))]
            public class AddObserver : RxRefCommand<a>
            {
                /// <summary>
                /// HandleCommand sends this observer the current value before adding it to the
                /// observer set.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly IObserver<a> item;

                [DebuggerNonUserCode]
                internal AddObserver(IObserver<a> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                [DebuggerNonUserCode]
                public IObserver<a> Item
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return item;
                    }
                }
            }

            [Serializable]
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [DebuggerTypeProxy(typeof(RxRefCommand<>.RemoveObserverDebugView))]
            public class RemoveObserver : RxRefCommand<a>
            {
                /// <summary>
                /// Removal matches only this exact instance, because the observer set compares by
                /// reference.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly IObserver<a> item;

                [DebuggerNonUserCode]
                internal RemoveObserver(IObserver<a> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
                [DebuggerNonUserCode]
                public IObserver<a> Item
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return item;
                    }
                }
            }

            /// <summary>
            /// Debugger proxies. Each one shows only the case's single item in place of the raw
            /// fields, which are hidden from the debugger.
            /// </summary>
            [SpecialName]
            internal class MutateDebugView
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal RxRefCommand<a>.Mutate _obj;

                [DebuggerNonUserCode]
                public MutateDebugView(RxRefCommand<a>.Mutate obj)
                {
                    _obj = obj;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                [DebuggerNonUserCode]
                public FSharpFunc<a, a> Item
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _obj.item;
                    }
                }
            }

            [SpecialName]
            internal class AddObserverDebugView
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal RxRefCommand<a>.AddObserver _obj;

                [DebuggerNonUserCode]
                public AddObserverDebugView(RxRefCommand<a>.AddObserver obj)
                {
                    _obj = obj;
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                [DebuggerNonUserCode]
                public IObserver<a> Item
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _obj.item;
                    }
                }
            }

            [SpecialName]
            internal class RemoveObserverDebugView
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal RxRefCommand<a>.RemoveObserver _obj;

                [DebuggerNonUserCode]
                public RemoveObserverDebugView(RxRefCommand<a>.RemoveObserver obj)
                {
                    _obj = obj;
                }

                [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
                [DebuggerNonUserCode]
                public IObserver<a> Item
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _obj.item;
                    }
                }
            }
        }

        /// <summary>
        /// A getter and a curried setter. Set takes the new part first and the whole second, and
        /// returns the updated whole. ComposeSetters and MapMutation call it in that order through
        /// InvokeFast.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class Lens<a, b>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal FSharpFunc<a, b> getter;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal FSharpFunc<b, FSharpFunc<a, a>> setter;

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public FSharpFunc<a, b> Get
            {
                get
                {
                    return getter;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 1)]
            public FSharpFunc<b, FSharpFunc<a, a>> Set
            {
                get
                {
                    return setter;
                }
            }

            public Lens(FSharpFunc<a, b> get, FSharpFunc<b, FSharpFunc<a, a>> set)
            {
                this.getter = get;
                this.setter = set;
            }
        }

        /// <summary>
        /// TryModify returns None when the change does not apply to a value, or Some thunk that
        /// computes the new value. TryModify can run twice for one applied change: once on the
        /// value the ref emitted, and again inside the mutation on the value current at that time.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class Modifier<a>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal FSharpFunc<a, FSharpOption<FSharpFunc<Unit, a>>> tryModify;

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public FSharpFunc<a, FSharpOption<FSharpFunc<Unit, a>>> TryModify
            {
                get
                {
                    return tryModify;
                }
            }

            public Modifier(FSharpFunc<a, FSharpOption<FSharpFunc<Unit, a>>> tryModify)
            {
                this.tryModify = tryModify;
            }
        }

        /// <summary>
        /// Identity comparer returned by referenceComparer. Both members are explicit interface
        /// implementations, so they are reached only through IEqualityComparer&lt;a&gt;.
        /// </summary>
        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class ReferenceComparer<a> : IEqualityComparer<a>
        {
            int IEqualityComparer<a>.GetHashCode(a obj)
            {
                // The identity hash, as Equals compares references: a null obj gives 0, and a key
                // whose own hash changes stays in its bucket.
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }

            bool IEqualityComparer<a>.Equals(a x, a y)
            {
                return object.ReferenceEquals(x, y);
            }
        }

        /// <summary>
        /// An observable cell. The value itself lives inside the mailbox body, and snapshot wraps
        /// the latest value so it can be read without a round trip. Every change and subscription
        /// reaches the value only as a command posted to cell, so commands take effect one at a
        /// time in the order they were posted.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class RxRef<a> : IRxRef<a>, IObservable<a>, INotifyPropertyChanged
        {
            /// <summary>
            /// Written by the mailbox body and read by Contents and ContentsUnsafe on any thread.
            /// It is None until the initial value arrives.
            /// </summary>
            internal FSharpOption<a> snapshot;
            /// <summary>
            /// Backs the PropertyChanged event. RaisePropertyChanged triggers it from the delegate
            /// passed to Dispatcher.invoke.
            /// </summary>
            internal FSharpEvent<PropertyChangedEventHandler, PropertyChangedEventArgs> notify;
            /// <summary>
            /// Each operation on the cell posts a command here and returns without waiting for the
            /// command to run.
            /// </summary>
            internal FSharpMailboxProcessor<RxRefCommand<a>> cell;

            /// <summary>
            /// Public form of IRxRef.Mutate. Both post the same command, so f runs later inside the
            /// mailbox, and the caller cannot see the result at once.
            /// </summary>
            public void Mutate(FSharpFunc<a, a> f)
            {
                cell.Post(RxRefCommand<a>.NewMutate(f));
            }

            public FSharpOption<a> Contents
            {
                // Returns the last value stored by the mailbox without waiting. A mutation posted
                // just before this read may not be reflected yet.
                get
                {
                    return snapshot;
                }
            }

            public a ContentsUnsafe
            {
                get
                {
                    FSharpOption<a> fSharpOption = snapshot;
                    if (fSharpOption != null)
                    {
                        return fSharpOption.Value;
                    }
                    // When no initial value has arrived yet, this returns default(a), for example
                    // null or 0, rather than throwing.
                    return default(a);
                }
                set
                {
                    // The setter is asynchronous. Reading ContentsUnsafe right after setting it
                    // can still return the old value until the mailbox has run the mutation.
                    cell.Post(RxRefCommand<a>.NewMutate(new ReplaceWith<a>(value)));
                }
            }

            event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
            {
                // Handlers are stored in the F# event. Adding one does not replay the current
                // value, so a new handler hears only of later changes.
                add
                {
                    ((IDelegateEvent<PropertyChangedEventHandler>)notify.Publish).AddHandler(value);
                }
                remove
                {
                    ((IDelegateEvent<PropertyChangedEventHandler>)notify.Publish).RemoveHandler(value);
                }
            }

            IDisposable IObservable<a>.Subscribe(IObserver<a> observer)
            {
                // Subscribe returns at once, but the observer is only added when the mailbox
                // handles the command. The first OnNext therefore comes on the mailbox thread, not
                // the caller's thread.
                cell.Post(RxRefCommand<a>.NewAddObserver(observer));
                // Disposing the subscription posts RemoveObserver. A change already queued ahead
                // of it can still reach the observer after Dispose returns.
                return new ObserverSubscription<a>(this, observer);
            }

            /// <summary>
            /// Posts the same command as the public Mutate. Derived refs in the Ref module change
            /// this cell through this interface member.
            /// </summary>
            void IRxRef<a>.Mutate(FSharpFunc<a, a> f)
            {
                cell.Post(RxRefCommand<a>.NewMutate(f));
            }
        }

        /// <summary>
        /// Loop condition for the mailbox's While, so the command loop repeats for as long as the
        /// mailbox body keeps running.
        /// </summary>
        [Serializable]
        internal class AlwaysTrue : FSharpFunc<Unit, bool>
        {
            internal AlwaysTrue()
            {
            }

            public override bool Invoke(Unit unitVar)
            {
                return true;
            }
        }

        [Serializable]
        internal class NotifyObserver<a> : FSharpFunc<IObserver<a>, FSharpAsync<Unit>>
        {
            public FSharpAsyncBuilder builder;
            public FSharpRef<a> value;

            internal NotifyObserver(FSharpAsyncBuilder b, FSharpRef<a> value)
            {
                this.builder = b;
                this.value = value;
            }

            public override FSharpAsync<Unit> Invoke(IObserver<a> observer)
            {
                // value is read at each call rather than captured when the closure is made. For
                // runs these calls in sequence before the next command is received, so every
                // observer sees the same new value.
                observer.OnNext(Operators.op_Dereference<a>(value));
                return builder.Zero();
            }
        }

        [Serializable]
        internal partial class RaisePropertyChanged<a> : FSharpFunc<Unit, Unit>
        {
            /// <summary>
            /// selfRef supplies the sender of the event, and owner supplies the notify event that
            /// is triggered.
            /// </summary>
            public FSharpRef<RxRef<a>> selfRef;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public RxRef<a> owner;

            internal RaisePropertyChanged(FSharpRef<RxRef<a>> selfRef, RxRef<a> owner)
            {
                this.selfRef = selfRef;
                this.owner = owner;
            }

            public override Unit Invoke(Unit unitVar0)
            {
                // The property name must match ContentsUnsafe exactly, or bindings to that
                // property will not refresh.
                owner.notify.Trigger(LanguagePrimitives.IntrinsicFunctions.CheckThis<RxRef<a>>(this.selfRef.contents), new PropertyChangedEventArgs("ContentsUnsafe"));
                return null;
            }
        }

        [Serializable]
        internal partial class DispatchPropertyChanged<a> : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpRef<RxRef<a>> selfRef;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public RxRef<a> owner;
            public FSharpAsyncBuilder builder;

            internal DispatchPropertyChanged(FSharpRef<RxRef<a>> selfRef, RxRef<a> owner, FSharpAsyncBuilder builder)
            {
                this.selfRef = selfRef;
                this.owner = owner;
                this.builder = builder;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // PropertyChanged is raised through Dispatcher.invoke so WPF bindings see it on
                // the UI thread, never on the mailbox thread.
                Dispatcher.invoke(new RaisePropertyChanged<a>(this.selfRef, owner));
                // Returns Zero so this step can be the second half of the Combine in HandleCommand
                // once the observer loop has finished.
                return builder.Zero();
            }
        }

        [Serializable]
        internal partial class HandleCommand<a> : FSharpFunc<RxRefCommand<a>, FSharpAsync<Unit>>
        {
            public FSharpRef<RxRef<a>> selfRef;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public RxRef<a> owner;
            public FSharpAsyncBuilder builder;
            public FSharpRef<a> value;
            /// <summary>
            /// The reference-keyed set made in RunWithInitialValue. All shown reads and writes of
            /// it happen inside the mailbox loop, one command at a time.
            /// </summary>
            public HashSet<IObserver<a>> observers;

            internal HandleCommand(FSharpRef<RxRef<a>> selfRef, RxRef<a> owner, FSharpAsyncBuilder builder, FSharpRef<a> value, HashSet<IObserver<a>> observers)
            {
                this.selfRef = selfRef;
                this.owner = owner;
                this.builder = builder;
                this.value = value;
                this.observers = observers;
            }

            public override FSharpAsync<Unit> Invoke(RxRefCommand<a> command)
            {
                if (command is RxRefCommand<a>.RemoveObserver)
                {
                    RxRefCommand<a>.RemoveObserver removeObserver = (RxRefCommand<a>.RemoveObserver)command;
                    // Removing an observer that is not in the set changes nothing, so a second
                    // Dispose of the same subscription is a no-op. Subscribe posts AddObserver
                    // before it returns the subscription, so that subscription's RemoveObserver
                    // always comes later in the queue.
                    observers.Remove(removeObserver.item);
                    return builder.Zero();
                }
                if (!(command is RxRefCommand<a>.Mutate))
                {
                    // Any command that is neither RemoveObserver nor Mutate is treated as
                    // AddObserver. A new union case added to RxRefCommand would fail this cast and
                    // stop the loop.
                    RxRefCommand<a>.AddObserver addObserver = (RxRefCommand<a>.AddObserver)command;
                    IObserver<a> item = addObserver.item;
                    // A new observer gets the current value at once, before it joins the set, so
                    // it never waits for the next change to learn the state.
                    item.OnNext(Operators.op_Dereference<a>(value));
                    // If the same observer instance subscribes twice, it still gets the extra
                    // OnNext above, but Add leaves the set unchanged, so a single Dispose removes
                    // it for both subscriptions.
                    observers.Add(item);
                    return builder.Zero();
                }
                RxRefCommand<a>.Mutate mutate = (RxRefCommand<a>.Mutate)command;
                a oldValue = Operators.op_Dereference<a>(value);
                // oldValue is read before the mutation so the old and new values can be compared.
                // Observers and the UI are told only when they differ by F# structural equality,
                // so a mutation that gives back an equal value is silent.
                Operators.op_ColonEquals<a>(value, mutate.item.Invoke(Operators.op_Dereference<a>(value)));
                // snapshot is updated even when the new value is equal to the old one, so Contents
                // always refers to the object returned by the latest mutation.
                owner.snapshot = FSharpOption<a>.Some(Operators.op_Dereference<a>(value));
                a newValue = Operators.op_Dereference<a>(value);
                if (!LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<a>(oldValue, newValue))
                {
                    // Observers are notified in order on the mailbox thread, and PropertyChanged
                    // is raised only after all of them return. A slow observer delays every later
                    // command for this cell.
                    return builder.Combine<Unit>(builder.For<IObserver<a>>(observers, new NotifyObserver<a>(builder, value)), builder.Delay<Unit>(new DispatchPropertyChanged<a>(this.selfRef, owner, builder)));
                }
                // Equal result: no observer is called and no PropertyChanged is raised, but value
                // and snapshot already hold the object the mutation returned.
                return builder.Zero();
            }
        }

        [Serializable]
        internal partial class ReceiveCommand<a> : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpRef<RxRef<a>> selfRef;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public RxRef<a> owner;
            public FSharpMailboxProcessor<RxRefCommand<a>> inbox;
            public FSharpAsyncBuilder builder;
            public FSharpRef<a> value;
            public HashSet<IObserver<a>> observers;

            internal ReceiveCommand(FSharpRef<RxRef<a>> selfRef, RxRef<a> owner, FSharpMailboxProcessor<RxRefCommand<a>> inbox, FSharpAsyncBuilder builder, FSharpRef<a> value, HashSet<IObserver<a>> observers)
            {
                this.selfRef = selfRef;
                this.owner = owner;
                this.inbox = inbox;
                this.builder = builder;
                this.value = value;
                this.observers = observers;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // Receive is given no timeout, so it waits for the next command. Each pass of the
                // loop handles exactly one command before it waits again.
                return builder.Bind<RxRefCommand<a>, Unit>(inbox.Receive((FSharpOption<int>)null), new HandleCommand<a>(this.selfRef, owner, builder, value, observers));
            }
        }

        [Serializable]
        internal partial class RunWithInitialValue<a> : FSharpFunc<a, FSharpAsync<Unit>>
        {
            public FSharpRef<RxRef<a>> selfRef;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public RxRef<a> owner;
            public FSharpMailboxProcessor<RxRefCommand<a>> inbox;
            public FSharpAsyncBuilder builder;

            internal RunWithInitialValue(FSharpRef<RxRef<a>> selfRef, RxRef<a> owner, FSharpMailboxProcessor<RxRefCommand<a>> inbox, FSharpAsyncBuilder builder)
            {
                this.selfRef = selfRef;
                this.owner = owner;
                this.inbox = inbox;
                this.builder = builder;
            }

            public override FSharpAsync<Unit> Invoke(a initialValue)
            {
                // value is the cell's single mutable slot. Every HandleCommand and NotifyObserver
                // built in this loop shares this slot.
                FSharpRef<a> value = Operators.Ref<a>(initialValue);
                // snapshot stays None until the initial value arrives, and then it follows every
                // mutation. Contents can therefore be read from any thread without posting to the
                // mailbox.
                owner.snapshot = FSharpOption<a>.Some(Operators.op_Dereference<a>(value));
                // The observer set compares by reference, so two observers that are structurally
                // equal are still kept apart, and RemoveObserver drops only the one instance it
                // was given.
                HashSet<IObserver<a>> observers = new HashSet<IObserver<a>>(HashIdentity.Reference<IObserver<a>>());
                // The loop has no exit. The cell handles commands for as long as the mailbox
                // lives, and commands posted before the initial value resolves wait in the queue.
                return builder.While(new AlwaysTrue(), builder.Delay<Unit>(new ReceiveCommand<a>(this.selfRef, owner, inbox, builder, value, observers)));
            }
        }

        [Serializable]
        internal partial class AwaitInitialValue<a> : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpAsync<a> initialValueAsync;
            public FSharpRef<RxRef<a>> selfRef;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public RxRef<a> owner;
            public FSharpMailboxProcessor<RxRefCommand<a>> inbox;
            public FSharpAsyncBuilder builder;

            internal AwaitInitialValue(FSharpAsync<a> initialValueAsync, FSharpRef<RxRef<a>> selfRef, RxRef<a> owner, FSharpMailboxProcessor<RxRefCommand<a>> inbox, FSharpAsyncBuilder builder)
            {
                this.initialValueAsync = initialValueAsync;
                this.selfRef = selfRef;
                this.owner = owner;
                this.inbox = inbox;
                this.builder = builder;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // No command is received until initialValueAsync completes, so mutations and
                // subscriptions posted earlier run against the initial value in the order they
                // were posted.
                return builder.Bind<a, Unit>(initialValueAsync, new RunWithInitialValue<a>(this.selfRef, owner, inbox, builder));
            }
        }

        [Serializable]
        internal partial class MailboxLoop<a> : FSharpFunc<FSharpMailboxProcessor<RxRefCommand<a>>, FSharpAsync<Unit>>
        {
            public FSharpAsync<a> initialValueAsync;
            public FSharpRef<RxRef<a>> selfRef;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public RxRef<a> owner;

            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<RxRefCommand<a>> inbox)
            {
                // The mailbox body. Delay means initialValueAsync only starts when the mailbox
                // runs this body. If initialValueAsync fails, the body ends with that exception
                // and commands already in the queue are not handled.
                FSharpAsyncBuilder defaultAsyncBuilder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                return defaultAsyncBuilder.Delay<Unit>(new AwaitInitialValue<a>(initialValueAsync, this.selfRef, owner, inbox, defaultAsyncBuilder));
            }
        }

        [Serializable]
        internal class ReplaceWith<a> : FSharpFunc<a, a>
        {
            public a value;

            internal ReplaceWith(a value)
            {
                this.value = value;
            }

            /// <summary>
            /// Ignores the previous value. The ContentsUnsafe setter uses this, so setting a value
            /// equal to the current one still posts a mutation, but nobody is notified.
            /// </summary>
            public override a Invoke(a previous)
            {
                return value;
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed partial class ObserverSubscription<a> : IDisposable
        {
            public RxRef<a> owner;
            public IObserver<a> observer;

            internal ObserverSubscription(RxRef<a> owner, IObserver<a> observer)
            {
                this.owner = owner;
                this.observer = observer;
            }

            void IDisposable.Dispose()
            {
                // Each call to Dispose posts another RemoveObserver. Later ones find nothing to
                // remove.
                this.owner.cell.Post(RxRefCommand<a>.NewRemoveObserver(this.observer));
            }
        }

        /// <summary>
        /// Builder for rx blocks. Each member maps one computation-expression construct to an Rx
        /// operator, so an rx block is assembled into a single observable pipeline.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class RxBuilder
        {
            /// <summary>
            /// Defer runs f again on every subscription, so the body of an rx block runs once for
            /// each subscriber.
            /// </summary>
            public IObservable<i> Delay<i>(FSharpFunc<Unit, IObservable<i>> f)
            {
                return Observable.Defer<i>(new DeferThunk<i>(f).Invoke);
            }

            public IObservable<b> For<h, a, b>(h xs, FSharpFunc<a, IObservable<b>> f) where h : IObservable<a>
            {
                // SelectMany subscribes to an inner observable for every source value and merges
                // them all. Inner streams from successive values can therefore run at the same
                // time and their outputs can interleave, unlike a sequential loop.
                return Observable.SelectMany<a, b>(xs, new Func<a, IObservable<b>>(new SelectManyThunk<a, b>(f).Invoke));
            }

            public IObservable<f> TryWith<f, g>(IObservable<f> xs, FSharpFunc<g, IObservable<f>> a) where g : Exception
            {
                // Catch handles only exceptions of type g, and any other error passes through.
                // Once the handler's observable takes over, xs is not subscribed again.
                return xs.Catch<f, g>(new CatchThunk<g, f>(a).Invoke);
            }

            public IObservable<e> While<e>(FSharpFunc<Unit, bool> cond, IObservable<e> xs)
            {
                // The condition is checked again before each new subscription to xs, which happens
                // once the previous one completes.
                return Observable.While(new WhileCondition(cond).Invoke, xs);
            }
        }

        /// <summary>
        /// These small adapters turn F# functions into the Func and Action delegates Rx expects.
        /// They pass null where F# expects unit.
        /// </summary>
        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class DeferThunk<i>
        {
            public FSharpFunc<Unit, IObservable<i>> f;

            public DeferThunk(FSharpFunc<Unit, IObservable<i>> f)
            {
                this.f = f;
            }

            internal IObservable<i> Invoke()
            {
                return this.f.Invoke(null);
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class SelectManyThunk<a, b>
        {
            public FSharpFunc<a, IObservable<b>> f;

            public SelectManyThunk(FSharpFunc<a, IObservable<b>> f)
            {
                this.f = f;
            }

            internal IObservable<b> Invoke(a arg)
            {
                return this.f.Invoke(arg);
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class CatchThunk<g, T1> where g : Exception
        {
            public FSharpFunc<g, IObservable<T1>> f;

            public CatchThunk(FSharpFunc<g, IObservable<T1>> f)
            {
                this.f = f;
            }

            internal IObservable<T1> Invoke(g arg)
            {
                return this.f.Invoke(arg);
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class WhileCondition
        {
            public FSharpFunc<Unit, bool> cond;

            public WhileCondition(FSharpFunc<Unit, bool> cond)
            {
                this.cond = cond;
            }

            internal bool Invoke()
            {
                return this.cond.Invoke(null);
            }
        }

        /// <summary>
        /// Builder for rxUi blocks. It defines only For, which maps each element of a stream to a
        /// side effect on the UI thread.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class RxUiBuilder
        {
            /// <summary>
            /// Select is lazy, so f runs only while the result is subscribed. It runs once per
            /// element for each subscription, and an error thrown by f ends that subscription.
            /// </summary>
            public IObservable<Unit> For<a, T1>(a xs, FSharpFunc<T1, Unit> f) where a : IObservable<T1>
            {
                // Each value runs f on the UI thread through Dispatcher.invoke, and the result
                // stream emits Unit once the call returns.
                return Observable.Select<T1, Unit>(xs, new Func<T1, Unit>(new InvokeOnDispatcher<T1>(f).Invoke));
            }
        }

        /// <summary>
        /// Captures f together with one element, so Dispatcher.invoke can run the call later with
        /// no arguments.
        /// </summary>
        [Serializable]
        internal class InvokeWithValue<a> : FSharpFunc<Unit, Unit>
        {
            public FSharpFunc<a, Unit> f;
            public a x;

            internal InvokeWithValue(FSharpFunc<a, Unit> f, a x)
            {
                this.f = f;
                this.x = x;
            }

            public override Unit Invoke(Unit unitVar0)
            {
                return f.Invoke(x);
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class InvokeOnDispatcher<a>
        {
            public FSharpFunc<a, Unit> f;

            public InvokeOnDispatcher(FSharpFunc<a, Unit> f)
            {
                this.f = f;
            }

            internal Unit Invoke(a arg)
            {
                // Returns null as F# unit once the dispatcher call returns. That value becomes the
                // element of the result stream.
                Dispatcher.invoke(new InvokeWithValue<a>(f, arg));
                return null;
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class EnqueueNotification<a>
        {
            public AutoResetEvent notify;
            public ConcurrentQueue<Notification<a>> actions;

            public EnqueueNotification(AutoResetEvent notify, ConcurrentQueue<Notification<a>> actions)
            {
                this.notify = notify;
                this.actions = actions;
            }

            internal void Invoke(Notification<a> obj)
            {
                // Enqueue comes before Set, so a pull woken by this signal finds the item. If an
                // earlier pass already dequeued it, the leftover signal only causes one extra
                // check of an empty queue.
                this.actions.Enqueue(obj);
                this.notify.Set();
            }
        }

        [Serializable]
        internal class PullAfterAction : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpFunc<Unit, FSharpAsync<Unit>> pull;
            public FSharpAsyncBuilder builder;

            internal PullAfterAction(FSharpFunc<Unit, FSharpAsync<Unit>> pull, FSharpAsyncBuilder a)
            {
                this.pull = pull;
                this.builder = a;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // Continues the loop once f's async has finished, by handing control to the next
                // pull step.
                return this.builder.ReturnFrom<Unit>(this.pull.Invoke(null));
            }
        }

        [Serializable]
        internal class PullAfterSignal : FSharpFunc<bool, FSharpAsync<Unit>>
        {
            public FSharpFunc<Unit, FSharpAsync<Unit>> pull;
            public FSharpAsyncBuilder builder;

            internal PullAfterSignal(FSharpFunc<Unit, FSharpAsync<Unit>> pull, FSharpAsyncBuilder a)
            {
                this.pull = pull;
                this.builder = a;
            }

            public override FSharpAsync<Unit> Invoke(bool signalled)
            {
                // The wait has no timeout, so signalled is true whenever this runs. The value is
                // ignored and the queue is checked again.
                return this.builder.ReturnFrom<Unit>(this.pull.Invoke(null));
            }
        }

        [Serializable]
        internal class PullStep<a> : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpFunc<a, FSharpAsync<Unit>> f;
            public AutoResetEvent notify;
            public ConcurrentQueue<Notification<a>> actions;
            public FSharpFunc<Unit, FSharpAsync<Unit>> pull;

            internal PullStep(FSharpFunc<a, FSharpAsync<Unit>> f, AutoResetEvent notify, ConcurrentQueue<Notification<a>> actions, FSharpFunc<Unit, FSharpAsync<Unit>> pull, FSharpAsyncBuilder b)
            {
                this.f = f;
                this.notify = notify;
                this.actions = actions;
                this.pull = pull;
                this.builder = b;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                Notification<a> item = null;
                // Items are dequeued one at a time and f is awaited before the next pull, so the
                // body runs one element at a time even when the source pushes faster.
                if (this.actions.TryDequeue(out item))
                {
                    switch (item.Kind)
                    {
                        case NotificationKind.OnNext:
                            // f's async is awaited in full before the next item is read. A slow
                            // body therefore lets the unbounded queue keep growing while the
                            // source pushes.
                            return this.builder.Bind<Unit, Unit>(this.f.Invoke(item.Value), new PullAfterAction(this.pull, this.builder));
                        case NotificationKind.OnError:
                            // OnError raises the source's exception inside the async, so the for
                            // loop fails the same way the observable did. OnCompleted falls
                            // through to Zero and ends the loop.
                            return this.builder.Return<Unit>(Operators.Raise<Unit>(item.Exception));
                        default:
                            // Ending here lets the enclosing Using blocks dispose the subscription
                            // first and then the wait handle.
                            return this.builder.Zero();
                    }
                }
                else
                {
                    // When the queue is empty the loop waits on the event and then pulls again.
                    // AutoResetEvent lets one Set wake one wait, and because the queue is checked
                    // again after each wake-up, a Set that arrives before the wait is not lost.
                    return this.builder.Bind<bool, Unit>(FSharpAsync.AwaitWaitHandle((WaitHandle)this.notify, (FSharpOption<int>)null), new PullAfterSignal(this.pull, this.builder));
                }
            }

            /// <summary>
            /// The builder used for every step. The constructor sets it even though the field is
            /// declared after Invoke.
            /// </summary>
            public FSharpAsyncBuilder builder;
        }

        [Serializable]
        internal class Pull<a> : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpFunc<a, FSharpAsync<Unit>> f;
            public AutoResetEvent notify;
            public ConcurrentQueue<Notification<a>> actions;

            internal Pull(FSharpFunc<a, FSharpAsync<Unit>> f, AutoResetEvent notify, ConcurrentQueue<Notification<a>> actions)
            {
                this.f = f;
                this.notify = notify;
                this.actions = actions;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar0)
            {
                FSharpAsyncBuilder defaultAsyncBuilder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                // Passes itself as pull, so each step starts the next one by invoking this same
                // object. A fresh PullStep is built for every pass.
                return defaultAsyncBuilder.Delay<Unit>(new PullStep<a>(f, notify, actions, this, defaultAsyncBuilder));
            }
        }

        [Serializable]
        internal class ReturnUnit : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpAsyncBuilder builder;

            internal ReturnUnit(FSharpAsyncBuilder a)
            {
                builder = a;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // Final step after the pull loop completes. It gives the for loop its unit result.
                return builder.Return<Unit>(null);
            }
        }

        [Serializable]
        internal class RunPull<a> : FSharpFunc<IDisposable, FSharpAsync<Unit>>
        {
            public FSharpFunc<a, FSharpAsync<Unit>> f;
            public FSharpAsyncBuilder builder;
            public AutoResetEvent notify;
            public ConcurrentQueue<Notification<a>> actions;

            internal RunPull(FSharpFunc<a, FSharpAsync<Unit>> f, FSharpAsyncBuilder b, AutoResetEvent notify, ConcurrentQueue<Notification<a>> actions)
            {
                this.f = f;
                builder = b;
                this.notify = notify;
                this.actions = actions;
            }

            /// <summary>
            /// Disposing subscription is left to the Using in SubscribeAndPull, which ends it when
            /// this async finishes or fails.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(IDisposable subscription)
            {
                FSharpFunc<Unit, FSharpAsync<Unit>> pull = new Pull<a>(f, notify, actions);
                return builder.Bind<Unit, Unit>(pull.Invoke(null), new ReturnUnit(builder));
            }
        }

        [Serializable]
        internal class SubscribeAndPull<a, T1> : FSharpFunc<AutoResetEvent, FSharpAsync<Unit>> where a : IObservable<T1>
        {
            public a xs;
            public FSharpFunc<T1, FSharpAsync<Unit>> f;
            public FSharpAsyncBuilder builder;

            internal SubscribeAndPull(a xs, FSharpFunc<T1, FSharpAsync<Unit>> f, FSharpAsyncBuilder b)
            {
                this.xs = xs;
                this.f = f;
                this.builder = b;
            }

            public override FSharpAsync<Unit> Invoke(AutoResetEvent notify)
            {
                // A new queue for each run. The source's threads fill it through
                // EnqueueNotification and the pull loop empties it. The subscription is made
                // before the loop starts, so values that arrive in between are queued and kept.
                ConcurrentQueue<Notification<T1>> actions = new ConcurrentQueue<Notification<T1>>();
                // Materialize turns OnError and OnCompleted into queued items as well, so the end
                // of the stream reaches the pull loop in order after the last value. Using
                // disposes the subscription when the loop ends or throws.
                return builder.Using<IDisposable, Unit>(Observable.Materialize<T1>(this.xs).Subscribe(new Action<Notification<T1>>(new EnqueueNotification<T1>(notify, actions).Invoke)), new RunPull<T1>(f, builder, notify, actions));
            }
        }

        [Serializable]
        internal class ForObservableBody<a, T1> : FSharpFunc<Unit, FSharpAsync<Unit>> where a : IObservable<T1>
        {
            public a xs;
            public FSharpFunc<T1, FSharpAsync<Unit>> f;
            public FSharpAsyncBuilder builder;

            internal ForObservableBody(a xs, FSharpFunc<T1, FSharpAsync<Unit>> f, FSharpAsyncBuilder b)
            {
                this.xs = xs;
                this.f = f;
                this.builder = b;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // The wait handle is created per iteration and disposed by Using after the
                // subscription inside it has been released.
                return builder.Using<AutoResetEvent, Unit>(new AutoResetEvent(false), new SubscribeAndPull<a, T1>(this.xs, f, builder));
            }
        }

        [Serializable]
        internal partial class ReturnValue<a> : FSharpFunc<Unit, FSharpAsync<a>>
        {
            public a v;
            public FSharpAsyncBuilder builder;

            internal ReturnValue(a v, FSharpAsyncBuilder b)
            {
                this.v = v;
                this.builder = b;
            }

            /// <summary>
            /// Wraps v as a completed async using this builder's Return.
            /// </summary>
            public override FSharpAsync<a> Invoke(Unit unitVar)
            {
                return builder.Return<a>(v);
            }
        }

        [Serializable]
        internal class ComposeGetters<a, c, b> : FSharpFunc<a, c>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<a, b> f;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<b, c> g;

            internal ComposeGetters(FSharpFunc<a, b> f, FSharpFunc<b, c> g)
            {
                this.f = f;
                this.g = g;
            }

            public override c Invoke(a x)
            {
                // Applies f first and then g. With f as address and g as street, a person yields
                // that person's street.
                return g.Invoke(f.Invoke(x));
            }
        }

        [Serializable]
        internal class ComposeSetters<T0, c, T2> : OptimizedClosures.FSharpFunc<c, T0, T0>
        {
            public Lens<T0, T2> outer;
            public Lens<T2, c> inner;

            internal ComposeSetters(Lens<T0, T2> outer, Lens<T2, c> inner)
            {
                this.outer = outer;
                this.inner = inner;
            }

            public override T0 Invoke(c newValue, T0 prevObj)
            {
                // The outer getter reads the inner object from prevObj, the inner setter replaces
                // the field in it, and the outer setter writes it back. For example, with l1 =
                // address and l2 = street, setting "B" on a person gives that person with
                // address.street = "B".
                T2 prevObj2 = this.outer.Get.Invoke(prevObj);
                // InvokeFast applies each curried setter with both arguments at once: the new
                // value first, then the object to update.
                return FSharpFunc<T2, T0>.InvokeFast<T0>(this.outer.Set, FSharpFunc<c, T2>.InvokeFast<T2>(this.inner.Set, newValue, prevObj2), prevObj);
            }
        }

        [Serializable]
        internal class ApplyModifier<a> : FSharpFunc<a, a>
        {
            public Modifier<a> modifier;

            internal ApplyModifier(Modifier<a> modifier)
            {
                this.modifier = modifier;
            }

            public override a Invoke(a z)
            {
                FSharpOption<FSharpFunc<Unit, a>> fSharpOption = this.modifier.TryModify.Invoke(z);
                if (fSharpOption != null)
                {
                    FSharpFunc<Unit, a> value = fSharpOption.Value;
                    // Some thunk: the thunk is called with unit and its result becomes the cell's
                    // new value.
                    return value.Invoke(null);
                }
                // When TryModify gives None at mutation time, the value is left unchanged. The
                // check runs again on the current value inside the mailbox and not on the value
                // that TryModifyAction saw.
                return z;
            }
        }

        /// <summary>
        /// A two-argument closure. OptionModule.Map applies it to the thunk only, which leaves a
        /// unit-to-unit action that posts the mutation each time it is called.
        /// </summary>
        [Serializable]
        internal class MutateWithModifier<a> : OptimizedClosures.FSharpFunc<FSharpFunc<Unit, a>, Unit, Unit>
        {
            public IRxRef<a> r;
            public Modifier<a> modifier;

            internal MutateWithModifier(IRxRef<a> r, Modifier<a> modifier)
            {
                this.r = r;
                this.modifier = modifier;
            }

            public override Unit Invoke(FSharpFunc<Unit, a> f, Unit unitVar0)
            {
                // The thunk f that TryModifyAction got is not used. The modifier is looked at
                // again against the value current when the mutation runs, because the value may
                // have changed since.
                this.r.Mutate(new ApplyModifier<a>(this.modifier));
                return null;
            }
        }

        [Serializable]
        internal class TryModifyAction<a> : FSharpFunc<a, FSharpOption<FSharpFunc<Unit, Unit>>>
        {
            public IRxRef<a> r;
            public Modifier<a> modifier;

            internal TryModifyAction(IRxRef<a> r, Modifier<a> modifier)
            {
                this.r = r;
                this.modifier = modifier;
            }

            public override FSharpOption<FSharpFunc<Unit, Unit>> Invoke(a x)
            {
                // None from TryModify stays None. Some thunk becomes Some action tied to this ref
                // and this modifier.
                return OptionModule.Map<FSharpFunc<Unit, a>, FSharpFunc<Unit, Unit>>(new MutateWithModifier<a>(this.r, this.modifier), this.modifier.TryModify.Invoke(x));
            }
        }

        [Serializable]
        internal class SetValue<a> : FSharpFunc<a, a>
        {
            public a v;

            internal SetValue(a v)
            {
                this.v = v;
            }

            public override a Invoke(a previous)
            {
                // Returns v whatever the previous value was. The <-- operator posts this as its
                // mutation.
                return v;
            }
        }

        /// <summary>
        /// Tagging helpers for latestOfDetailed. They are applied to xs and ys before the merge.
        /// </summary>
        [Serializable]
        internal class ToChoice1Of2<a, b> : FSharpFunc<a, FSharpChoice<a, b>>
        {
            public override FSharpChoice<a, b> Invoke(a arg0)
            {
                return FSharpChoice<a, b>.NewChoice1Of2(arg0);
            }
        }

        [Serializable]
        internal class ToChoice2Of2<a, b> : FSharpFunc<b, FSharpChoice<a, b>>
        {
            public override FSharpChoice<a, b> Invoke(b arg0)
            {
                return FSharpChoice<a, b>.NewChoice2Of2(arg0);
            }
        }

        [Serializable]
        internal class BuildDetailed<a, b> : FSharpFunc<b, Tuple<FSharpChoice<Unit, Unit>, a, b>>
        {
            public FSharpChoice<Unit, Unit> side;
            public a x;

            internal BuildDetailed(FSharpChoice<Unit, Unit> side, a x)
            {
                this.side = side;
                this.x = x;
            }

            public override Tuple<FSharpChoice<Unit, Unit>, a, b> Invoke(b y)
            {
                // The final output tuple: the side that just changed, the latest x and the latest
                // y.
                return new Tuple<FSharpChoice<Unit, Unit>, a, b>(side, x, y);
            }
        }

        [Serializable]
        internal class PairWithLatestY<a, b> : FSharpFunc<a, FSharpOption<Tuple<FSharpChoice<Unit, Unit>, a, b>>>
        {
            public FSharpChoice<Unit, Unit> side;
            public FSharpOption<b> accY;

            internal PairWithLatestY(FSharpChoice<Unit, Unit> side, FSharpOption<b> accY)
            {
                this.side = side;
                this.accY = accY;
            }

            public override FSharpOption<Tuple<FSharpChoice<Unit, Unit>, a, b>> Invoke(a x)
            {
                // Map over accY gives None when no y has arrived yet, and otherwise the detailed
                // tuple for this x.
                return OptionModule.Map<b, Tuple<FSharpChoice<Unit, Unit>, a, b>>(new BuildDetailed<a, b>(this.side, x), this.accY);
            }
        }

        [Serializable]
        internal class ChooseComplete<a, b> : FSharpFunc<Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>, FSharpOption<Tuple<FSharpChoice<Unit, Unit>, a, b>>>
        {
            public override FSharpOption<Tuple<FSharpChoice<Unit, Unit>, a, b>> Invoke(Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>> tupledArg)
            {
                FSharpChoice<Unit, Unit> side = tupledArg.Item1;
                FSharpOption<a> accX = tupledArg.Item2;
                FSharpOption<b> accY = tupledArg.Item3;
                // Bind on accX and then Map on accY give None until both latest values exist.
                return OptionModule.Bind<a, Tuple<FSharpChoice<Unit, Unit>, a, b>>(new PairWithLatestY<a, b>(side, accY), accX);
            }
        }

        [Serializable]
        internal class AccumulateChoice<a, b> : FSharpFunc<FSharpChoice<a, b>, Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>>
        {
            public FSharpOption<b> accY;
            public FSharpOption<a> accX;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpChoice<Unit, Unit> previousSide;

            internal AccumulateChoice(FSharpOption<b> accY, FSharpOption<a> accX, FSharpChoice<Unit, Unit> previousSide)
            {
                this.accY = accY;
                this.accX = accX;
                this.previousSide = previousSide;
            }

            public override Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>> Invoke(FSharpChoice<a, b> z)
            {
                if (!(z is FSharpChoice<a, b>.Choice2Of2))
                {
                    FSharpChoice<a, b>.Choice1Of2 choice1Of2 = (FSharpChoice<a, b>.Choice1Of2)z;
                    a item = choice1Of2.Item;
                    // A new x replaces accX and keeps the last y. A new y does the reverse in the
                    // branch below.
                    return new Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>(FSharpChoice<Unit, Unit>.NewChoice1Of2(null), FSharpOption<a>.Some(item), this.accY);
                }
                FSharpChoice<a, b>.Choice2Of2 choice2Of2 = (FSharpChoice<a, b>.Choice2Of2)z;
                b item2 = choice2Of2.Item;
                // A new y marks the side as Choice2Of2 and keeps the previous accX, which is still
                // None if no x has arrived yet.
                return new Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>(FSharpChoice<Unit, Unit>.NewChoice2Of2(null), this.accX, FSharpOption<b>.Some(item2));
            }
        }

        [Serializable]
        internal class StartAccumulate<a, b> : FSharpFunc<Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>, FSharpFunc<FSharpChoice<a, b>, Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>>>
        {
            public override FSharpFunc<FSharpChoice<a, b>, Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>>> Invoke(Tuple<FSharpChoice<Unit, Unit>, FSharpOption<a>, FSharpOption<b>> tupledArg)
            {
                FSharpChoice<Unit, Unit> side = tupledArg.Item1;
                FSharpOption<a> accX = tupledArg.Item2;
                FSharpOption<b> accY = tupledArg.Item3;
                // Scan needs a curried folder, so the state tuple is unpacked first and returned
                // as a function that waits for the next tagged element.
                return new AccumulateChoice<a, b>(accY, accX, side);
            }
        }

        [Serializable]
        internal class ActionAsFunc<a> : FSharpFunc<a, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Action<a> objectArg;

            internal ActionAsFunc(Action<a> objectArg)
            {
                this.objectArg = objectArg;
            }

            public override Unit Invoke(a arg00)
            {
                objectArg.Invoke(arg00);
                return null;
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class ConvertHandler<a, b>
        {
            public FSharpFunc<FSharpFunc<a, Unit>, b> conv;

            public ConvertHandler(FSharpFunc<FSharpFunc<a, Unit>, b> conv)
            {
                this.conv = conv;
            }

            internal b Invoke(Action<a> arg)
            {
                // Wraps the Rx Action in an F# function, so conv, which works with F# functions,
                // can build the event's handler from it.
                return this.conv.Invoke(new ActionAsFunc<a>(arg));
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class AddEventHandler<b>
        {
            public FSharpFunc<b, Unit> @add;

            public AddEventHandler(FSharpFunc<b, Unit> add)
            {
                this.@add = add;
            }

            internal void Invoke(b obj)
            {
                // Runs the caller's add function with the converted handler when Rx attaches to
                // the event source.
                this.@add.Invoke(obj);
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class RemoveEventHandler<b>
        {
            public FSharpFunc<b, Unit> remove;

            public RemoveEventHandler(FSharpFunc<b, Unit> remove)
            {
                this.remove = remove;
            }

            internal void Invoke(b obj)
            {
                // Runs the caller's remove function with the handler that add received.
                this.remove.Invoke(obj);
            }
        }

        [Serializable]
        internal partial class SelectObservable<a, c, b> : FSharpFunc<a, IObservable<c>> where b : IObservable<c>
        {
            public FSharpFunc<a, b> f;

            internal SelectObservable(FSharpFunc<a, b> f)
            {
                this.f = f;
            }

            public override IObservable<c> Invoke(a x)
            {
                // f's result, of type b, is returned as IObservable<c> through the type
                // constraint, with no wrapping.
                return f.Invoke(x);
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class CallbackAction<a>
        {
            public FSharpFunc<a, Unit> callback;

            public CallbackAction(FSharpFunc<a, Unit> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(a obj)
            {
                this.callback.Invoke(obj);
            }
        }

        [Serializable]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class ErrorAction
        {
            public FSharpFunc<Exception, Unit> error;

            public ErrorAction(FSharpFunc<Exception, Unit> error)
            {
                this.error = error;
            }

            internal void Invoke(Exception obj)
            {
                this.error.Invoke(obj);
            }
        }

        [Serializable]
        internal class FirstContinuation<a> : FSharpFunc<Tuple<FSharpFunc<a, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>
        {
            public IObservable<a> xs;

            internal FirstContinuation(IObservable<a> xs)
            {
                this.xs = xs;
            }

            public override Unit Invoke(Tuple<FSharpFunc<a, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>> tupledArg)
            {
                // Only the success and error continuations are taken from the tuple.
                FSharpFunc<a, Unit> onSuccess = tupledArg.Item1;
                FSharpFunc<Exception, Unit> onError = tupledArg.Item2;
                // Take(1) ends the subscription after the first value. If the source completes
                // with no value, no continuation is called and the async never finishes.
                this.xs.Take(1).Subscribe(new Action<a>(new CallbackAction<a>(onSuccess).Invoke), new Action<Exception>(new ErrorAction(onError).Invoke));
                return null;
            }
        }

        [Serializable]
        internal partial class FirstAsyncBody<a> : FSharpFunc<Unit, FSharpAsync<a>>
        {
            public IObservable<a> xs;
            public FSharpAsyncBuilder builder;

            internal FirstAsyncBody(IObservable<a> xs, FSharpAsyncBuilder b)
            {
                this.xs = xs;
                this.builder = b;
            }

            public override FSharpAsync<a> Invoke(Unit unitVar)
            {
                // Delegates to firstAsync with the same xs each time it runs.
                return builder.ReturnFrom<a>(firstAsync<a>(xs));
            }
        }

        [CompilationMapping(SourceConstructFlags.Module)]
        public static class Seq
        {
            [CompilationArgumentCounts(new int[]
                    {
                      1,
                      1
                    })]
            public static FSharpAsync<IEnumerable<b>> mapAsync<a, b>(FSharpFunc<a, FSharpAsync<b>> f, IEnumerable<a> xs)
            {
                FSharpAsyncBuilder defaultAsyncBuilder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                // Delay means GetEnumerator and the mapping start only when the async runs. Each
                // run enumerates xs again into a new list.
                return defaultAsyncBuilder.Delay<IEnumerable<b>>(new MapAsyncBody<b, a>(f, xs, defaultAsyncBuilder));
            }

            [Serializable]
            internal class MoveNextCondition<a> : FSharpFunc<Unit, bool>
            {
                public IEnumerator<a> xs;

                internal MoveNextCondition(IEnumerator<a> xs)
                {
                    this.xs = xs;
                }

                public override bool Invoke(Unit unitVar)
                {
                    // MoveNext is called in the loop condition, so Current is only read after it
                    // has returned true.
                    return ((IEnumerator)this.xs).MoveNext();
                }
            }

            [Serializable]
            internal class AddResult<b> : FSharpFunc<b, FSharpAsync<Unit>>
            {
                public FSharpAsyncBuilder builder;
                public List<b> ys;

                internal AddResult(FSharpAsyncBuilder a, List<b> ys)
                {
                    this.builder = a;
                    this.ys = ys;
                }

                public override FSharpAsync<Unit> Invoke(b result)
                {
                    // Results are appended in completion order. This matches source order, because
                    // each element's async finishes before the next one starts.
                    this.ys.Add(result);
                    return this.builder.Zero();
                }
            }

            [Serializable]
            internal class MapCurrent<a, b> : FSharpFunc<Unit, FSharpAsync<Unit>>
            {
                public FSharpFunc<a, FSharpAsync<b>> f;
                public FSharpAsyncBuilder builder;
                public IEnumerator<a> xs;
                public List<b> ys;

                internal MapCurrent(FSharpFunc<a, FSharpAsync<b>> f, FSharpAsyncBuilder c, IEnumerator<a> xs, List<b> ys)
                {
                    this.f = f;
                    this.builder = c;
                    this.xs = xs;
                    this.ys = ys;
                }

                public override FSharpAsync<Unit> Invoke(Unit unitVar)
                {
                    // f is applied to Current, and its async is awaited before AddResult stores
                    // the result.
                    return this.builder.Bind<b, Unit>(this.f.Invoke(this.xs.Current), new AddResult<b>(this.builder, this.ys));
                }
            }

            [Serializable]
            internal class ReturnResults<b> : FSharpFunc<Unit, FSharpAsync<IEnumerable<b>>>
            {
                public FSharpAsyncBuilder builder;
                public List<b> ys;

                internal ReturnResults(FSharpAsyncBuilder a, List<b> ys)
                {
                    this.builder = a;
                    this.ys = ys;
                }

                public override FSharpAsync<IEnumerable<b>> Invoke(Unit unitVar)
                {
                    // Returns the List itself as IEnumerable rather than a copy.
                    return this.builder.Return<IEnumerable<b>>(this.ys);
                }
            }

            [Serializable]
            internal class MapAsyncBody<b, a> : FSharpFunc<Unit, FSharpAsync<IEnumerable<b>>>
            {
                public FSharpFunc<a, FSharpAsync<b>> f;
                public IEnumerable<a> xs;
                public FSharpAsyncBuilder builder;

                internal MapAsyncBody(FSharpFunc<a, FSharpAsync<b>> f, IEnumerable<a> xs, FSharpAsyncBuilder c)
                {
                    this.f = f;
                    this.xs = xs;
                    this.builder = c;
                }

                public override FSharpAsync<IEnumerable<b>> Invoke(Unit unitVar)
                {
                    // The enumerator is created when the async runs, not when mapAsync is called.
                    IEnumerator<a> xs = this.xs.GetEnumerator();
                    List<b> ys = new List<b>();
                    // Elements are mapped one after another, each async awaited before MoveNext.
                    // Results keep the source order, and an empty sequence gives an empty list.
                    // The enumerator is disposed when the mapping ends or fails.
                    return this.builder.Using<IEnumerator<a>, IEnumerable<b>>(xs, FSharpFunc<IEnumerator<a>, FSharpAsync<IEnumerable<b>>>.FromConverter(_ =>
                        this.builder.Combine<IEnumerable<b>>(this.builder.While(new MoveNextCondition<a>(xs), this.builder.Delay<Unit>(new MapCurrent<a, b>(this.f, this.builder, xs, ys))), this.builder.Delay<IEnumerable<b>>(new ReturnResults<b>(this.builder, ys)))));
                }
            }
        }

        [CompilationMapping(SourceConstructFlags.Module)]
        public static class Ref
        {
            [CompilationArgumentCounts(new int[]
                    {
                      1,
                      1,
                      1
                    })]
            internal static IRxRef<b> mapAux<a, b>(FSharpFunc<a, b> getProp, FSharpFunc<b, FSharpFunc<a, a>> setProp, IRxRef<a> r)
            {
                // The child ref holds no value of its own. Reading and writing both go through r.
                return new MappedRef<b, a>(getProp, setProp, r);
            }

            [CompilationArgumentCounts(new int[]
                    {
                      1,
                      1,
                      1
                    })]
            internal static IRxRef<b> chooseAux<a, b>(FSharpFunc<a, FSharpOption<b>> getProp, FSharpFunc<FSharpOption<b>, FSharpFunc<a, a>> setProp, IRxRef<a> r)
            {
                // Like mapAux, except the part may be absent: getProp returns an option and
                // setProp receives one.
                return new ChosenRef<b, a>(getProp, setProp, r);
            }

            [Serializable]
            internal class MapMutation<a, b> : FSharpFunc<a, a>
            {
                public FSharpFunc<a, b> getProp;
                public FSharpFunc<b, FSharpFunc<a, a>> setProp;
                public FSharpFunc<b, b> f;

                internal MapMutation(FSharpFunc<a, b> getProp, FSharpFunc<b, FSharpFunc<a, a>> setProp, FSharpFunc<b, b> f)
                {
                    this.getProp = getProp;
                    this.setProp = setProp;
                    this.f = f;
                }

                public override a Invoke(a x)
                {
                    // With getProp reading a street, setProp writing it and f upper-casing it, a
                    // person whose street is "a" comes back with street "A". getProp gives "a", f
                    // gives "A", and setProp writes "A" into x.
                    b _x = f.Invoke(getProp.Invoke(x));
                    return FSharpFunc<b, a>.InvokeFast<a>(setProp, _x, x);
                }
            }

            [Serializable]
            [SpecialName]
            [CompilationMapping(SourceConstructFlags.ObjectType)]
            internal sealed partial class MappedRef<b, a> : IRxRef<b>
            {
                public FSharpFunc<a, b> getProp;
                public FSharpFunc<b, FSharpFunc<a, a>> setProp;
                public IRxRef<a> r;

                internal MappedRef(FSharpFunc<a, b> getProp, FSharpFunc<b, FSharpFunc<a, a>> setProp, IRxRef<a> r)
                {
                    this.getProp = getProp;
                    this.setProp = setProp;
                    this.r = r;
                }

                IDisposable IObservable<b>.Subscribe(IObserver<b> observer)
                {
                    // Values are mapped through getProp and then passed on only when the projected
                    // reference changes. Each subscription sets up its own pipeline on the parent
                    // ref.
                    IObservable<b> observable = Rx.distinctUntilReferenceChanged<b>(Microsoft.FSharp.Control.ObservableModule.Map<a, b>(this.getProp, this.r));
                    return observable.Subscribe(observer);
                }

                void IRxRef<b>.Mutate(FSharpFunc<b, b> f)
                {
                    // The mutation is lifted onto the parent: the property is read from the
                    // parent's current value, f is applied, and the result is written back with
                    // setProp, all inside one parent mutation.
                    this.r.Mutate(new MapMutation<a, b>(getProp, setProp, f));
                }
            }

            [Serializable]
            internal class ChooseMutation<a, b> : FSharpFunc<a, a>
            {
                public FSharpFunc<a, FSharpOption<b>> getProp;
                public FSharpFunc<FSharpOption<b>, FSharpFunc<a, a>> setProp;
                public FSharpFunc<b, b> f;

                internal ChooseMutation(FSharpFunc<a, FSharpOption<b>> getProp, FSharpFunc<FSharpOption<b>, FSharpFunc<a, a>> setProp, FSharpFunc<b, b> f)
                {
                    this.getProp = getProp;
                    this.setProp = setProp;
                    this.f = f;
                }

                public override a Invoke(a x)
                {
                    // When getProp gives None, f is skipped and setProp still receives None, so
                    // the setter decides what a missing part means.
                    FSharpOption<b> _x = OptionModule.Map<b, b>(f, this.getProp.Invoke(x));
                    return FSharpFunc<FSharpOption<b>, a>.InvokeFast<a>(this.setProp, _x, x);
                }
            }

            [Serializable]
            [SpecialName]
            [CompilationMapping(SourceConstructFlags.ObjectType)]
            internal sealed partial class ChosenRef<b, a> : IRxRef<b>
            {
                public FSharpFunc<a, FSharpOption<b>> getProp;
                public FSharpFunc<FSharpOption<b>, FSharpFunc<a, a>> setProp;
                public IRxRef<a> r;

                internal ChosenRef(FSharpFunc<a, FSharpOption<b>> getProp, FSharpFunc<FSharpOption<b>, FSharpFunc<a, a>> setProp, IRxRef<a> r)
                {
                    this.getProp = getProp;
                    this.setProp = setProp;
                    this.r = r;
                }

                IDisposable IObservable<b>.Subscribe(IObserver<b> observer)
                {
                    // Parent values for which getProp gives None are dropped, so subscribers only
                    // see values where the part exists.
                    IObservable<b> observable = Rx.distinctUntilReferenceChanged<b>(Microsoft.FSharp.Control.ObservableModule.Choose<a, b>(this.getProp, this.r));
                    return observable.Subscribe(observer);
                }

                void IRxRef<b>.Mutate(FSharpFunc<b, b> f)
                {
                    // The same lifting as MappedRef.Mutate, done through ChooseMutation, so f runs
                    // only when the part is present.
                    this.r.Mutate(new ChooseMutation<a, b>(this.getProp, this.setProp, f));
                }
            }
        }

        /// <summary>
        /// A cell that can be observed and changed by a function. Subscribing comes from
        /// IObservable, and Mutate is the one added member. RxRef implements it, as do the derived
        /// refs in Ref.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public interface IRxRef<a> : IObservable<a>
        {
            /// <summary>
            /// f must be pure. It runs on the ref's own thread, and for derived refs it is wrapped
            /// to act on the parent value.
            /// </summary>
            void Mutate(FSharpFunc<a, a> f);
        }
    }
}
