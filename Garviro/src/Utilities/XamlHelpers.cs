/*
 * Builds WPF objects in a pipeline style and ties observable side effects to an element's
 * lifetime. attachSideEffects calls its function once to get a list of unit observables. It then
 * creates one mutable cell of subscription handles and three closures over that cell: one disposes
 * the handles, one disposes and clears them, and one disposes and subscribes again. The Loaded and
 * Unloaded events are turned into F# observables through small add, remove and handler-making
 * objects; Loaded is routed to the resubscribe closure and Unloaded to the clearing one. The other
 * helpers add setters, triggers, items or children to an existing object and return that same
 * object, and bindContents builds a binding whose source is an RxRef.
 */
using global::System;


namespace Garviro.Utilities {
    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Module)]
    public static partial class XamlHelpers {
        /// <summary>
        /// Ties a list of unit observables to an element's lifetime: they are subscribed while it
        /// is loaded and disposed when it is unloaded. The element is returned so calls can be
        /// chained in pipelines.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[]{1, 1})]
        public static A attachSideEffects<A>(global::Microsoft.FSharp.Core.FSharpFunc<A, global::Microsoft.FSharp.Collections.FSharpList<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>>> f, A x) where A: global::System.Windows.FrameworkElement {
            // f runs exactly once, at attach time, with the element itself. The observables it
            // returns are reused for every later load of this element.
            global::Microsoft.FSharp.Collections.FSharpList<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>> sideEffects = f.Invoke(x);
            // A shared mutable cell lets subscribe, unsubscribe and dispose all see the same
            // current list of subscription handles.
            global::Microsoft.FSharp.Core.FSharpRef<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>> subscription = global::Microsoft.FSharp.Core.Operators.Ref<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>>(global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>.Empty);
            // dispose has to be built first because both unsubscribe and subscribe capture it. All
            // three closures hold the same subscription cell, so a write by one is seen by the
            // others.
            global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> dispose = new global::Garviro.Utilities.XamlHelpers.DisposeAll(subscription);
            // unsubscribe is the only closure that empties the cell; dispose on its own leaves the
            // old handles in place.
            global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> unsubscribe = new global::Garviro.Utilities.XamlHelpers.Unsubscribe(subscription,dispose);
            // subscribe captures the list that f returned, not f itself, so later loads never call
            // f again.
            global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> subscribe = new global::Garviro.Utilities.XamlHelpers.Subscribe(sideEffects,subscription,dispose);
            // Each Loaded event disposes any live subscriptions and then subscribes the side
            // effects again.
            global::Microsoft.FSharp.Control.CommonExtensions.AddToObservable<global::System.Windows.RoutedEventArgs>(global::Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<global::System.Windows.RoutedEventHandler, global::System.Windows.RoutedEventArgs>(new global::Garviro.Utilities.XamlHelpers.AddLoadedHandler<A>(x), new global::Garviro.Utilities.XamlHelpers.RemoveLoadedHandler<A>(x), new global::Garviro.Utilities.XamlHelpers.CreateLoadedHandler()), new global::Garviro.Utilities.XamlHelpers.OnLoaded(subscribe));
            // Each Unloaded event disposes the live subscriptions. The handlers on the element are
            // never removed, so the closures live as long as the element does.
            global::Microsoft.FSharp.Control.CommonExtensions.AddToObservable<global::System.Windows.RoutedEventArgs>(global::Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<global::System.Windows.RoutedEventHandler, global::System.Windows.RoutedEventArgs>(new global::Garviro.Utilities.XamlHelpers.AddUnloadedHandler<A>(x), new global::Garviro.Utilities.XamlHelpers.RemoveUnloadedHandler<A>(x), new global::Garviro.Utilities.XamlHelpers.CreateUnloadedHandler()), new global::Garviro.Utilities.XamlHelpers.OnUnloaded(unsubscribe));
            // The element may already be loaded when this runs, in which case no Loaded event
            // follows, so the effects are subscribed at once and stay subscribed.
            subscribe.Invoke(null);
            // An element not loaded yet drops them again until it raises Loaded. Any observable
            // that does work on subscription runs that work here once, even if the element never
            // loads.
            if (!x.IsLoaded)
                unsubscribe.Invoke(null);
            // x is the same instance that was passed in. After this call it has one more Loaded
            // handler and one more Unloaded handler, and its effects are subscribed only if it was
            // already loaded.
            return x;
        }
        /// <summary>
        /// This is a single-effect form of attachSideEffects with the same load and unload
        /// behaviour.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[]{1, 1})]
        public static A attachSideEffect<A, B>(global::Microsoft.FSharp.Core.FSharpFunc<A, B> f, A x) where A: global::System.Windows.FrameworkElement where B: global::System.IObservable<global::Microsoft.FSharp.Core.Unit> {
            // This adapts a function that yields one observable into the list form that
            // attachSideEffects expects.
            return global::Garviro.Utilities.XamlHelpers.attachSideEffects<A>(new global::Garviro.Utilities.XamlHelpers.SingleSideEffect<A,B>(f), x);
        }
        /// <summary>
        /// Adds each setter to the style's Setters in sequence order and returns the same Style
        /// instance. The style comes last, so it can be passed in through a pipeline. WPF does not
        /// allow changes to a style once it is sealed, which happens when it is in use, so this
        /// should run while the style is still being built.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[]{1, 1})]
        public static global::System.Windows.Style addSetters(global::System.Collections.Generic.IEnumerable<global::System.Windows.Setter> setters, global::System.Windows.Style style) {
            // The collection is read once, and each setter from the sequence is added to this same
            // instance.
            global::System.Windows.SetterBaseCollection objectArg = style.Setters;
            // Iteration is eager, so a lazy sequence is enumerated fully here. An empty sequence
            // leaves the style unchanged.
            global::Microsoft.FSharp.Collections.SeqModule.Iterate<global::System.Windows.Setter>(new global::Garviro.Utilities.XamlHelpers.AddStyleSetter(objectArg), setters);
            // The returned style is the argument itself, not a copy, so the caller's reference
            // already shows the added setters.
            return style;
        }
        /// <summary>
        /// Builds a binding to the contents of an RxRef using the mode the caller chooses. A new
        /// Binding is returned on every call.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[]{1, 1})]
        public static global::System.Windows.Data.Binding bindContents<A>(global::Garviro.Utilities.Rx.RxRef<A> rxRef,  global::System.Windows.Data.BindingMode mode) {
            // The binding path is the property name as a string, so renaming that property on
            // RxRef breaks this binding silently at run time instead of at compile time.
            global::System.Windows.Data.Binding binding = new global::System.Windows.Data.Binding("ContentsUnsafe");
            // The RxRef itself is the binding source, so no DataContext is involved and the
            // binding works wherever it is applied.
            binding.Source = rxRef;
            // With BindingMode.Default, WPF uses the default mode of the target property the
            // binding is later applied to.
            binding.Mode = mode;
            // Nothing is cached, so two calls for the same RxRef give two independent Binding
            // objects that share one source.
            return binding;
        }
        /// <summary>
        /// Adds triggers to the style's Triggers in sequence order and returns the same style. The
        /// generic bound on TriggerBase lets a single call take a sequence of Trigger, DataTrigger,
        /// MultiTrigger or EventTrigger values, as long as they share one element type.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[]{1, 1})]
        public static global::System.Windows.Style addTriggers<A>(global::System.Collections.Generic.IEnumerable<A> triggers, global::System.Windows.Style style) where A: global::System.Windows.TriggerBase {
            // The Triggers collection is read once. Every trigger from the sequence goes into it,
            // and a sealed style refuses the additions just as the Setters collection does.
            global::System.Windows.TriggerCollection objectArg = style.Triggers;
            // SeqModule.Iterate enumerates eagerly, so a lazy sequence of triggers is fully built
            // here. An empty sequence leaves the style as it was.
            global::Microsoft.FSharp.Collections.SeqModule.Iterate<A>(new global::Garviro.Utilities.XamlHelpers.AddStyleTrigger<A>(objectArg), triggers);
            // Returning the argument lets addSetters and addTriggers be chained on one style.
            return style;
        }
        /// <summary>
        /// Adds setters to a DataTrigger's own Setters, which apply only while that trigger's
        /// condition holds, and returns the same trigger. This makes it possible to finish a
        /// trigger inline before it is passed to addTriggers.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[]{1, 1})]
        public static global::System.Windows.DataTrigger addTriggerSetters(global::System.Collections.Generic.IEnumerable<global::System.Windows.Setter> setters, global::System.Windows.DataTrigger trigger) {
            // These are the trigger's setters, not the style's. A setter added here has no effect
            // unless the trigger's Binding and Value match.
            global::System.Windows.SetterBaseCollection objectArg = trigger.Setters;
            // Setters are added in sequence order, and an empty sequence adds nothing.
            global::Microsoft.FSharp.Collections.SeqModule.Iterate<global::System.Windows.Setter>(new global::Garviro.Utilities.XamlHelpers.AddTriggerSetter(objectArg), setters);
            // The same DataTrigger instance comes back, so it can go straight into a triggers
            // list.
            return trigger;
        }
        /// <summary>
        /// Adds each item to the control's Items in order and returns the control, so menus can
        /// be built in one expression.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[]{1, 1})]
        public static A addItems<A, B>(A x, global::System.Collections.Generic.IEnumerable<B> items) where A: global::System.Windows.Controls.ItemsControl where B: global::System.Windows.UIElement {
            // ItemCollection.Add returns the new item's index. AddItemAndIgnore passes that index
            // to IgnoreItemIndex, which drops it, so that Iterate gets a function that returns
            // unit. WPF rejects direct adds to Items while ItemsSource is set, so this suits
            // controls that have no ItemsSource.
            global::Microsoft.FSharp.Collections.SeqModule.Iterate<B>(new global::Garviro.Utilities.XamlHelpers.AddItemAndIgnore<B>(new global::Garviro.Utilities.XamlHelpers.AddToItems<B>(x.Items), new global::Garviro.Utilities.XamlHelpers.IgnoreItemIndex()), items);
            // The element comes first here, unlike the style helpers, so the control is given
            // directly rather than piped in last.
            return x;
        }
        /// <summary>
        /// Adds each element to the panel's Children in order and returns the panel.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[]{1, 1})]
        public static A addChildren<A, B>(A x, global::System.Collections.Generic.IEnumerable<B> children) where A: global::System.Windows.Controls.Panel where B: global::System.Windows.UIElement {
            // This works the same way as addItems, but UIElementCollection.Add on Children is the
            // step that makes each element a visual child of the panel. WPF throws if an element
            // already has another parent, and that exception stops the loop with the earlier
            // children already added.
            global::Microsoft.FSharp.Collections.SeqModule.Iterate<B>(new global::Garviro.Utilities.XamlHelpers.AddChildAndIgnore<B>(new global::Garviro.Utilities.XamlHelpers.AddToChildren<B>(x.Children), new global::Garviro.Utilities.XamlHelpers.IgnoreChildIndex()), children);
            // The panel instance that was passed in is returned unchanged apart from its new
            // children.
            return x;
        }
        [global::System.Serializable]
        internal partial class AddToItems<B> : global::Microsoft.FSharp.Core.FSharpFunc<B, int> where B: global::System.Windows.UIElement {
            /// <summary>
            /// This holds the Items collection that was read once when addItems ran, so every item
            /// lands in the same collection.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::System.Windows.Controls.ItemCollection objectArg;
            internal AddToItems(global::System.Windows.Controls.ItemCollection objectArg) {
                this.objectArg = objectArg;
            }
            /// <summary>
            /// This returns Add's result, the index at which the item was placed. For example,
            /// adding to an empty control gives 0, then 1, and so on.
            /// </summary>
            public override int Invoke(B item) {
                return objectArg.Add(item);
            }
            
        }
        [global::System.Serializable]
        internal partial class IgnoreItemIndex: global::Microsoft.FSharp.Core.FSharpFunc<int, global::Microsoft.FSharp.Core.Unit> {
            internal IgnoreItemIndex() {
            }
            /// <summary>
            /// The index is discarded. Null is the value of F# unit, which is what Iterate's
            /// callback must return.
            /// </summary>
            public override global::Microsoft.FSharp.Core.Unit Invoke(int index) {
                return null;
            }
            
        }
        [global::System.Serializable]
        internal partial class AddItemAndIgnore<B> : global::Microsoft.FSharp.Core.FSharpFunc<B, global::Microsoft.FSharp.Core.Unit> where B: global::System.Windows.UIElement {
            /// <summary>
            /// f adds one item to the Items collection and returns the index of its slot.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Core.FSharpFunc<B, int> f;
            /// <summary>
            /// g takes that index and returns unit, so the composed function fits Iterate.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Core.FSharpFunc<int, global::Microsoft.FSharp.Core.Unit> g;
            internal AddItemAndIgnore(global::Microsoft.FSharp.Core.FSharpFunc<B, int> f, global::Microsoft.FSharp.Core.FSharpFunc<int, global::Microsoft.FSharp.Core.Unit> g) {
                this.f = f;
                this.g = g;
            }
            /// <summary>
            /// f runs first, so the item is already in the collection before g sees its index.
            /// </summary>
            public override global::Microsoft.FSharp.Core.Unit Invoke(B item) {
                return g.Invoke(f.Invoke(item));
            }
            
        }
        [global::System.Serializable]
        internal partial class AddToChildren<B> : global::Microsoft.FSharp.Core.FSharpFunc<B, int> where B: global::System.Windows.UIElement {
            /// <summary>
            /// This holds the Children collection read once when addChildren ran.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::System.Windows.Controls.UIElementCollection objectArg;
            internal AddToChildren(global::System.Windows.Controls.UIElementCollection objectArg) {
                this.objectArg = objectArg;
            }
            public override int Invoke(B child) {
                // UIElementCollection.Add returns the new child's position in Children.
                return objectArg.Add(child);
            }
            
        }
        [global::System.Serializable]
        internal partial class IgnoreChildIndex: global::Microsoft.FSharp.Core.FSharpFunc<int, global::Microsoft.FSharp.Core.Unit> {
            internal IgnoreChildIndex() {
            }
            /// <summary>
            /// As with IgnoreItemIndex, the position is dropped and unit is returned.
            /// </summary>
            public override global::Microsoft.FSharp.Core.Unit Invoke(int index) {
                return null;
            }
            
        }
        [global::System.Serializable]
        internal partial class AddChildAndIgnore<B> : global::Microsoft.FSharp.Core.FSharpFunc<B, global::Microsoft.FSharp.Core.Unit> where B: global::System.Windows.UIElement {
            /// <summary>
            /// f appends one child to the panel and returns its position.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Core.FSharpFunc<B, int> f;
            /// <summary>
            /// g throws that position away and returns unit.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Core.FSharpFunc<int, global::Microsoft.FSharp.Core.Unit> g;
            internal AddChildAndIgnore(global::Microsoft.FSharp.Core.FSharpFunc<B, int> f, global::Microsoft.FSharp.Core.FSharpFunc<int, global::Microsoft.FSharp.Core.Unit> g) {
                this.f = f;
                this.g = g;
            }
            /// <summary>
            /// The child is appended by f before g runs. The whole step returns unit for
            /// SeqModule.Iterate.
            /// </summary>
            public override global::Microsoft.FSharp.Core.Unit Invoke(B child) {
                return g.Invoke(f.Invoke(child));
            }
            
        }
        /// <summary>
        /// DisposeAll passes this to ListModule.Iterate to dispose each handle in turn. It keeps no
        /// state, so one instance could serve every call.
        /// </summary>
        [global::System.Serializable]
        internal class DisposeItem: global::Microsoft.FSharp.Core.FSharpFunc<global::System.IDisposable, global::Microsoft.FSharp.Core.Unit> {
            internal DisposeItem() {
            }
            /// <summary>
            /// Disposes a single subscription handle.
            /// </summary>
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.IDisposable r) {
                // Each handle is the IDisposable that SubscribeItem got from an observable, and
                // disposing it ends that one subscription.
                r.Dispose();
                return null;
            }
            
        }
        [global::System.Serializable]
        internal class DisposeAll: global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> {
            /// <summary>
            /// This is the shared cell from attachSideEffects, the same instance that Unsubscribe
            /// and Subscribe hold.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpRef<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>> subscription;
            internal DisposeAll(global::Microsoft.FSharp.Core.FSharpRef<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>> subscription) {
                this.subscription = subscription;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::Microsoft.FSharp.Core.Unit unit) {
                // The cell is read at call time rather than captured, so this always disposes
                // whatever Subscribe stored most recently. An exception from one Dispose stops the
                // loop, and the remaining items are not disposed.
                global::Microsoft.FSharp.Collections.ListModule.Iterate<global::System.IDisposable>(new global::Garviro.Utilities.XamlHelpers.DisposeItem(), global::Microsoft.FSharp.Core.Operators.op_Dereference<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>>(subscription));
                // The cell is not cleared here, so after this call it still lists handles that
                // have already been disposed. Unsubscribe and Subscribe each overwrite it straight
                // afterwards.
                return null;
            }
            
        }
        [global::System.Serializable]
        internal class Unsubscribe: global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> {
            /// <summary>
            /// This is the same cell instance that DisposeAll reads and Subscribe writes.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpRef<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>> subscription;
            /// <summary>
            /// This is the one DisposeAll closure built in attachSideEffects.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> dispose;
            internal Unsubscribe(global::Microsoft.FSharp.Core.FSharpRef<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>> subscription, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> dispose) {
                this.subscription = subscription;
                this.dispose = dispose;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::Microsoft.FSharp.Core.Unit unit) {
                // Disposal happens before the cell is reset to empty. Reversing the order would
                // lose the handles and leave the subscriptions running.
                dispose.Invoke(null);
                // Resetting to empty makes a repeated unsubscribe, or a later subscribe, dispose
                // nothing a second time.
                global::Microsoft.FSharp.Core.Operators.op_ColonEquals<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>>(subscription, global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>.Empty);
                // After this, the cell is empty until the next Subscribe fills it. For example,
                // Unloaded followed by a second Unloaded disposes each handle only once.
                return null;
            }
            
        }
        /// <summary>
        /// Subscribe maps this over the side-effect list, turning each observable into one live
        /// subscription handle.
        /// </summary>
        [global::System.Serializable]
        internal class SubscribeItem: global::Microsoft.FSharp.Core.FSharpFunc<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>, global::System.IDisposable> {
            internal SubscribeItem() {
            }
            public override global::System.IDisposable Invoke(global::System.IObservable<global::Microsoft.FSharp.Core.Unit> r) {
                // This subscribes with no handlers, so the side effect happens only through the
                // observable's own pipeline. Its values are discarded, and an OnError from the
                // source is not handled here.
                return global::System.ObservableExtensions.Subscribe<global::Microsoft.FSharp.Core.Unit>(r);
            }
            
        }
        /// <summary>
        /// This is the resubscribe step that attachSideEffects runs once at the start and OnLoaded
        /// runs on every Loaded event.
        /// </summary>
        [global::System.Serializable]
        internal class Subscribe: global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> {
            /// <summary>
            /// This list is fixed when attachSideEffects calls f. With two side effects, for
            /// example, every load creates exactly two handles.
            /// </summary>
            public global::Microsoft.FSharp.Collections.FSharpList<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>> sideEffects;
            /// <summary>
            /// This is the shared cell that receives the new handles and that DisposeAll and
            /// Unsubscribe read.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpRef<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>> subscription;
            /// <summary>
            /// This is the DisposeAll closure, called before each new set of subscriptions is
            /// written.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> dispose;
            internal Subscribe(global::Microsoft.FSharp.Collections.FSharpList<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>> sideEffects, global::Microsoft.FSharp.Core.FSharpRef<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>> subscription, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> dispose) {
                this.sideEffects = sideEffects;
                this.subscription = subscription;
                this.dispose = dispose;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::Microsoft.FSharp.Core.Unit unit) {
                // Existing subscriptions are disposed before new ones replace them. Without this,
                // a second Loaded with no Unloaded in between would leave the first set running
                // with no reference left to dispose it. For example, two loads in a row still
                // leave exactly one subscription per side effect.
                dispose.Invoke(null);
                // The list of side effects is fixed when attachSideEffects calls f. Every load
                // subscribes to that same list again, so an observable that cannot be subscribed
                // to more than once will fail here on the second load.
                global::Microsoft.FSharp.Core.Operators.op_ColonEquals<global::Microsoft.FSharp.Collections.FSharpList<global::System.IDisposable>>(subscription, global::Microsoft.FSharp.Collections.ListModule.Map<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>, global::System.IDisposable>(new global::Garviro.Utilities.XamlHelpers.SubscribeItem(), sideEffects));
                // ListModule.Map runs through the list eagerly, so every observable is subscribed
                // before the cell is assigned. If one of those subscribe calls throws, the cell
                // keeps the old handles, which are already disposed, and the subscriptions made
                // earlier in the same pass are not recorded anywhere.
                return null;
            }
            
        }
        /// <summary>
        /// This and RemoveLoadedHandler give CreateEvent the add and remove steps for the Loaded
        /// event, so it can be used as an F# observable.
        /// </summary>
        [global::System.Serializable]
        internal class AddLoadedHandler<A>: global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventHandler, global::Microsoft.FSharp.Core.Unit> where A: global::System.Windows.FrameworkElement {
            /// <summary>
            /// The element whose Loaded event is wired up, which is x from attachSideEffects.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public A eventTarget;
            internal AddLoadedHandler(A eventTarget) {
                this.eventTarget = eventTarget;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.Windows.RoutedEventHandler eventDelegate) {
                // This add step runs when AddToObservable subscribes to the event that CreateEvent
                // built, so it happens once for each attachSideEffects call.
                eventTarget.Loaded += eventDelegate;
                return null;
            }
            
        }
        /// <summary>
        /// This is the matching remove step for Loaded. AddToObservable returns unit, not a
        /// subscription handle, so nothing in this file calls it.
        /// </summary>
        [global::System.Serializable]
        internal class RemoveLoadedHandler<A>: global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventHandler, global::Microsoft.FSharp.Core.Unit> where A: global::System.Windows.FrameworkElement {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public A eventTarget;
            internal RemoveLoadedHandler(A eventTarget) {
                this.eventTarget = eventTarget;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.Windows.RoutedEventHandler eventDelegate) {
                // Removal works only with the exact delegate instance that was added. That
                // delegate is the one CreateLoadedHandler made.
                eventTarget.Loaded -= eventDelegate;
                return null;
            }
            
        }
        /// <summary>
        /// Wraps the curried F# callback in an object so its Invoke method can serve as the target
        /// of a RoutedEventHandler.
        /// </summary>
        [global::System.Serializable]
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet=global::System.Runtime.InteropServices.CharSet.Auto)]
        [global::System.Runtime.CompilerServices.SpecialName]
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
        internal sealed class LoadedHandlerInvoker {
            /// <summary>
            /// The callback is curried: it takes the sender first and then the event arguments.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit>> callback;
            public LoadedHandlerInvoker(global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit>> callback) {
                this.callback = callback;
            }
            /// <summary>
            /// Adapts the curried F# callback to the two-argument RoutedEventHandler signature.
            /// </summary>
            internal void Invoke(object sender, global::System.Windows.RoutedEventArgs e) {
                // InvokeFast passes sender and args together rather than calling the callback with
                // one argument and then the next. The F# event machinery behind CreateEvent
                // supplies this callback and forwards the args to OnLoaded.
                global::Microsoft.FSharp.Core.FSharpFunc<object, global::System.Windows.RoutedEventArgs>.InvokeFast<global::Microsoft.FSharp.Core.Unit>(callback, sender, e);
            }
            
        }
        /// <summary>
        /// Given the F# callback, this builds the RoutedEventHandler delegate that AddLoadedHandler
        /// and RemoveLoadedHandler receive.
        /// </summary>
        [global::System.Serializable]
        internal class CreateLoadedHandler: global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit>>, global::System.Windows.RoutedEventHandler> {
            internal CreateLoadedHandler() {
            }
            public override global::System.Windows.RoutedEventHandler Invoke(global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit>> callback) {
                // Each call makes a new invoker and a new delegate, so the delegate passed to the
                // add step is the one that would have to be passed to the remove step.
                return new global::System.Windows.RoutedEventHandler(new global::Garviro.Utilities.XamlHelpers.LoadedHandlerInvoker(callback).Invoke);
            }
            
        }
        /// <summary>
        /// This is the callback that AddToObservable registers for Loaded. It holds the resubscribe
        /// closure.
        /// </summary>
        [global::System.Serializable]
        internal class OnLoaded: global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit> {
            /// <summary>
            /// This is the Subscribe instance from attachSideEffects, the same one that is called
            /// directly once at the start.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> subscribe;
            internal OnLoaded(global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> subscribe) {
                this.subscribe = subscribe;
            }
            /// <summary>
            /// The event arguments are ignored, and every Loaded event triggers a resubscribe.
            /// </summary>
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.Windows.RoutedEventArgs args) {
                return subscribe.Invoke(null);
            }
            
        }
        /// <summary>
        /// This attaches to Unloaded on the same element, with the same add step as for Loaded.
        /// </summary>
        [global::System.Serializable]
        internal class AddUnloadedHandler<A>: global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventHandler, global::Microsoft.FSharp.Core.Unit> where A: global::System.Windows.FrameworkElement {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public A eventTarget;
            internal AddUnloadedHandler(A eventTarget) {
                this.eventTarget = eventTarget;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.Windows.RoutedEventHandler eventDelegate) {
                // This runs once, when AddToObservable subscribes to the Unloaded event.
                eventTarget.Unloaded += eventDelegate;
                return null;
            }
            
        }
        /// <summary>
        /// This is the matching remove step for Unloaded and, as on the Loaded side, nothing here
        /// calls it.
        /// </summary>
        [global::System.Serializable]
        internal class RemoveUnloadedHandler<A>: global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventHandler, global::Microsoft.FSharp.Core.Unit> where A: global::System.Windows.FrameworkElement {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public A eventTarget;
            internal RemoveUnloadedHandler(A eventTarget) {
                this.eventTarget = eventTarget;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.Windows.RoutedEventHandler eventDelegate) {
                // Like the Loaded case, this needs the same delegate instance that
                // CreateUnloadedHandler produced.
                eventTarget.Unloaded -= eventDelegate;
                return null;
            }
            
        }
        /// <summary>
        /// This is the Unloaded counterpart of LoadedHandlerInvoker and adapts the curried callback
        /// to a two-argument handler.
        /// </summary>
        [global::System.Serializable]
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet=global::System.Runtime.InteropServices.CharSet.Auto)]
        [global::System.Runtime.CompilerServices.SpecialName]
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
        internal sealed class UnloadedHandlerInvoker {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit>> callback;
            public UnloadedHandlerInvoker(global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit>> callback) {
                this.callback = callback;
            }
            internal void Invoke(object sender, global::System.Windows.RoutedEventArgs e) {
                // Sender and args are both passed in one call, and the args end up at OnUnloaded,
                // which ignores them.
                global::Microsoft.FSharp.Core.FSharpFunc<object, global::System.Windows.RoutedEventArgs>.InvokeFast<global::Microsoft.FSharp.Core.Unit>(callback, sender, e);
            }
            
        }
        /// <summary>
        /// This builds the RoutedEventHandler delegate used for the Unloaded add and remove steps.
        /// </summary>
        [global::System.Serializable]
        internal class CreateUnloadedHandler: global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit>>, global::System.Windows.RoutedEventHandler> {
            internal CreateUnloadedHandler() {
            }
            public override global::System.Windows.RoutedEventHandler Invoke(global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit>> callback) {
                // A new delegate is made for each callback, as on the Loaded side.
                return new global::System.Windows.RoutedEventHandler(new global::Garviro.Utilities.XamlHelpers.UnloadedHandlerInvoker(callback).Invoke);
            }
            
        }
        /// <summary>
        /// This is the callback AddToObservable registers for Unloaded. It holds the clearing
        /// closure.
        /// </summary>
        [global::System.Serializable]
        internal class OnUnloaded: global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.RoutedEventArgs, global::Microsoft.FSharp.Core.Unit> {
            /// <summary>
            /// This is the Unsubscribe instance from attachSideEffects, so it disposes the handles
            /// and then empties the cell.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> unsubscribe;
            internal OnUnloaded(global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> unsubscribe) {
                this.unsubscribe = unsubscribe;
            }
            /// <summary>
            /// The event arguments are ignored, and every Unloaded event disposes all current
            /// subscriptions.
            /// </summary>
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.Windows.RoutedEventArgs args) {
                return unsubscribe.Invoke(null);
            }
            
        }
        [global::System.Serializable]
        internal partial class SingleSideEffect<A, B> : global::Microsoft.FSharp.Core.FSharpFunc<A, global::Microsoft.FSharp.Collections.FSharpList<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>>> where A: global::System.Windows.FrameworkElement where B: global::System.IObservable<global::Microsoft.FSharp.Core.Unit> {
            /// <summary>
            /// This is the caller's function that yields one observable for the element.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpFunc<A, B> f;
            internal SingleSideEffect(global::Microsoft.FSharp.Core.FSharpFunc<A, B> f) {
                this.f = f;
            }
            /// <summary>
            /// attachSideEffects calls this once, so f runs once for each attach.
            /// </summary>
            public override global::Microsoft.FSharp.Collections.FSharpList<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>> Invoke(A x) {
                // This builds a one-element list, so attachSideEffects handles it in the same way
                // as a list of one effect. The value of type B is stored as IObservable<Unit>, and
                // the constraint on B makes that conversion valid.
                return global::Microsoft.FSharp.Collections.FSharpList<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>>.Cons(f.Invoke(x), global::Microsoft.FSharp.Collections.FSharpList<global::System.IObservable<global::Microsoft.FSharp.Core.Unit>>.Empty);
            }
            
        }
        /// <summary>
        /// addSetters passes this to Iterate to add each setter to the style's Setters collection.
        /// </summary>
        [global::System.Serializable]
        internal class AddStyleSetter: global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.Setter, global::Microsoft.FSharp.Core.Unit> {
            /// <summary>
            /// This is the style's Setters collection, read once in addSetters.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::System.Windows.SetterBaseCollection objectArg;
            internal AddStyleSetter(global::System.Windows.SetterBaseCollection objectArg) {
                this.objectArg = objectArg;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.Windows.Setter setter) {
                // SetterBaseCollection.Add returns nothing, so unit is returned straight after.
                objectArg.Add(setter);
                return null;
            }
            
        }
        /// <summary>
        /// addTriggers passes this to Iterate to add each trigger to the style's Triggers.
        /// </summary>
        [global::System.Serializable]
        internal class AddStyleTrigger<A>: global::Microsoft.FSharp.Core.FSharpFunc<A, global::Microsoft.FSharp.Core.Unit> where A: global::System.Windows.TriggerBase {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::System.Windows.TriggerCollection objectArg;
            internal AddStyleTrigger(global::System.Windows.TriggerCollection objectArg) {
                this.objectArg = objectArg;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(A trigger) {
                // The generic trigger is added as TriggerBase, which TriggerCollection accepts for
                // every trigger kind.
                objectArg.Add(trigger);
                return null;
            }
            
        }
        /// <summary>
        /// This is the same step as AddStyleSetter, but it targets a DataTrigger's Setters.
        /// </summary>
        [global::System.Serializable]
        internal class AddTriggerSetter: global::Microsoft.FSharp.Core.FSharpFunc<global::System.Windows.Setter, global::Microsoft.FSharp.Core.Unit> {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::System.Windows.SetterBaseCollection objectArg;
            internal AddTriggerSetter(global::System.Windows.SetterBaseCollection objectArg) {
                this.objectArg = objectArg;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.Windows.Setter setter) {
                // The setter goes into the trigger's own collection, so it applies only while the
                // trigger is active.
                objectArg.Add(setter);
                return null;
            }
            
        }
    }
}
