/*
 * Collects WPF helpers for code written against the F# core library: visual tree walks,
 * routed-command wiring, colour and gradient building, error templates, value converters and a
 * collection that applies changes through a mailbox agent. The command helpers create a
 * CommandBinding and attach its CanExecute and Executed handlers through small function objects.
 * They then either return the binding, add it to one element, or register it as a class binding
 * for Window and EmbeddedContentControl. ConcurrentObservableCollection posts each write to a
 * MailboxProcessor loop that owns the working list and the observers. After each change the loop
 * pushes an array copy to the observers and passes a snapshot-publishing step to
 * Dispatcher.invoke, which stores the array and raises a Reset CollectionChanged. Converters are
 * exposed through BaseConverter, and op_RightShift chains two of them.
 */
namespace Garviro.Utilities
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Collections.Specialized;
	using System.Linq;
	using System.Reflection;
	using System.IO;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Data;
	using System.Windows.Media;
	using System.Windows.Media.Animation;
	using System.Windows.Markup;
	using Microsoft.FSharp.Collections;
	using Microsoft.FSharp.Control;
	using Microsoft.FSharp.Core;


	[global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Module)]
	[global::Microsoft.FSharp.Core.AutoOpen]
	public static partial class WPF
	{
		/// <summary>
		/// Returns a printf-style function. Given a format, PrintFormatThen collects that format's
		/// arguments, builds the text, and hands the finished string to PromptContinuation, which
		/// shows it in a message box titled title. For example, promptf "Save" with format "%d
		/// files" and then 3 shows "3 files". With a format that has no placeholders, the box is
		/// requested as soon as the format is applied.
		/// </summary>
		public static Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.PrintfFormat<a, Microsoft.FSharp.Core.Unit, string, Microsoft.FSharp.Core.Unit>, a>
			promptf<a>(string title)
		{
			Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> continuation =
				new WPF.PromptContinuation(title);
			return new WPF.PromptFormat<a>(continuation);
		}

		public static IEnumerable<DependencyObject> getChildren(DependencyObject ancestor)
		{
			// The child count is read once, when getChildren is called, and each index in
			// 0..count-1 is then mapped lazily to VisualTreeHelper.GetChild. With no children the
			// range 0..-1 is empty, so the sequence is empty. Children added after the call are
			// not included.
			return Microsoft.FSharp.Collections.SeqModule.Map<int, DependencyObject>(new WPF.ChildAt(ancestor), global::Microsoft.FSharp.Core.Operators.CreateSequence<int>(global::Microsoft.FSharp.Core.Operators.OperatorIntrinsics.RangeInt32(0, 1, global::System.Windows.Media.VisualTreeHelper.GetChildrenCount(ancestor) - 1)));
		}

		/// <summary>
		/// Builds the list nearest-first by recursing on VisualTreeHelper.GetParent. For a chain
		/// button, grid, window, calling this on the button gives [grid; window], and the root
		/// itself gives the empty list. The recursion depth equals the element's depth in the
		/// visual tree.
		/// </summary>
		public static Microsoft.FSharp.Collections.FSharpList<DependencyObject> getAncestors(DependencyObject descendant)
		{
			DependencyObject parent = global::System.Windows.Media.VisualTreeHelper.GetParent(descendant);
			
			// A null parent means descendant is the root of its visual tree, which ends the
			// recursion.
			if (Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<DependencyObject>(parent, (DependencyObject)null))
			{
				return Microsoft.FSharp.Collections.FSharpList<DependencyObject>.Empty;
			}
			
			return FSharpList<DependencyObject>.Cons(parent, getAncestors(parent));
		}

		public static FSharpOption<a> tryGetDataContext<a>(object o)
		{
			Utilities.OptionBuilder maybe = Utilities.maybe;

			// Delay wraps TryGetDataContextBody, and Run executes it. The body passes
			// Option.ofType<FrameworkElement>(o) to maybe.Bind with DataContextOfElement as the
			// continuation. That continuation returns Option.ofType<a> of the element's
			// DataContext through ReturnFrom.
			return maybe.Run<a>(maybe.Delay<a>(new WPF.TryGetDataContextBody<a>(o, maybe)));
		}

		public static void canMaybeExecute(Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.FSharpOption<bool>> f,
			CanExecuteRoutedEventArgs e)
		{
			// f is invoked exactly once. Option.iter runs SetCanExecute only for Some, so Some v
			// sets CanExecute to v, and None leaves CanExecute at its previous value, which is
			// false unless another handler set it.
			global::Microsoft.FSharp.Core.OptionModule.Iterate<bool>(new WPF.SetCanExecute(e), f.Invoke(null));
		}

		public static void maybeExecute(Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, bool> f,
			ExecutedRoutedEventArgs e)
		{
			// Handled is set only when f reports true. A false result leaves the routed event
			// unhandled, so it keeps routing to other bindings.
			if (f.Invoke(null))
			{
				e.Handled = true;
			}
		}

		public static void canAlwaysExecute(CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		public static void canExecute(Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, bool> f, CanExecuteRoutedEventArgs e)
		{
			// Unlike canMaybeExecute, this overwrites CanExecute on every query with whatever f
			// returns. f runs each time WPF requeries the command, for example after focus or
			// keyboard changes.
			e.CanExecute = f.Invoke(null);
		}

		/// <summary>
		/// The command can execute only when its parameter is an a that f accepts.
		/// </summary>
		public static void canExecuteTyped<a>(Microsoft.FSharp.Core.FSharpFunc<a, bool> f, CanExecuteRoutedEventArgs e)
		{
			// A null parameter, or one of any other type, fails the type pattern, and && then
			// skips f entirely, so CanExecute becomes false without f being called. This holds for
			// value-type a as well, since a null parameter never matches.
			e.CanExecute = e.Parameter is a x && f.Invoke(x);
		}

		public static void execute(Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit> f, ExecutedRoutedEventArgs e)
		{
			// f runs before Handled is set. If f throws, the event is never marked handled and the
			// exception propagates to WPF's command routing.
			f.Invoke(null);
			e.Handled = true;
		}

		/// <summary>
		/// Appends text to a console box and keeps its end in view.
		/// </summary>
		public static void appendToConsole(System.Windows.Controls.Primitives.TextBoxBase console, string text)
		{
			console.AppendText(text);
			// Scrolling after the append brings the newly added text into view, not the end
			// position that existed before it.
			console.ScrollToEnd();
		}

		public static GradientStop toGradientStop(Color color, double offset)
		{
			return new GradientStop(color, offset);
		}

		/// <summary>
		/// Converter composition: f's conversion then g's; back through g's then f's.
		/// </summary>
		public static BaseConverter<a, c> op_RightShift<a, b, c>(BaseConverter<a, b> f, BaseConverter<b, c> g)
		{
			// Example: InverseBoolToVisibilityConverter composes NotConverter with
			// BoolToVisibilityConverter, so true goes to false and then to Collapsed. Its back
			// function would call g's convertBack first, which throws for a OneWayConverter g.
			return new BaseConverter<a, c>(FSharpFunc<a, c>.FromConverter(x => g.convert.Invoke(f.convert.Invoke(x))), FSharpFunc<c, a>.FromConverter(y => f.convertBack.Invoke(g.convertBack.Invoke(y))));
		}

		/// <summary>
		/// A content control that takes the global command bindings and handlers where no Window
		/// is the host (content embedded in another program).
		/// </summary>
		public class EmbeddedContentControl : ContentControl
		{
		}

		/// <summary>
		/// Pairs AlwaysTrue with canExecuteTyped, so f accepts everything and the command is
		/// enabled exactly when the parameter is an a. The type test still decides, so a null or
		/// wrongly typed parameter disables the command. The result is the CanExecute handler
		/// partially applied, ready to pass as canExecute to AddCommand or registerGlobalCommand.
		/// </summary>
		public static Microsoft.FSharp.Core.FSharpFunc<CanExecuteRoutedEventArgs, Microsoft.FSharp.Core.Unit> canAlwaysExecuteTyped<a>()
		{
			Microsoft.FSharp.Core.FSharpFunc<a, bool> f = new WPF.AlwaysTrue<a>();
			return new WPF.CanExecuteWhen<a>(f);
		}

		/// <summary>
		/// Here each handler is curried over the sender as well as the args. CanExecuteCallback and
		/// ExecutedCallback unpack WPF's (sender, e) pair into the call handler sender e. The
		/// binding is returned unattached, so the caller decides which CommandBindings collection
		/// receives it.
		/// </summary>
		public static CommandBinding createCommandBinding(ICommand command,
			Microsoft.FSharp.Core.FSharpFunc<object, Microsoft.FSharp.Core.FSharpFunc<CanExecuteRoutedEventArgs, Microsoft.FSharp.Core.Unit>> canExecuteHandler,
			Microsoft.FSharp.Core.FSharpFunc<object, Microsoft.FSharp.Core.FSharpFunc<ExecutedRoutedEventArgs, Microsoft.FSharp.Core.Unit>> executedHandler)
		{
			CommandBinding commandBinding;

			commandBinding = new System.Windows.Input.CommandBinding();
			// The command is assigned before the handlers are attached. The binding responds only
			// to routed CanExecute and Executed events for this command.
			commandBinding.Command = command;
			
			((global::Microsoft.FSharp.Control.IDelegateEvent<CanExecuteRoutedEventHandler>)global::Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<CanExecuteRoutedEventHandler, CanExecuteRoutedEventArgs>(new WPF.AddCanExecuteHandler(commandBinding), new WPF.RemoveCanExecuteHandler(commandBinding), new WPF.CreateCanExecuteHandler())).AddHandler(new CanExecuteRoutedEventHandler(new WPF.CanExecuteCallback(canExecuteHandler).Invoke));
			
			((global::Microsoft.FSharp.Control.IDelegateEvent<ExecutedRoutedEventHandler>)global::Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<ExecutedRoutedEventHandler, ExecutedRoutedEventArgs>(new WPF.AddExecutedHandler(commandBinding), new WPF.RemoveExecutedHandler(commandBinding), new WPF.CreateExecutedHandler())).AddHandler(new ExecutedRoutedEventHandler(new WPF.ExecutedCallback(executedHandler).Invoke));

			return commandBinding;
		}

		public static void AddCommand(FrameworkElement @this, ICommand command,
			Microsoft.FSharp.Core.FSharpFunc<CanExecuteRoutedEventArgs, Microsoft.FSharp.Core.Unit> canExecute,
			Microsoft.FSharp.Core.FSharpFunc<ExecutedRoutedEventArgs, Microsoft.FSharp.Core.Unit> executed)
		{
			CommandBinding commandBinding;

			commandBinding = new System.Windows.Input.CommandBinding();
			commandBinding.Command = command;

			// AddToObservable treats the wrapped event as an observable and subscribes canExecute.
			// The wrapper's add function attaches the delegate to commandBinding.CanExecute.
			global::Microsoft.FSharp.Control.CommonExtensions.AddToObservable<CanExecuteRoutedEventArgs>(global::Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<CanExecuteRoutedEventHandler, CanExecuteRoutedEventArgs>(new WPF.AddCanExecuteHandler(commandBinding), new WPF.RemoveCanExecuteHandler(commandBinding), new WPF.CreateCanExecuteHandler()), canExecute);
			
			global::Microsoft.FSharp.Control.CommonExtensions.AddToObservable<ExecutedRoutedEventArgs>(global::Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<ExecutedRoutedEventHandler, ExecutedRoutedEventArgs>(new WPF.AddExecutedHandler(commandBinding), new WPF.RemoveExecutedHandler(commandBinding), new WPF.CreateExecutedHandler()), executed);
			
			// The binding is added only after both handlers are attached, so it is complete before
			// WPF can route the command to it.
			@this.CommandBindings.Add(commandBinding);
		}

		/// <summary>
		/// Wires the binding the same way as AddCommand, but registers it as a class binding for
		/// both Window and EmbeddedContentControl. Any instance of either type, or of a subclass,
		/// then answers the command, including content hosted where there is no Window.
		/// CommandManager has no call that removes a class binding, so each call adds a permanent
		/// binding.
		/// </summary>
		public static void registerGlobalCommand<a>(a command,
			Microsoft.FSharp.Core.FSharpFunc<CanExecuteRoutedEventArgs, Microsoft.FSharp.Core.Unit> canExecute,
			Microsoft.FSharp.Core.FSharpFunc<ExecutedRoutedEventArgs, Microsoft.FSharp.Core.Unit> executed) where a:System.Windows.Input.ICommand
		{
			CommandBinding commandBinding;

			commandBinding = new System.Windows.Input.CommandBinding();
			commandBinding.Command = command;

			global::Microsoft.FSharp.Control.CommonExtensions.AddToObservable<CanExecuteRoutedEventArgs>(global::Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<CanExecuteRoutedEventHandler, CanExecuteRoutedEventArgs>(new WPF.AddCanExecuteHandler(commandBinding), new WPF.RemoveCanExecuteHandler(commandBinding), new WPF.CreateCanExecuteHandler()), canExecute);
			
			global::Microsoft.FSharp.Control.CommonExtensions.AddToObservable<ExecutedRoutedEventArgs>(global::Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<ExecutedRoutedEventHandler, ExecutedRoutedEventArgs>(new WPF.AddExecutedHandler(commandBinding), new WPF.RemoveExecutedHandler(commandBinding), new WPF.CreateExecutedHandler()), executed);

			global::System.Windows.Input.CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Window), commandBinding);
			// The same CommandBinding instance is registered for both classes, so both share one
			// set of handlers.
			global::System.Windows.Input.CommandManager.RegisterClassCommandBinding(typeof(WPF.EmbeddedContentControl), commandBinding);
		}

		public static void registerGlobalHandler(RoutedEvent @event, Delegate handler)
		{
			EventManager.RegisterClassHandler(typeof(Window), @event, handler);
			EventManager.RegisterClassHandler(typeof(EmbeddedContentControl), @event, handler);
		}

		public static void RemoveWhere<T>(ObservableCollection<T> @this,
			Microsoft.FSharp.Core.FSharpFunc<T, bool> predicate)
		{
			T[] source;

			// The matches are copied into an array first. Filter reads the collection lazily, and
			// removing items while that enumeration is still running would throw because the
			// collection was modified. Each removal raises its own CollectionChanged.
			source = Microsoft.FSharp.Collections.SeqModule.ToArray<T>(Microsoft.FSharp.Collections.SeqModule.Filter<T>(predicate, @this));
			
			// Remove takes the first equal item each time, so N equal matches are removed over N
			// calls. Non-matching items keep their order.
			Microsoft.FSharp.Collections.SeqModule.Iterate<T>(new WPF.RemoveFromCollection<T>(@this), source);
		}

		public static global::System.Windows.Media.GradientStopCollection toGradientStopCollection(global::System.Windows.Media.GradientStop[] xs)
		{
			var gradientStopCollection = new GradientStopCollection();
			// Stops are added in array order. An empty array yields an empty collection.
			foreach (var x in xs)
			{
				gradientStopCollection.Add(x);
			}
			return gradientStopCollection;
		}

		public static global::System.Windows.Media.GradientStopCollection toGradientStops(Tuple<int, int, int, int, double>[] xs)
		{
			Microsoft.FSharp.Core.FSharpFunc<Tuple<int, int, int, int, double>, GradientStop> convert;
			GradientStop[] gradientStopArray;

			// Each tuple is (alpha, red, green, blue, offset), because TupleToGradientStop passes
			// the first four to Color.FromArgb in that order. For example, (255, 255, 0, 0, 0.5)
			// is an opaque red stop at the middle of the gradient.
			convert = new WPF.TupleToGradientStop();
			gradientStopArray = Microsoft.FSharp.Collections.ArrayModule.Map<Tuple<int, int, int, int, double>, GradientStop>(convert, xs);
			
			return toGradientStopCollection(gradientStopArray);
		}

		/// <summary>
		/// Replaces the template's visual tree with a Viewbox holding one TextBlock that shows
		/// message in blue on red. The Viewbox scales the text to whatever space the templated
		/// element receives. The same tmpl is modified and returned so the call can be chained.
		/// Setting VisualTree on a template that is already sealed throws.
		/// </summary>
		internal static T setErrorTemplateContent<T>(string message, T tmpl) where T:global::System.Windows.FrameworkTemplate
		{
			FrameworkElementFactory viewbox, textBlock;

			textBlock = new System.Windows.FrameworkElementFactory(typeof(global::System.Windows.Controls.TextBlock));
			
			textBlock.SetValue(global::System.Windows.Controls.TextBlock.BackgroundProperty, Brushes.Red);
			
			textBlock.SetValue(global::System.Windows.Controls.TextBlock.ForegroundProperty, Brushes.Blue);
			
			textBlock.SetValue(global::System.Windows.Controls.TextBlock.TextProperty, message);
			
			viewbox = new System.Windows.FrameworkElementFactory(typeof(global::System.Windows.Controls.Viewbox));
			
			viewbox.AppendChild(textBlock);
			
			tmpl.VisualTree = viewbox;
			
			return tmpl;
		}

		[global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
		internal static global::System.Windows.DataTemplate dataTemplateError
		{
			get
			{
				return WPF.dataTemplateErrorValue;
			}
		}

		[global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
		internal static global::System.Windows.Controls.ControlTemplate controlTemplateError
		{
			get
			{
				return WPF.controlTemplateErrorValue;
			}
		}

		/// <summary>
		/// Unlike the two templates, the style comes wrapped in Lazy, so callers must force it to
		/// obtain the Style object.
		/// </summary>
		[global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
		internal static Lazy<System.Windows.Style> styleError
		{
			get
			{
				return WPF.styleErrorValue;
			}
		}

		/// <summary>
		/// Accepts #RRGGBB, with alpha fixed at 255, or #AARRGGBB. The text is upper-cased first,
		/// so lower-case digits reach the pair parser as upper-case. Each pair of characters is
		/// combined by HexPairToByte into one byte.
		/// </summary>
		public static System.Windows.Media.Color hexToColor(string hex)
		{
			FSharpFunc<Tuple<char, char>, byte> hexPairToByte = new WPF.HexPairToByte();
			
			char[] array = hex.ToUpper().ToCharArray();
			
			// Seven characters means three pairs: positions 1-2, 3-4 and 5-6 give red, green and
			// blue.
			if (array != null && array.Length == 7 && array[0] == '#')
			{
				return System.Windows.Media.Color.FromArgb(
					(byte)255,
					hexPairToByte.Invoke(new Tuple<char, char>(array[1], array[2])),
					hexPairToByte.Invoke(new Tuple<char, char>(array[3], array[4])),
					hexPairToByte.Invoke(new Tuple<char, char>(array[5], array[6])));
			}
			
			// Nine characters means the alpha pair comes first. For example, #80FF0000 splits into
			// 80, FF, 00, 00 for A, R, G, B.
			if (array != null && array.Length == 9 && array[0] == '#')
			{
				return System.Windows.Media.Color.FromArgb(
					hexPairToByte.Invoke(new Tuple<char, char>(array[1], array[2])),
					hexPairToByte.Invoke(new Tuple<char, char>(array[3], array[4])),
					hexPairToByte.Invoke(new Tuple<char, char>(array[5], array[6])),
					hexPairToByte.Invoke(new Tuple<char, char>(array[7], array[8])));
			}
			
			// Any other shape falls back to Transparent rather than throwing. This includes an
			// empty string, a missing #, or a three-digit #RGB.
			return System.Windows.Media.Colors.Transparent;
		}

		/// <summary>
		/// A deferred MessageBox.Show call. Show takes the message first and the caption second,
		/// which is why message is passed before title.
		/// </summary>
		internal class ShowMessageBox : FSharpFunc<Unit, Unit>
		{
			public string title;
			public string message;

			internal ShowMessageBox(string title, string message)
			{
				this.title = title;
				this.message = message;
			}

			public override Unit Invoke(Unit unitVar0)
			{
				MessageBox.Show(message, title);
				return null;
			}
		}

		internal class PromptContinuation : FSharpFunc<string, Unit>
		{
			public string title;

			internal PromptContinuation(string title)
			{
				this.title = title;
			}

			/// <summary>
			/// Receives the fully formatted text. It does not show the box itself; it passes a
			/// ShowMessageBox closure to Dispatcher.invoke.
			/// </summary>
			public override Unit Invoke(string message)
			{
				Dispatcher.invoke(new WPF.ShowMessageBox(title, message));
				return null;
			}
		}

		internal class PromptFormat<a> : FSharpFunc<PrintfFormat<a, Unit, string, Unit>, a>
		{
			public FSharpFunc<string, Unit> continuation;

			internal PromptFormat(FSharpFunc<string, Unit> continuation)
			{
				this.continuation = continuation;
			}

			/// <summary>
			/// PrintFormatThen returns the argument-collecting function of type a. Once the last
			/// format argument is supplied, it formats the text and calls continuation with it.
			/// </summary>
			public override a Invoke(PrintfFormat<a, Unit, string, Unit> format)
			{
				return PrintfModule.PrintFormatThen<Unit, a>(continuation, format);
			}
		}

		internal class ChildAt : FSharpFunc<int, DependencyObject>
		{
			public DependencyObject ancestor;

			internal ChildAt(DependencyObject ancestor)
			{
				this.ancestor = ancestor;
			}

			public override DependencyObject Invoke(int i)
			{
				// GetChild throws ArgumentOutOfRangeException for an index outside 0..count-1.
				// getChildren only produces indices within the count it read at call time.
				return VisualTreeHelper.GetChild(ancestor, i);
			}
		}

		internal class DataContextOfElement<a> : FSharpFunc<FrameworkElement, FSharpOption<a>>
		{
			public Utilities.OptionBuilder builder;

			internal DataContextOfElement(Utilities.OptionBuilder builder)
			{
				this.builder = builder;
			}

			/// <summary>
			/// This is the second step of tryGetDataContext. The element's DataContext, which WPF
			/// may inherit from an ancestor, goes through Option.ofType&lt;a&gt; and is returned
			/// via ReturnFrom.
			/// </summary>
			public override FSharpOption<a> Invoke(FrameworkElement element)
			{
				return builder.ReturnFrom<a>(Option.ofType<a>(element.DataContext));
			}
		}

		/// <summary>
		/// Holds o and the builder so the body can run later, when the value produced by Delay is
		/// passed to Run.
		/// </summary>
		internal class TryGetDataContextBody<a> : FSharpFunc<Unit, FSharpOption<a>>
		{
			public object o;
			public Utilities.OptionBuilder builder;

			internal TryGetDataContextBody(object o, Utilities.OptionBuilder builder)
			{
				this.o = o;
				this.builder = builder;
			}

			public override FSharpOption<a> Invoke(Unit unitVar)
			{
				return builder.Bind<FrameworkElement, a>(Option.ofType<FrameworkElement>(o), new WPF.DataContextOfElement<a>(builder));
			}
		}

		internal class SetCanExecute : FSharpFunc<bool, Unit>
		{
			public CanExecuteRoutedEventArgs e;

			internal SetCanExecute(CanExecuteRoutedEventArgs e)
			{
				this.e = e;
			}

			/// <summary>
			/// Option.iter calls this only for Some, so a None result never writes CanExecute.
			/// </summary>
			public override Unit Invoke(bool x)
			{
				e.CanExecute = x;
				return null;
			}
		}

		internal class AlwaysTrue<a> : FSharpFunc<a, bool>
		{
			public override bool Invoke(a _arg1)
			{
				return true;
			}
		}

		/// <summary>
		/// canExecuteTyped with f already supplied. canAlwaysExecuteTyped hands out instances of
		/// this as CanExecute handlers.
		/// </summary>
		internal class CanExecuteWhen<a> : FSharpFunc<CanExecuteRoutedEventArgs, Unit>
		{
			public FSharpFunc<a, bool> f;

			internal CanExecuteWhen(FSharpFunc<a, bool> f)
			{
				this.f = f;
			}

			public override Unit Invoke(CanExecuteRoutedEventArgs e)
			{
				WPF.canExecuteTyped<a>(f, e);
				return null;
			}
		}

		internal class AddCanExecuteHandler : FSharpFunc<CanExecuteRoutedEventHandler, Unit>
		{
			public CommandBinding eventTarget;

			internal AddCanExecuteHandler(CommandBinding eventTarget)
			{
				this.eventTarget = eventTarget;
			}

			/// <summary>
			/// This is the add function given to CreateEvent: subscribing to the wrapped event
			/// attaches eventDelegate to the binding's CanExecute event.
			/// </summary>
			public override Unit Invoke(CanExecuteRoutedEventHandler eventDelegate)
			{
				eventTarget.CanExecute += eventDelegate;
				return null;
			}
		}

		internal class RemoveCanExecuteHandler : FSharpFunc<CanExecuteRoutedEventHandler, Unit>
		{
			public CommandBinding eventTarget;

			internal RemoveCanExecuteHandler(CommandBinding eventTarget)
			{
				this.eventTarget = eventTarget;
			}

			/// <summary>
			/// This is the remove function given to CreateEvent, the counterpart of
			/// AddCanExecuteHandler.
			/// </summary>
			public override Unit Invoke(CanExecuteRoutedEventHandler eventDelegate)
			{
				eventTarget.CanExecute -= eventDelegate;
				return null;
			}
		}

		/// <summary>
		/// Adapts WPF's two-argument handler signature to a curried function. InvokeFast applies
		/// sender and e in one step when callback supports that, and one at a time otherwise.
		/// </summary>
		internal sealed class CanExecuteCallback
		{
			public FSharpFunc<object, FSharpFunc<CanExecuteRoutedEventArgs, Unit>> callback;

			public CanExecuteCallback(FSharpFunc<object, FSharpFunc<CanExecuteRoutedEventArgs, Unit>> callback)
			{
				this.callback = callback;
			}

			internal void Invoke(object sender, CanExecuteRoutedEventArgs e)
			{
				FSharpFunc<object, CanExecuteRoutedEventArgs>.InvokeFast<Unit>(callback, sender, e);
			}
		}

		internal class CreateCanExecuteHandler : FSharpFunc<FSharpFunc<object, FSharpFunc<CanExecuteRoutedEventArgs, Unit>>, CanExecuteRoutedEventHandler>
		{
			public override CanExecuteRoutedEventHandler Invoke(FSharpFunc<object, FSharpFunc<CanExecuteRoutedEventArgs, Unit>> callback)
			{
				// The conversion CreateEvent uses to turn a curried callback into a
				// CanExecuteRoutedEventHandler. Each call wraps a new CanExecuteCallback, so
				// converting the same callback twice gives two distinct delegates.
				return new CanExecuteRoutedEventHandler(new WPF.CanExecuteCallback(callback).Invoke);
			}
		}

		internal class AddExecutedHandler : FSharpFunc<ExecutedRoutedEventHandler, Unit>
		{
			public CommandBinding eventTarget;

			internal AddExecutedHandler(CommandBinding eventTarget)
			{
				this.eventTarget = eventTarget;
			}

			public override Unit Invoke(ExecutedRoutedEventHandler eventDelegate)
			{
				// This is the add function for Executed subscriptions made through the CreateEvent
				// wrapper.
				eventTarget.Executed += eventDelegate;
				return null;
			}
		}

		internal class RemoveExecutedHandler : FSharpFunc<ExecutedRoutedEventHandler, Unit>
		{
			public CommandBinding eventTarget;

			internal RemoveExecutedHandler(CommandBinding eventTarget)
			{
				this.eventTarget = eventTarget;
			}

			public override Unit Invoke(ExecutedRoutedEventHandler eventDelegate)
			{
				// This is the remove function for Executed subscriptions, the counterpart of
				// AddExecutedHandler.
				eventTarget.Executed -= eventDelegate;
				return null;
			}
		}

		/// <summary>
		/// The Executed counterpart of CanExecuteCallback: it splits the (sender, e) pair into two
		/// curried applications.
		/// </summary>
		internal sealed class ExecutedCallback
		{
			public FSharpFunc<object, FSharpFunc<ExecutedRoutedEventArgs, Unit>> callback;

			public ExecutedCallback(FSharpFunc<object, FSharpFunc<ExecutedRoutedEventArgs, Unit>> callback)
			{
				this.callback = callback;
			}

			internal void Invoke(object sender, ExecutedRoutedEventArgs e)
			{
				FSharpFunc<object, ExecutedRoutedEventArgs>.InvokeFast<Unit>(callback, sender, e);
			}
		}

		internal class CreateExecutedHandler : FSharpFunc<FSharpFunc<object, FSharpFunc<ExecutedRoutedEventArgs, Unit>>, ExecutedRoutedEventHandler>
		{
			public override ExecutedRoutedEventHandler Invoke(FSharpFunc<object, FSharpFunc<ExecutedRoutedEventArgs, Unit>> callback)
			{
				// Turns a curried Executed callback into the delegate type CommandBinding.Executed
				// expects, with a new ExecutedCallback for each conversion.
				return new ExecutedRoutedEventHandler(new WPF.ExecutedCallback(callback).Invoke);
			}
		}

		/// <summary>
		/// The message type for the collection's agent. Mutate carries a function applied to the
		/// agent's private list, while AddObserver and RemoveObserver change who receives array
		/// copies. HandleCommand tests for RemoveObserver, then Mutate, and treats anything else as
		/// AddObserver, which relies on these three being the only cases.
		/// </summary>
		internal abstract class CollectionCommand<a>
		{
			internal static WPF.CollectionCommand<a> NewMutate(FSharpFunc<List<a>, Unit> item)
			{
				return new WPF.CollectionCommand<a>.Mutate(item);
			}

			internal static WPF.CollectionCommand<a> NewAddObserver(IObserver<a[]> item)
			{
				return new WPF.CollectionCommand<a>.AddObserver(item);
			}

			internal static WPF.CollectionCommand<a> NewRemoveObserver(IObserver<a[]> item)
			{
				return new WPF.CollectionCommand<a>.RemoveObserver(item);
			}

			internal class Mutate : WPF.CollectionCommand<a>
			{
				/// <summary>
				/// The function that edits the agent's List&lt;a&gt; in place. It runs inside the
				/// agent, one message at a time.
				/// </summary>
				internal readonly FSharpFunc<List<a>, Unit> item;

				internal Mutate(FSharpFunc<List<a>, Unit> item)
				{
					this.item = item;
				}

				internal FSharpFunc<List<a>, Unit> Item
				{
					get { return item; }
				}
			}

			internal class AddObserver : WPF.CollectionCommand<a>
			{
				internal readonly IObserver<a[]> item;

				internal AddObserver(IObserver<a[]> item)
				{
					this.item = item;
				}

				internal IObserver<a[]> Item
				{
					get { return item; }
				}
			}

			internal class RemoveObserver : WPF.CollectionCommand<a>
			{
				internal readonly IObserver<a[]> item;

				internal RemoveObserver(IObserver<a[]> item)
				{
					this.item = item;
				}

				internal IObserver<a[]> Item
				{
					get { return item; }
				}
			}
		}

		public partial class ConcurrentObservableCollection<a> : INotifyCollectionChanged, IList<a>, ICollection<a>, IEnumerable<a>, IEnumerable
		{
			/// <summary>
			/// In this class it is triggered only by PublishSnapshot, and always with a Reset
			/// action. Subscribers therefore get no item-level details and must re-read the whole
			/// collection.
			/// </summary>
			internal FSharpEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs> collectionChanged;
			/// <summary>
			/// The array that every read member serves. PublishSnapshot replaces it whole rather
			/// than editing it, so a reader sees either the old array or the new one. It lags the
			/// agent's list until the publishing step passed to Dispatcher.invoke has run.
			/// </summary>
			internal a[] snapshot;
			/// <summary>
			/// Owns the working list and observer list created in RunLoop. Every write reaches that
			/// list through Post, and the agent takes messages one at a time in posting order, so
			/// no lock is needed around the list.
			/// </summary>
			internal FSharpMailboxProcessor<WPF.CollectionCommand<a>> agent;

			public ConcurrentObservableCollection()
			{
				collectionChanged = new FSharpEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>();
				snapshot = new a[0];
				// The agent starts at once. The FSharpRef holds this collection so the Reset event
				// can name it as the sender. The null argument means the agent gets no
				// cancellation token.
				agent = FSharpMailboxProcessor<WPF.CollectionCommand<a>>.Start(new WPF.StartAgent<a>(this, new FSharpRef<WPF.ConcurrentObservableCollection<a>>(this)), null);
			}

			public void Mutate(FSharpFunc<List<a>, Unit> f)
			{
				// Returns as soon as the message is queued, while f runs later inside the agent. A
				// read right after, such as Count following Add, can still return the old value
				// until the new snapshot is published.
				agent.Post(WPF.CollectionCommand<a>.NewMutate(f));
			}

			public IObservable<a[]> Changed
			{
				get
				{
					// Each read creates a new observable. Subscribing to it queues an AddObserver
					// message, after which the agent sends that observer an array after every
					// Mutate.
					return new WPF.ChangedObservable<a>(this);
				}
			}

			public void Transform<T>(FSharpFunc<IEnumerable<a>, T> f) where T : IEnumerable<a>
			{
				// f receives a copy of the current items, and its result replaces them in a single
				// message. For example, a filter or a sort is applied as one change, so observers
				// see one new array.
				Mutate(new WPF.TransformItems<a, T>(f));
			}

			public void Add(a item)
			{
				Mutate(new WPF.AddItem<a>(item));
			}

			public void Remove(a item)
			{
				// The removal is queued even when item is absent. In that case the list is
				// unchanged, but observers are still notified and a Reset is still raised.
				Mutate(new WPF.RemoveListItem<a>(item));
			}

			public void Clear()
			{
				Mutate(new WPF.ClearItems<a>());
			}

			public bool Contains(a item)
			{
				// Contains, CopyTo, Count, IndexOf and the indexer getter read the published
				// snapshot, not the agent's list, so they never wait for pending writes.
				return ((ICollection<a>)snapshot).Contains(item);
			}

			public void CopyTo(a[] xs, int offset)
			{
				((ICollection<a>)snapshot).CopyTo(xs, offset);
			}

			public int Count
			{
				get
				{
					return ((ICollection<a>)snapshot).Count;
				}
			}

			public int IndexOf(a item)
			{
				return ((IList<a>)snapshot).IndexOf(item);
			}

			public void RemoveAt(int i)
			{
				// The index is checked only when the agent applies the change, against the list as
				// it is at that moment. That can differ from the snapshot the caller saw when
				// choosing i.
				Mutate(new WPF.RemoveItemAt<a>(i));
			}

			public void Insert(int i, a item)
			{
				// List.Insert accepts i equal to the list's current count, which appends the item.
				// A larger i is rejected when the agent applies the change.
				Mutate(new WPF.InsertItem<a>(i, item));
			}

			public a this[int i]
			{
				get
				{
					// The getter reads the snapshot, while the setter only queues a SetItem. A get
					// straight after a set may therefore return the old element.
					return snapshot[i];
				}
				set
				{
					Mutate(new WPF.SetItem<a>(i, value));
				}
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable)snapshot).GetEnumerator();
			}

			IEnumerator<a> IEnumerable<a>.GetEnumerator()
			{
				return ((IEnumerable<a>)snapshot).GetEnumerator();
			}

			void ICollection<a>.Add(a item)
			{
				Add(item);
			}

			bool ICollection<a>.Remove(a item)
			{
				// The result reports whether item was in the snapshot before the removal was
				// queued, not what the agent finds when it applies the removal.
				bool contained = ((ICollection<a>)snapshot).Contains(item);
				Remove(item);
				return contained;
			}

			void ICollection<a>.Clear()
			{
				Clear();
			}

			bool ICollection<a>.Contains(a item)
			{
				return Contains(item);
			}

			void ICollection<a>.CopyTo(a[] xs, int offset)
			{
				CopyTo(xs, offset);
			}

			int ICollection<a>.Count
			{
				get
				{
					return Count;
				}
			}

			bool ICollection<a>.IsReadOnly
			{
				get
				{
					// Writes are always accepted, even though they are applied asynchronously.
					return false;
				}
			}

			int IList<a>.IndexOf(a item)
			{
				return IndexOf(item);
			}

			void IList<a>.RemoveAt(int i)
			{
				RemoveAt(i);
			}

			void IList<a>.Insert(int i, a item)
			{
				Insert(i, item);
			}

			a IList<a>.this[int i]
			{
				get
				{
					return this[i];
				}
				set
				{
					this[i] = value;
				}
			}

			/// <summary>
			/// Controls such as ItemsControl subscribe here. Every notification is a Reset, after
			/// which they re-enumerate the snapshot.
			/// </summary>
			event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
			{
				add
				{
					((IDelegateEvent<NotifyCollectionChangedEventHandler>)collectionChanged.Publish).AddHandler(value);
				}
				remove
				{
					((IDelegateEvent<NotifyCollectionChangedEventHandler>)collectionChanged.Publish).RemoveHandler(value);
				}
			}
		}

		internal class KeepRunning : FSharpFunc<Unit, bool>
		{
			/// <summary>
			/// The agent loop has no exit condition; it keeps receiving messages for as long as the
			/// agent exists.
			/// </summary>
			public override bool Invoke(Unit unitVar)
			{
				return true;
			}
		}

		internal class NotifyObserver<a> : FSharpFunc<IObserver<a[]>, Unit>
		{
			public a[] ys;

			internal NotifyObserver(a[] ys)
			{
				this.ys = ys;
			}

			public override Unit Invoke(IObserver<a[]> observer)
			{
				// Every observer receives the same array instance, and that array also becomes the
				// published snapshot.
				observer.OnNext(ys);
				return null;
			}
		}

		internal partial class PublishSnapshot<a> : FSharpFunc<Unit, Unit>
		{
			public WPF.ConcurrentObservableCollection<a> collection;
			public FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef;
			public a[] ys;

			internal PublishSnapshot(WPF.ConcurrentObservableCollection<a> collection, FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef, a[] ys)
			{
				this.collection = collection;
				this.collectionRef = collectionRef;
				this.ys = ys;
			}

			public override Unit Invoke(Unit unitVar0)
			{
				// The snapshot is stored before the event fires, so handlers that enumerate the
				// collection already see the new contents.
				collection.snapshot = ys;
				NotifyCollectionChangedEventArgs args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
				// The sender is collectionRef.contents, which is the collection itself.
				collection.collectionChanged.Trigger((object)collectionRef.contents, args);
				return null;
			}
		}

		internal partial class HandleCommand<a> : FSharpFunc<WPF.CollectionCommand<a>, FSharpAsync<Unit>>
		{
			public WPF.ConcurrentObservableCollection<a> collection;
			public FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef;
			public FSharpAsyncBuilder builder;
			public List<a> xs;
			public List<IObserver<a[]>> observers;

			internal HandleCommand(WPF.ConcurrentObservableCollection<a> collection, FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef, FSharpAsyncBuilder builder, List<a> xs, List<IObserver<a[]>> observers)
			{
				this.collection = collection;
				this.collectionRef = collectionRef;
				this.builder = builder;
				this.xs = xs;
				this.observers = observers;
			}

			public override FSharpAsync<Unit> Invoke(WPF.CollectionCommand<a> command)
			{
				// RemoveObserver is tested first. Mutate comes next, and the final cast handles
				// AddObserver.
				WPF.CollectionCommand<a>.RemoveObserver removeObserver = command as WPF.CollectionCommand<a>.RemoveObserver;
				if (removeObserver != null)
				{
					// List.Remove compares with Equals and returns false for an observer that was
					// never added, so removing twice is harmless.
					observers.Remove(removeObserver.item);
					return builder.Zero();
				}

				WPF.CollectionCommand<a>.Mutate mutate = command as WPF.CollectionCommand<a>.Mutate;
				if (mutate != null)
				{
					// The order matters here. f edits the list, ToArray takes a copy, observers
					// are called synchronously with that copy, and then the publishing step goes
					// to Dispatcher.invoke. An observer that blocks holds up every later message,
					// because the agent handles one message at a time.
					mutate.item.Invoke(xs);
					a[] ys = xs.ToArray();
					SeqModule.Iterate<IObserver<a[]>>(new WPF.NotifyObserver<a>(ys), observers);
					Dispatcher.invoke(new WPF.PublishSnapshot<a>(collection, collectionRef, ys));
					return builder.Zero();
				}

				// Any command that is neither RemoveObserver nor Mutate must be AddObserver; the
				// cast throws for any other subtype.
				IObserver<a[]> observer = ((WPF.CollectionCommand<a>.AddObserver)command).item;
				observers.Add(observer);
				// A new observer immediately gets the current contents, so it need not wait for
				// the next change. With an empty list it receives an empty array.
				observer.OnNext(xs.ToArray());
				return builder.Zero();
			}
		}

		internal partial class ReceiveNext<a> : FSharpFunc<Unit, FSharpAsync<Unit>>
		{
			public WPF.ConcurrentObservableCollection<a> collection;
			public FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef;
			public FSharpMailboxProcessor<WPF.CollectionCommand<a>> inbox;
			public FSharpAsyncBuilder builder;
			public List<a> xs;
			public List<IObserver<a[]>> observers;

			internal ReceiveNext(WPF.ConcurrentObservableCollection<a> collection, FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef, FSharpMailboxProcessor<WPF.CollectionCommand<a>> inbox, FSharpAsyncBuilder builder, List<a> xs, List<IObserver<a[]>> observers)
			{
				this.collection = collection;
				this.collectionRef = collectionRef;
				this.inbox = inbox;
				this.builder = builder;
				this.xs = xs;
				this.observers = observers;
			}

			public override FSharpAsync<Unit> Invoke(Unit unitVar)
			{
				// One iteration of the loop: wait for the next message with no timeout (the null
				// option), then bind it to HandleCommand.
				return builder.Bind<WPF.CollectionCommand<a>, Unit>(inbox.Receive((FSharpOption<int>)null), new WPF.HandleCommand<a>(collection, collectionRef, builder, xs, observers));
			}
		}

		internal partial class RunLoop<a> : FSharpFunc<Unit, FSharpAsync<Unit>>
		{
			public WPF.ConcurrentObservableCollection<a> collection;
			public FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef;
			public FSharpMailboxProcessor<WPF.CollectionCommand<a>> inbox;
			public FSharpAsyncBuilder builder;

			internal RunLoop(WPF.ConcurrentObservableCollection<a> collection, FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef, FSharpMailboxProcessor<WPF.CollectionCommand<a>> inbox, FSharpAsyncBuilder builder)
			{
				this.collection = collection;
				this.collectionRef = collectionRef;
				this.inbox = inbox;
				this.builder = builder;
			}

			public override FSharpAsync<Unit> Invoke(Unit unitVar)
			{
				// xs and observers are created once per agent, when the loop starts, and are
				// captured by every iteration. Only the agent touches them.
				List<a> xs = new List<a>();
				List<IObserver<a[]>> observers = new List<IObserver<a[]>>();
				return builder.While(new WPF.KeepRunning(), builder.Delay<Unit>(new WPF.ReceiveNext<a>(collection, collectionRef, inbox, builder, xs, observers)));
			}
		}

		internal partial class StartAgent<a> : FSharpFunc<FSharpMailboxProcessor<WPF.CollectionCommand<a>>, FSharpAsync<Unit>>
		{
			public WPF.ConcurrentObservableCollection<a> collection;
			public FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef;

			internal StartAgent(WPF.ConcurrentObservableCollection<a> collection, FSharpRef<WPF.ConcurrentObservableCollection<a>> collectionRef)
			{
				this.collection = collection;
				this.collectionRef = collectionRef;
			}

			public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<WPF.CollectionCommand<a>> inbox)
			{
				FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
				// Delay postpones building the loop state until MailboxProcessor.Start actually
				// runs the body.
				return builder.Delay<Unit>(new WPF.RunLoop<a>(collection, collectionRef, inbox, builder));
			}
		}

		internal sealed partial class Unsubscriber<a> : IDisposable
		{
			public WPF.ConcurrentObservableCollection<a> collection;
			public IObserver<a[]> observer;

			internal Unsubscriber(WPF.ConcurrentObservableCollection<a> collection, IObserver<a[]> observer)
			{
				this.collection = collection;
				this.observer = observer;
			}

			void IDisposable.Dispose()
			{
				// Removal is queued behind earlier messages, so a Mutate already posted still
				// reaches this observer. Disposing twice posts two removals, and the second finds
				// nothing to remove.
				collection.agent.Post(WPF.CollectionCommand<a>.NewRemoveObserver(observer));
			}
		}

		internal sealed partial class ChangedObservable<a> : IObservable<a[]>
		{
			public WPF.ConcurrentObservableCollection<a> collection;

			internal ChangedObservable(WPF.ConcurrentObservableCollection<a> collection)
			{
				this.collection = collection;
			}

			IDisposable IObservable<a[]>.Subscribe(IObserver<a[]> observer)
			{
				// AddObserver is queued rather than applied, so the first OnNext arrives later,
				// from the agent, not during Subscribe.
				collection.agent.Post(WPF.CollectionCommand<a>.NewAddObserver(observer));
				return new WPF.Unsubscriber<a>(collection, observer);
			}
		}

		internal class TransformItems<a, T> : FSharpFunc<List<a>, Unit> where T : IEnumerable<a>
		{
			public FSharpFunc<IEnumerable<a>, T> f;

			internal TransformItems(FSharpFunc<IEnumerable<a>, T> f)
			{
				this.f = f;
			}

			public override Unit Invoke(List<a> xs)
			{
				// The items are copied into an array before Clear. f's result is enumerated during
				// AddRange, and if it read xs directly it would see a list already emptied. For
				// example, [3; 1; 2] with a sort becomes [1; 2; 3].
				IEnumerable<a> items = Microsoft.FSharp.Core.Operators.CreateSequence<a>(xs.ToArray());
				xs.Clear();
				xs.AddRange(f.Invoke(items));
				return null;
			}
		}

		internal class AddItem<a> : FSharpFunc<List<a>, Unit>
		{
			public a item;

			internal AddItem(a item)
			{
				this.item = item;
			}

			public override Unit Invoke(List<a> xs)
			{
				xs.Add(item);
				return null;
			}
		}

		internal class RemoveListItem<a> : FSharpFunc<List<a>, Unit>
		{
			public a item;

			internal RemoveListItem(a item)
			{
				this.item = item;
			}

			public override Unit Invoke(List<a> xs)
			{
				// List.Remove removes only the first element equal to item. An absent item leaves
				// the list unchanged.
				xs.Remove(item);
				return null;
			}
		}

		internal class ClearItems<a> : FSharpFunc<List<a>, Unit>
		{
			public override Unit Invoke(List<a> xs)
			{
				xs.Clear();
				return null;
			}
		}

		internal class RemoveItemAt<a> : FSharpFunc<List<a>, Unit>
		{
			public int i;

			internal RemoveItemAt(int i)
			{
				this.i = i;
			}

			public override Unit Invoke(List<a> xs)
			{
				// List.RemoveAt throws for i below 0 or at or beyond the list's count at the time
				// the agent applies it.
				xs.RemoveAt(i);
				return null;
			}
		}

		internal class InsertItem<a> : FSharpFunc<List<a>, Unit>
		{
			public int i;
			public a item;

			internal InsertItem(int i, a item)
			{
				this.i = i;
				this.item = item;
			}

			public override Unit Invoke(List<a> xs)
			{
				// List.Insert accepts positions 0 through the list's current count. Using the
				// count appends the item.
				xs.Insert(i, item);
				return null;
			}
		}

		internal class SetItem<a> : FSharpFunc<List<a>, Unit>
		{
			public int i;
			public a item;

			internal SetItem(int i, a item)
			{
				this.i = i;
				this.item = item;
			}

			public override Unit Invoke(List<a> xs)
			{
				// The indexer setter needs an existing position, 0 through count-1; it never
				// extends the list.
				xs[i] = item;
				return null;
			}
		}

		internal partial class RemoveFromCollection<T> : FSharpFunc<T, Unit>
		{
			public ObservableCollection<T> collection;

			internal RemoveFromCollection(ObservableCollection<T> collection)
			{
				this.collection = collection;
			}

			public override Unit Invoke(T x)
			{
				// Used by RemoveWhere. ObservableCollection.Remove removes the first equal item
				// and raises CollectionChanged for it.
				collection.Remove(x);
				return null;
			}
		}

		internal class TupleToGradientStop : FSharpFunc<Tuple<int, int, int, int, double>, GradientStop>
		{
			public override GradientStop Invoke(Tuple<int, int, int, int, double> tupledArg)
			{
				// Each int is cast to byte, so values outside 0..255 wrap around. For example, 256
				// becomes 0 and 300 becomes 44.
				return WPF.toGradientStop(Color.FromArgb((byte)tupledArg.Item1, (byte)tupledArg.Item2, (byte)tupledArg.Item3, (byte)tupledArg.Item4), tupledArg.Item5);
			}
		}

		internal class AddSetter : FSharpFunc<Tuple<DependencyProperty, object>, Unit>
		{
			public Style s;

			internal AddSetter(Style s)
			{
				this.s = s;
			}

			/// <summary>
			/// Appends one Setter built from the (property, value) pair. A Style throws if setters
			/// are added after it has been sealed, which happens on its first use.
			/// </summary>
			public override Unit Invoke(Tuple<DependencyProperty, object> tupledArg)
			{
				Setter setter = new Setter();
				setter.Property = tupledArg.Item1;
				setter.Value = tupledArg.Item2;
				s.Setters.Add(setter);
				return null;
			}
		}

		internal class CreateErrorStyle : FSharpFunc<Unit, Style>
		{
			public override Style Invoke(Unit unitVar)
			{
				// The style hides the element with Hidden, which, unlike Collapsed, keeps its 100
				// by 100 space in layout, and sets a "Style Error" tooltip. Width and height are
				// given as doubles because those properties are typed double, and a boxed int
				// would not be accepted as their value.
				Style style = new Style();
				Tuple<DependencyProperty, object>[] setters =
				{
					new Tuple<DependencyProperty, object>(UIElement.VisibilityProperty, Visibility.Hidden),
					new Tuple<DependencyProperty, object>(FrameworkElement.ToolTipProperty, "Style Error"),
					new Tuple<DependencyProperty, object>(FrameworkElement.WidthProperty, 100d),
					new Tuple<DependencyProperty, object>(FrameworkElement.HeightProperty, 100d)
				};
				SeqModule.Iterate<Tuple<DependencyProperty, object>>(new WPF.AddSetter(style), setters);
				return style;
			}
		}

		internal class HexPairToByte : FSharpFunc<Tuple<char, char>, byte>
		{
			public override byte Invoke(Tuple<char, char> tupledArg)
			{
				byte high = Char.toHex(tupledArg.Item1);
				// The first character supplies the high four bits and the second the low four,
				// combined as (toHex first << 4) | toHex second.
				return (byte)((byte)(high << 4) | Char.toHex(tupledArg.Item2));
			}
		}

		public class Converters
		{
			/// <summary>
			/// The Lazy fields behind the public getters. Forcing a Lazy creates its converter on
			/// the first read and returns the same instance on every later read.
			/// </summary>
			internal static Lazy<WPF.OneWayConverter<FSharpOption<string>, string>> stringOConverter;
			internal static Lazy<WPF.OneWayConverter<int, bool>> isZeroConverter;
			internal static Lazy<WPF.BothWaysConverter<bool>> notConverter;
			internal static Lazy<WPF.BothWaysConverter<object>> debugConverter;
			internal static Lazy<WPF.OneWayConverter<string, string>> stripReturnsConverter;
			internal static Lazy<WPF.OneWayConverter<bool, Visibility>> boolToVisibilityConverter;
			internal static Lazy<WPF.OneWayConverter<string, string>> pathToFileNameConverter;
			internal static Lazy<WPF.OneWayConverter<string, string>> pathToDirectoryNameConverter;
			internal static Lazy<WPF.OneWayConverter<long, string>> fileSizeConverter;
			internal static Lazy<WPF.OneWayConverter<object, string>> enumDescriptionConverter;
			internal static Lazy<WPF.OneWayConverter<DateTime, string>> dateConverter;

			public static WPF.OneWayConverter<int, bool> IsZeroConverter
			{
				get { return LazyExtensions.Force<WPF.OneWayConverter<int, bool>>(isZeroConverter); }
			}

			public static WPF.BothWaysConverter<bool> NotConverter
			{
				get { return LazyExtensions.Force<WPF.BothWaysConverter<bool>>(notConverter); }
			}

			public static WPF.BothWaysConverter<object> DebugConverter
			{
				get { return LazyExtensions.Force<WPF.BothWaysConverter<object>>(debugConverter); }
			}

			public static WPF.OneWayConverter<string, string> StripReturnsConverter
			{
				get { return LazyExtensions.Force<WPF.OneWayConverter<string, string>>(stripReturnsConverter); }
			}

			public static WPF.OneWayConverter<bool, Visibility> BoolToVisibilityConverter
			{
				get { return LazyExtensions.Force<WPF.OneWayConverter<bool, Visibility>>(boolToVisibilityConverter); }
			}

			public static WPF.BaseConverter<bool, Visibility> InverseBoolToVisibilityConverter
			{
				get
				{
					// This one is not cached: each read composes a new BaseConverter from the
					// shared Not and BoolToVisibility converters. True goes to false and then to
					// Collapsed; false goes to true and then to Visible. ConvertBack throws,
					// because the second stage is one-way.
					WPF.BothWaysConverter<bool> inverse = LazyExtensions.Force<WPF.BothWaysConverter<bool>>(notConverter);
					return WPF.op_RightShift<bool, bool, Visibility>(inverse, LazyExtensions.Force<WPF.OneWayConverter<bool, Visibility>>(boolToVisibilityConverter));
				}
			}

			public static WPF.OneWayConverter<string, string> PathToFileNameConverter
			{
				get { return LazyExtensions.Force<WPF.OneWayConverter<string, string>>(pathToFileNameConverter); }
			}

			public static WPF.OneWayConverter<string, string> PathToDirectoryNameConverter
			{
				get { return LazyExtensions.Force<WPF.OneWayConverter<string, string>>(pathToDirectoryNameConverter); }
			}

			public static WPF.OneWayConverter<long, string> FileSizeConverter
			{
				get { return LazyExtensions.Force<WPF.OneWayConverter<long, string>>(fileSizeConverter); }
			}

			public static WPF.OneWayConverter<DateTime, string> DateConverter
			{
				get { return LazyExtensions.Force<WPF.OneWayConverter<DateTime, string>>(dateConverter); }
			}

			public static WPF.OneWayConverter<FSharpOption<string>, string> StringOConverter
			{
				get { return LazyExtensions.Force<WPF.OneWayConverter<FSharpOption<string>, string>>(stringOConverter); }
			}

			public static WPF.OneWayConverter<object, string> EnumDescriptionConverter
			{
				get { return LazyExtensions.Force<WPF.OneWayConverter<object, string>>(enumDescriptionConverter); }
			}
		}

		internal class StringOrEmpty : FSharpFunc<FSharpOption<string>, string>
		{
			public override string Invoke(FSharpOption<string> option)
			{
				// A null option is None and shows as an empty string. Some s shows s.
				if (option != null)
				{
					return option.Value;
				}
				return string.Empty;
			}
		}

		internal class CreateStringOConverter : FSharpFunc<Unit, WPF.OneWayConverter<FSharpOption<string>, string>>
		{
			public override WPF.OneWayConverter<FSharpOption<string>, string> Invoke(Unit unitVar)
			{
				return new WPF.OneWayConverter<FSharpOption<string>, string>(new WPF.StringOrEmpty());
			}
		}

		internal class IsZero : FSharpFunc<int, bool>
		{
			public override bool Invoke(int x)
			{
				return x == 0;
			}
		}

		internal class CreateIsZeroConverter : FSharpFunc<Unit, WPF.OneWayConverter<int, bool>>
		{
			public override WPF.OneWayConverter<int, bool> Invoke(Unit unitVar)
			{
				return new WPF.OneWayConverter<int, bool>(new WPF.IsZero());
			}
		}

		internal class Not : FSharpFunc<bool, bool>
		{
			public override bool Invoke(bool x)
			{
				// Negation undoes itself, which is why NotConverter can use it for both
				// directions.
				return !x;
			}
		}

		internal class CreateNotConverter : FSharpFunc<Unit, WPF.BothWaysConverter<bool>>
		{
			public override WPF.BothWaysConverter<bool> Invoke(Unit unitVar)
			{
				return new WPF.BothWaysConverter<bool>(new WPF.Not());
			}
		}

		internal class DebugValue : FSharpFunc<object, object>
		{
			public override object Invoke(object x)
			{
				// Logs the value in %A form and returns it unchanged. Placing this converter in a
				// binding therefore records each value passing through, in both directions,
				// without altering it.
				FSharpFunc<object, string> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<object, string>>(new PrintfFormat<FSharpFunc<object, string>, Unit, string, string, object>("%A"));
				Logging.debug(format.Invoke(x));
				return x;
			}
		}

		internal class CreateDebugConverter : FSharpFunc<Unit, WPF.BothWaysConverter<object>>
		{
			public override WPF.BothWaysConverter<object> Invoke(Unit unitVar)
			{
				return new WPF.BothWaysConverter<object>(new WPF.DebugValue());
			}
		}

		internal class StripReturns : FSharpFunc<string, string>
		{
			public override string Invoke(string x)
			{
				// Only \n is removed, so the \r of a \r\n pair stays in the text. A null string
				// throws.
				return x.Replace("\n", "");
			}
		}

		internal class CreateStripReturnsConverter : FSharpFunc<Unit, WPF.OneWayConverter<string, string>>
		{
			public override WPF.OneWayConverter<string, string> Invoke(Unit unitVar)
			{
				return new WPF.OneWayConverter<string, string>(new WPF.StripReturns());
			}
		}

		internal class BoolToVisibility : FSharpFunc<bool, Visibility>
		{
			public override Visibility Invoke(bool x)
			{
				// False maps to Collapsed, which also frees the element's layout space.
				if (x)
				{
					return Visibility.Visible;
				}
				return Visibility.Collapsed;
			}
		}

		internal class CreateBoolToVisibilityConverter : FSharpFunc<Unit, WPF.OneWayConverter<bool, Visibility>>
		{
			public override WPF.OneWayConverter<bool, Visibility> Invoke(Unit unitVar)
			{
				return new WPF.OneWayConverter<bool, Visibility>(new WPF.BoolToVisibility());
			}
		}

		internal class FileNameOfPath : FSharpFunc<string, string>
		{
			public override string Invoke(string path)
			{
				// Returns the part after the last separator. For example, C:\docs\a.txt gives
				// a.txt, and a path ending in a separator gives an empty string.
				return System.IO.Path.GetFileName(path);
			}
		}

		internal class CreatePathToFileNameConverter : FSharpFunc<Unit, WPF.OneWayConverter<string, string>>
		{
			public override WPF.OneWayConverter<string, string> Invoke(Unit unitVar)
			{
				return new WPF.OneWayConverter<string, string>(new WPF.FileNameOfPath());
			}
		}

		internal class DirectoryNameOfPath : FSharpFunc<string, string>
		{
			public override string Invoke(string path)
			{
				// Returns everything before the last separator. For example, C:\docs\a.txt gives
				// C:\docs, and a root such as C:\ gives null.
				return System.IO.Path.GetDirectoryName(path);
			}
		}

		internal class CreatePathToDirectoryNameConverter : FSharpFunc<Unit, WPF.OneWayConverter<string, string>>
		{
			public override WPF.OneWayConverter<string, string> Invoke(Unit unitVar)
			{
				return new WPF.OneWayConverter<string, string>(new WPF.DirectoryNameOfPath());
			}
		}

		internal class FormatFileSize : FSharpFunc<long, string>
		{
			public FSharpList<string> fileSizeUnits;

			internal FormatFileSize(FSharpList<string> fileSizeUnits)
			{
				this.fileSizeUnits = fileSizeUnits;
			}

			public override string Invoke(long size)
			{
				long unit = 1024L;
				// The exponent is the whole number of times 1024 fits in the size on a log scale.
				// Example: for 1536, log10 1536 / log10 1024 is about 1.058, which truncates to 1.
				// Sizes of 0 or below use exponent 0.
				int exponent = size > 0L ? (int)(Math.Log10((double)size) / Math.Log10((double)unit)) : 0;
				long divisor = Microsoft.FSharp.Core.Operators.OperatorIntrinsics.PowInt64(unit, exponent);
				// size / divisor is long division, so the figure is truncated, not rounded. 1536 /
				// 1024 gives 1, shown with fileSizeUnits[1]. The largest long reaches exponent 6,
				// so fileSizeUnits needs seven entries to cover every size.
				return string.Format("{0:G4} {1}", size / divisor, fileSizeUnits[exponent]);
			}
		}

		internal class CreateFileSizeConverter : FSharpFunc<Unit, WPF.OneWayConverter<long, string>>
		{
			public FSharpList<string> fileSizeUnits;

			internal CreateFileSizeConverter(FSharpList<string> fileSizeUnits)
			{
				this.fileSizeUnits = fileSizeUnits;
			}

			public override WPF.OneWayConverter<long, string> Invoke(Unit unitVar)
			{
				return new WPF.OneWayConverter<long, string>(new WPF.FormatFileSize(fileSizeUnits));
			}
		}

		internal class EnumDescription : FSharpFunc<object, string>
		{
			public override string Invoke(object enumValue)
			{
				return Enum.GetDescription<object>(enumValue);
			}
		}

		internal class CreateEnumDescriptionConverter : FSharpFunc<Unit, WPF.OneWayConverter<object, string>>
		{
			public override WPF.OneWayConverter<object, string> Invoke(Unit unitVar)
			{
				return new WPF.OneWayConverter<object, string>(new WPF.EnumDescription());
			}
		}

		internal class ShortDate : FSharpFunc<DateTime, string>
		{
			public override string Invoke(DateTime x)
			{
				// Uses the current culture's short date pattern; the culture argument passed to
				// Convert plays no part.
				return x.ToShortDateString();
			}
		}

		internal class CreateDateConverter : FSharpFunc<Unit, WPF.OneWayConverter<DateTime, string>>
		{
			public override WPF.OneWayConverter<DateTime, string> Invoke(Unit unitVar)
			{
				return new WPF.OneWayConverter<DateTime, string>(new WPF.ShortDate());
			}
		}

		public partial class BaseConverter<a, b> : IValueConverter
		{
			internal FSharpFunc<b, a> convertBack;
			internal FSharpFunc<a, b> convert;

			public BaseConverter(FSharpFunc<a, b> convert, FSharpFunc<b, a> convertBack)
			{
				this.convert = convert;
				this.convertBack = convertBack;
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				// value is cast straight to a, and targetType, parameter and culture are ignored.
				// A value of another type throws InvalidCastException, as does null when a is a
				// value type.
				return convert.Invoke((a)value);
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				// The same cast rules apply in reverse: value must be a b.
				return convertBack.Invoke((b)value);
			}
		}

		/// <summary>
		/// Converts one way only; converting back is not supported.
		/// </summary>
		public class OneWayConverter<a, b> : BaseConverter<a, b>
		{
			/// <summary>
			/// Any TwoWay binding that pushes a target change back through this converter gets the
			/// NotSupportedException, so it fits OneWay and OneTime bindings.
			/// </summary>
			public OneWayConverter(FSharpFunc<a, b> f)
				: base(f, FSharpFunc<b, a>.FromConverter(x => throw new NotSupportedException("one-way converter")))
			{
			}
		}

		/// <summary>
		/// The same function both ways (an involution such as not, or the identity).
		/// </summary>
		public class BothWaysConverter<a> : BaseConverter<a, a>
		{
			public BothWaysConverter(FSharpFunc<a, a> f)
				: base(f, f)
			{
			}
		}
	}
}
