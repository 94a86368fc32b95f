/*
 * Holds the static setup and small function objects that connect the IDE's editor panes to WPF,
 * the syntax editor and the F# runtime. The static constructor fills the shared IDECommands
 * fields, the lazy console style, the platform line terminator and the shared
 * FSharpEditorPane.ari, in that order. Event adapters turn curried F# callbacks into .NET event
 * handlers and add or remove them on a FastSyntaxEditor. Checked-document errors go from
 * DocumentCheckedHandler through Dispatcher.invoke to ErrorRangeUpdater, which maps each error
 * with ErrorRangeMapper and hands the kept ranges to ErrorRangeApplier. Two resumable sequences
 * yield the editor's command bindings for slow commands and the compiler's command-line arguments.
 */
namespace Garviro.IDE.UI {
  using ActiproSoftware.Text;
  using ActiproSoftware.Windows.Controls.SyntaxEditor;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Core.CompilerServices;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Input;
  using System.Windows.Media;
  using Garviro.CC;
  using static Garviro.CC.SourceServices;
  using Garviro.Utilities;
  internal static partial class EditorPaneClosures {
    /// <summary>
    /// Set once by the static constructor from Environment.NewLine. "\r" gives CarriageReturn and
    /// "\r\n" gives CarriageReturnNewline. Any other value, such as "\n", gives Newline.
    /// </summary>
    [ DebuggerBrowsable ( DebuggerBrowsableState.Never ) ]
    internal static readonly LineTerminator newLineTerminator;
    /// <summary>
    /// Each command is created exactly once here.
    /// </summary>
    static EditorPaneClosures () {
      // These IDECommands fields are filled only when this static constructor runs. The runtime
      // triggers it on the first use of a member of EditorPaneClosures, and it runs once per
      // application domain.
      IDECommands . runSelected = new RoutedUICommand ( "Run Selected" , "RunSelected" , typeof ( IDECommands ) );
      IDECommands . runLine = new RoutedUICommand ( "Run Line" , "RunLine" , typeof ( IDECommands ) );
      IDECommands . runDocument = new RoutedUICommand ( "Run Document" , "RunDocument" , typeof ( IDECommands ) );
      IDECommands . compileWinEXE = new RoutedUICommand ( "Compile Windows Executable" , "CompileWinEXE" , typeof ( IDECommands ) );
      IDECommands . compileEXE = new RoutedUICommand ( "Compile Executable" , "CompileEXE" , typeof ( IDECommands ) );
      IDECommands . compileDLL = new RoutedUICommand ( "Compile Library" , "CompileDLL" , typeof ( IDECommands ) );
      IDECommands . compileInstaller = new RoutedUICommand ( "Compile Installer" , "CompileInstaller" , typeof ( IDECommands ) );
      IDECommands . interruptBuiltInFSI = new RoutedUICommand ( "Cancel Interactive Evaluation" , "ResetBuiltInFSI" , typeof ( IDECommands ) );
      IDECommands . resetBuiltInFSI = new RoutedUICommand ( "Reset Interactive Session" , "ResetBuiltInFSI" , typeof ( IDECommands ) );
      IDECommands . switchLanguage = new RoutedUICommand ( "SwitchLanguage" , "SwitchLanguage" , typeof ( IDECommands ) );
      // Only the lazy wrapper is created here. ConsoleStyleFactory builds the Style on the first
      // read of the lazy value, and later reads reuse that same Style.
      Resources . consoleStyle = LazyExtensions . Create < Style > ( new ConsoleStyleFactory ( ) );
      char [] newLineChars;
      // Treats the string as a character sequence, so "\r\n" becomes the two-element array ['\r',
      // '\n'] checked below.
      newLineChars = SeqModule . ToArray < char > ( Environment . NewLine );
      if ( newLineChars != null && newLineChars . Length == 1 && newLineChars [ 0 ] == '\r' ) {
        newLineTerminator = LineTerminator . CarriageReturn;
      }
      else if ( newLineChars != null && newLineChars . Length == 2 && newLineChars [ 0 ] == '\r' && newLineChars [ 1 ] == '\n' ) {
        newLineTerminator = LineTerminator . CarriageReturnNewline;
      }
      else {
        // The fallback for every terminator that is neither exactly "\r" nor exactly "\r\n".
        newLineTerminator = LineTerminator . Newline;
      }
      // The shared pane instance is created last, after the commands, the console style and the
      // terminator above have been assigned.
      FSharpEditorPane . ari = new FSharpEditorPane ( );
    }
    /// <summary>
    /// Adds one Setter per (property, value) pair to the captured Style. Returning null stands for
    /// F# unit.
    /// </summary>
    [ Serializable ]
    internal class StyleSetterAdder : FSharpFunc < Tuple < DependencyProperty , Object > , Unit > {
      public Style style;
      internal StyleSetterAdder ( Style style ) {
        this . style = style;
      }
      /// <summary>
      /// Each call adds one more setter. If the same property is passed twice, the Style receives
      /// two setters for it.
      /// </summary>
      public override Unit Invoke ( Tuple < DependencyProperty , Object > tupledArg ) {
        DependencyProperty x = tupledArg . Item1;
        Object y = tupledArg . Item2;
        style . Setters . Add (
        new Setter ( ) { Property = x , Value = y }
        );
        return null;
      }
    }
    [ Serializable ]
    internal class ConsoleStyleFactory : FSharpFunc < Unit , Style > {
      internal ConsoleStyleFactory ( ) {
      }
      /// <summary>
      /// Builds a fresh Style on every call, so one factory can produce independent styles. Under
      /// Resources.consoleStyle it runs only once.
      /// </summary>
      public override Style Invoke ( Unit unitVar ) {
        Style style = new Style ( );
        // The list gives Consolas at size 12, white text on black, read-only with a visible caret,
        // and scroll bars on both axes that appear only when needed.
        FSharpList < Tuple < DependencyProperty , Object > > setters =
          FSharpList < Tuple < DependencyProperty , Object > > . Cons ( Tuple . Create < DependencyProperty , Object > ( Control . FontFamilyProperty , new FontFamily ( "Consolas" ) ) ,
          FSharpList < Tuple < DependencyProperty , Object > > . Cons ( Tuple . Create < DependencyProperty , Object > ( Control . FontSizeProperty , 12.0 ) ,
          FSharpList < Tuple < DependencyProperty , Object > > . Cons ( Tuple . Create < DependencyProperty , Object > ( Control . BackgroundProperty , Brushes . Black ) ,
          FSharpList < Tuple < DependencyProperty , Object > > . Cons ( Tuple . Create < DependencyProperty , Object > ( Control . ForegroundProperty , Brushes . White ) ,
          FSharpList < Tuple < DependencyProperty , Object > > . Cons ( Tuple . Create < DependencyProperty , Object > ( TextBoxBase . IsReadOnlyProperty , true ) ,
          FSharpList < Tuple < DependencyProperty , Object > > . Cons ( Tuple . Create < DependencyProperty , Object > ( TextBoxBase . IsReadOnlyCaretVisibleProperty , true ) ,
          FSharpList < Tuple < DependencyProperty , Object > > . Cons ( Tuple . Create < DependencyProperty , Object > ( TextBoxBase . VerticalScrollBarVisibilityProperty , ScrollBarVisibility . Auto ) ,
          FSharpList < Tuple < DependencyProperty , Object > > . Cons ( Tuple . Create < DependencyProperty , Object > ( TextBoxBase . HorizontalScrollBarVisibilityProperty , ScrollBarVisibility . Auto ) ,
          FSharpList < Tuple < DependencyProperty , Object > > . Empty ) ) ) ) ) ) ) );
        // Iterates the list from head to tail, so the setters are added in the order written
        // above.
        SeqModule . Iterate < Tuple < DependencyProperty , Object > > ( new StyleSetterAdder ( style ) , setters );
        return style;
      }
    }
    /// <summary>
    /// Clamps a line index into 0 through lineCount − 1 of the editor's current snapshot. With 10
    /// lines, −3 becomes 0, 4 stays 4 and 15 becomes 9. With a line count of 0, max is −1 and every
    /// input returns −1.
    /// </summary>
    [ Serializable () ]
    internal class LineClamper : FSharpFunc < int , int > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor @this;
      public override int Invoke ( int line ) {
        int min = 0;
        // The Lines collection is read through the non-generic ICollection to get its Count. The
        // count is read fresh from the current snapshot on each call.
        int max = ( ( ICollection ) this . @this . editor . contents . Document . CurrentSnapshot . Lines ) . Count - 1;
        int atLeastMin = line < min ? min : line;
        return atLeastMin < max ? atLeastMin : max;
      }
    }
    /// <summary>
    /// A type-generic comparison taken one type argument at a time. Specialize&lt;TLeft&gt; gives a
    /// ReferenceEqualityLeft, whose Specialize&lt;TRight&gt; gives the two-argument comparer.
    /// Callers must specialize twice before invoking.
    /// </summary>
    [ Serializable () ]
    internal class ReferenceEqualityOperator : FSharpTypeFunc {
      internal ReferenceEqualityOperator ( ) {
      }
      public override Object Specialize < TLeft > ( ) {
        return new ReferenceEqualityLeft < TLeft > ( this );
      }
    }
    [ Serializable ]
    internal class ReferenceEqualityLeft < TLeft > : FSharpTypeFunc {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public ReferenceEqualityOperator operatorFunc;
      [ DebuggerNonUserCode ]
      internal ReferenceEqualityLeft ( ReferenceEqualityOperator operatorFunc ) {
        this . operatorFunc = operatorFunc;
      }
      [ DebuggerNonUserCode ]
      public override Object Specialize < TRight > () {
        // Each specialization allocates a new comparer that keeps the operator and the left step.
        // The comparer itself uses neither of them.
        return new ReferenceEqualityComparer < TLeft , TRight > ( operatorFunc , this );
      }
    }
    [ Serializable ]
    internal class ReferenceEqualityComparer < TLeft , TRight > : OptimizedClosures . FSharpFunc < TLeft , TRight , bool > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public ReferenceEqualityOperator operatorFunc;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public ReferenceEqualityLeft < TLeft > leftFunc;
      [ DebuggerNonUserCode ]
      internal ReferenceEqualityComparer ( ReferenceEqualityOperator operatorFunc , ReferenceEqualityLeft < TLeft > leftFunc ) {
        this . operatorFunc = operatorFunc;
        this . leftFunc = leftFunc;
      }
      [ DebuggerNonUserCode ]
      public override bool Invoke ( TLeft x , TRight y ) {
        // Compares object identity, not Equals. Two distinct command objects with identical names
        // compare false, and two nulls compare true.
        return ReferenceEquals ( x , y );
      }
    }
    /// <summary>
    /// Together with EnumeratorMoveNext and EnumeratorCurrentBinding, this lets
    /// RuntimeHelpers.EnumerateFromFunctions turn the non-generic CommandBindingCollection into a
    /// typed CommandBinding sequence. The collection's enumerator is created when that sequence is
    /// enumerated.
    /// </summary>
    [ Serializable () ]
    internal class BindingEnumeratorSource : FSharpFunc < Unit , IEnumerator > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public CommandBindingCollection inputSequence;
      internal BindingEnumeratorSource ( CommandBindingCollection inputSequence ) {
        this . inputSequence = inputSequence;
      }
      public override IEnumerator Invoke ( Unit unitVar ) {
        return inputSequence . GetEnumerator ( ) ;
      }
    }
    [ Serializable () ]
    internal class EnumeratorMoveNext : FSharpFunc < IEnumerator , bool > {
      internal EnumeratorMoveNext ( ) {
      }
      public override bool Invoke ( IEnumerator enumerator ) {
        return enumerator . MoveNext ();
      }
    }
    [ Serializable () ]
    internal class EnumeratorCurrentBinding : FSharpFunc < IEnumerator , CommandBinding > {
      internal EnumeratorCurrentBinding ( ) {
      }
      public override CommandBinding Invoke ( IEnumerator enumerator ) {
        // Casts each item of the non-generic collection to CommandBinding.
        return ( CommandBinding ) enumerator . Current;
      }
    }
    [ Serializable () ]
    [ StructLayout ( LayoutKind . Auto , CharSet = CharSet . Auto ) ]
    [ SpecialName ]
    [ CompilationMapping ( SourceConstructFlags . Closure ) ]
    internal sealed partial class SlowCommandBindings : GeneratedSequenceBase < CommandBinding > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor @this;
      /// <summary>
      /// Specialized first to ICommand and then to RoutedUICommand for every binding examined. It
      /// is expected to behave like ReferenceEqualityOperator.
      /// </summary>
      public FSharpTypeFunc equalsOperator;
      public CommandBinding binding;
      public bool isSlow;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public IEnumerator < CommandBinding > @enum;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public int pc;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public CommandBinding current;
      internal SlowCommandBindings ( FastSyntaxEditor @this , FSharpTypeFunc equalsOperator , CommandBinding binding , bool isSlow , IEnumerator < CommandBinding > @enum , int pc , CommandBinding current ) {
        this . @this = @this;
        this . equalsOperator = equalsOperator;
        this . binding = binding;
        this . isSlow = isSlow;
        this . @enum = @enum;
        this . pc = pc;
        this . current = current;
      }
      /// <summary>
      /// Returns 1 with current set when it yields a binding, and 0 when the sequence ends. On the
      /// first call it reads the editor's CommandBindings and walks them. Each call resumes the
      /// same enumerator until a binding whose Command is one of slowCommands is found.
      /// </summary>
      public override int GenerateNext ( ref IEnumerable < CommandBinding > next ) {
        int entry = this . pc;
        if ( entry == 3 ) {
          this . current = null;
          return 0;
        }
        if ( entry == 2 ) {
          // Resuming after a yield only clears the previous binding, then falls into the loop to
          // continue where the enumerator stopped.
          this . isSlow = false;
          this . binding = null;
        }
        else if ( entry != 1 ) {
          CommandBindingCollection bindings = ( ( UIElement ) this . @this . editor . contents ) . CommandBindings;
          // The bindings collection is captured at the first GenerateNext call, not when the
          // sequence object is created.
          this . @enum = Microsoft . FSharp . Core . CompilerServices . RuntimeHelpers . EnumerateFromFunctions < IEnumerator , CommandBinding > ( new BindingEnumeratorSource ( bindings ) , new EnumeratorMoveNext ( ) , new EnumeratorCurrentBinding ( ) ) . GetEnumerator ();
          this . pc = 1;
        }
        while ( entry != 1 && this . @enum . MoveNext () ) {
          this . binding = this . @enum . Current;
          FSharpTypeFunc equalsForCommand = ( FSharpTypeFunc ) this . equalsOperator . Specialize < ICommand > ( );
          FSharpFunc < ICommand , FSharpFunc < RoutedUICommand , bool > > equals = ( FSharpFunc < ICommand , FSharpFunc < RoutedUICommand , bool > > ) equalsForCommand . Specialize < RoutedUICommand > ( );
          // Tests identity against every entry of slowCommands. With slowCommands [runSelected;
          // runDocument], a binding for runLine is skipped and a binding for runDocument is
          // yielded.
          this . isSlow = ArrayModule . Exists < RoutedUICommand > ( equals . Invoke ( this . binding . Command ) , this . @this . slowCommands );
          if ( this . isSlow ) {
            this . pc = 2;
            this . current = this . binding;
            return 1;
          }
          this . isSlow = false;
          this . binding = null;
        }
        this . pc = 3;
        // The enumerator is disposed as soon as the bindings are exhausted, so later calls return
        // 0 straight from the state-3 check.
        LanguagePrimitives . IntrinsicFunctions . Dispose < IEnumerator < CommandBinding > > ( this . @enum );
        this . @enum = null;
        this . pc = 3;
        this . current = null;
        return 0;
      }
      /// <summary>
      /// Disposes the enumerator only if enumeration has started. It loops until the state reads 3
      /// and rethrows the last exception caught during disposal.
      /// </summary>
      public override void Close () {
        Exception ex = null;
        while ( this . pc != 3 ) {
          try {
            if ( this . pc != 0 ) {
              this . pc = 3;
              LanguagePrimitives . IntrinsicFunctions . Dispose < IEnumerator < CommandBinding > > ( this . @enum );
            }
            this . pc = 3;
            this . current = null;
          }
          catch ( Exception exception ) {
            ex = exception;
          }
        }
        if ( ex != null ) {
          throw ex;
        }
      }
      /// <summary>
      /// True only in states 1 and 2, the states in which a live enumerator needs Close.
      /// </summary>
      public override bool CheckClose {
        get {
          switch ( this . pc ) {
          case 0:
          case 3:
            return false;
          default:
            return true;
          }
        }
      }
      [ DebuggerNonUserCode ]
      public override CommandBinding LastGenerated {
        get {
          return this . current;
        }
      }
      [ DebuggerNonUserCode ]
      public override IEnumerator < CommandBinding > GetFreshEnumerator () {
        return new SlowCommandBindings ( this . @this , equalsOperator , null , false , null , 0 , null );
      }
    }
    [ Serializable ]
    internal class ScrollUpAction : OptimizedClosures . FSharpFunc < VerticalDirection , Object , RoutedEventArgs , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor editor;
      internal ScrollUpAction ( FastSyntaxEditor editor ) {
        this . editor = editor;
      }
      /// <summary>
      /// The direction comes from the argument, not from the class. ScrollUpAction and
      /// ScrollDownAction behave identically for the same inputs.
      /// </summary>
      public override Unit Invoke ( VerticalDirection direction , Object sender , RoutedEventArgs args ) {
        this . editor . scroll < Object > ( direction , sender , args ) ;
        return null;
      }
    }
    [ Serializable () ]
    internal class ScrollUpArgsAdapter : FSharpFunc < ExecutedRoutedEventArgs , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < RoutedEventArgs , Unit > action;
      internal ScrollUpArgsAdapter ( FSharpFunc < RoutedEventArgs , Unit > action ) {
        this . action = action;
      }
      /// <summary>
      /// ExecutedRoutedEventArgs derives from RoutedEventArgs, so the event arguments pass through
      /// unchanged to the scroll call.
      /// </summary>
      public override Unit Invoke ( ExecutedRoutedEventArgs args ) {
        return this . action . Invoke ( args ) ;
      }
    }
    [ Serializable () ]
    internal class ScrollUpSenderAdapter : FSharpFunc < Object , FSharpFunc < ExecutedRoutedEventArgs , Unit >> {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < Object , FSharpFunc < RoutedEventArgs , Unit >> action;
      internal ScrollUpSenderAdapter ( FSharpFunc < Object , FSharpFunc < RoutedEventArgs , Unit >> action ) {
        this . action = action;
      }
      /// <summary>
      /// Applies the sender first, then wraps the resulting one-argument function so that it
      /// accepts ExecutedRoutedEventArgs.
      /// </summary>
      public override FSharpFunc < ExecutedRoutedEventArgs , Unit > Invoke ( Object sender ) {
        FSharpFunc < RoutedEventArgs , Unit > handler = this . action . Invoke ( sender ) ;
        return new ScrollUpArgsAdapter ( handler );
      }
    }
    [ Serializable () ]
    [ StructLayout ( LayoutKind . Auto , CharSet = CharSet . Auto ) ]
    [ SpecialName ]
    [ CompilationMapping ( SourceConstructFlags . Closure ) ]
    internal sealed class ScrollUpHandler {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor @this;
      /// <summary>
      /// The net effect is editor.scroll(Up, sender, e). A new chain of function objects is built
      /// on every command execution.
      /// </summary>
      internal void Invoke ( Object sender , ExecutedRoutedEventArgs e ) {
        FastSyntaxEditor editor = this . @this;
        FSharpFunc < VerticalDirection , FSharpFunc < Object , FSharpFunc < RoutedEventArgs , Unit >>> action = new ScrollUpAction ( editor );
        VerticalDirection direction = VerticalDirection . Up;
        FSharpFunc < Object , FSharpFunc < RoutedEventArgs , Unit >> scroll = action . Invoke ( direction ) ;
        // InvokeFast applies both sender and e in one call through the curried sender adapter.
        FSharpFunc < Object , ExecutedRoutedEventArgs > . InvokeFast < Unit > ( new ScrollUpSenderAdapter ( scroll ) , sender , e );
      }
    }
    [ Serializable ]
    internal class ScrollDownAction : OptimizedClosures . FSharpFunc < VerticalDirection , Object , RoutedEventArgs , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor editor;
      internal ScrollDownAction ( FastSyntaxEditor editor ) {
        this . editor = editor;
      }
      public override Unit Invoke ( VerticalDirection direction , Object sender , RoutedEventArgs args ) {
        this . editor . scroll < Object > ( direction , sender , args ) ;
        return null;
      }
    }
    [ Serializable () ]
    internal class ScrollDownArgsAdapter : FSharpFunc < ExecutedRoutedEventArgs , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < RoutedEventArgs , Unit > action;
      internal ScrollDownArgsAdapter ( FSharpFunc < RoutedEventArgs , Unit > action ) {
        this . action = action;
      }
      public override Unit Invoke ( ExecutedRoutedEventArgs args ) {
        return this . action . Invoke ( args ) ;
      }
    }
    [ Serializable () ]
    internal class ScrollDownSenderAdapter : FSharpFunc < Object , FSharpFunc < ExecutedRoutedEventArgs , Unit >> {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < Object , FSharpFunc < RoutedEventArgs , Unit >> action;
      internal ScrollDownSenderAdapter ( FSharpFunc < Object , FSharpFunc < RoutedEventArgs , Unit >> action ) {
        this . action = action;
      }
      public override FSharpFunc < ExecutedRoutedEventArgs , Unit > Invoke ( Object sender ) {
        FSharpFunc < RoutedEventArgs , Unit > handler = this . action . Invoke ( sender ) ;
        return new ScrollDownArgsAdapter ( handler );
      }
    }
    [ Serializable () ]
    [ StructLayout ( LayoutKind . Auto , CharSet = CharSet . Auto ) ]
    [ SpecialName ]
    [ CompilationMapping ( SourceConstructFlags . Closure ) ]
    internal sealed class ScrollDownHandler {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor @this;
      /// <summary>
      /// The same chain as ScrollUpHandler, with the fixed direction Down, so the net effect is
      /// editor.scroll(Down, sender, e).
      /// </summary>
      internal void Invoke ( Object sender , ExecutedRoutedEventArgs e ) {
        FastSyntaxEditor editor = this . @this;
        FSharpFunc < VerticalDirection , FSharpFunc < Object , FSharpFunc < RoutedEventArgs , Unit >>> action = new ScrollDownAction ( editor );
        VerticalDirection direction = VerticalDirection . Down;
        FSharpFunc < Object , FSharpFunc < RoutedEventArgs , Unit >> scroll = action . Invoke ( direction ) ;
        FSharpFunc < Object , ExecutedRoutedEventArgs > . InvokeFast < Unit > ( new ScrollDownSenderAdapter ( scroll ) , sender , e );
      }
    }
    [ Serializable () ]
    internal class LanguageChangedSubscriber : FSharpFunc < EventHandler < EditorDocumentLanguageChangedEventArgs > , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor eventTarget;
      internal LanguageChangedSubscriber ( FastSyntaxEditor eventTarget ) {
        this . eventTarget = eventTarget;
      }
      /// <summary>
      /// Adds the handler to DocumentLanguageChanged. Removing it later through
      /// LanguageChangedUnsubscriber needs the same delegate instance.
      /// </summary>
      public override Unit Invoke ( EventHandler < EditorDocumentLanguageChangedEventArgs > eventDelegate ) {
        this . eventTarget . DocumentLanguageChanged += eventDelegate;
        return null;
      }
    }
    [ Serializable () ]
    internal class LanguageChangedUnsubscriber : FSharpFunc < EventHandler < EditorDocumentLanguageChangedEventArgs > , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor eventTarget;
      internal LanguageChangedUnsubscriber ( FastSyntaxEditor eventTarget ) {
        this . eventTarget = eventTarget;
      }
      public override Unit Invoke ( EventHandler < EditorDocumentLanguageChangedEventArgs > eventDelegate ) {
        // Delegate removal matches on the delegate's target and method. A handler from a separate
        // LanguageChangedHandlerFactory call has a different invoker target and so is not removed
        // here.
        this . eventTarget . DocumentLanguageChanged -= eventDelegate;
        return null;
      }
    }
    [ Serializable () ]
    [ StructLayout ( LayoutKind . Auto , CharSet = CharSet . Auto ) ]
    [ SpecialName ]
    [ CompilationMapping ( SourceConstructFlags . Closure ) ]
    internal sealed class LanguageChangedInvoker {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < Object , FSharpFunc < EditorDocumentLanguageChangedEventArgs , Unit >> callback;
      public LanguageChangedInvoker ( FSharpFunc < Object , FSharpFunc < EditorDocumentLanguageChangedEventArgs , Unit >> callback ) {
        this . callback = callback;
      }
      /// <summary>
      /// Adapts the .NET event signature to the curried F# callback by passing sender and e
      /// together.
      /// </summary>
      internal void Invoke ( Object sender , EditorDocumentLanguageChangedEventArgs e ) {
        FSharpFunc < Object , EditorDocumentLanguageChangedEventArgs > . InvokeFast < Unit > ( callback , sender , e ) ;
      }
    }
    [ Serializable ]
    internal class LanguageChangedHandlerFactory : FSharpFunc < FSharpFunc < Object , FSharpFunc < EditorDocumentLanguageChangedEventArgs , Unit >> , EventHandler < EditorDocumentLanguageChangedEventArgs >> {
      internal LanguageChangedHandlerFactory ( ) {
      }
      /// <summary>
      /// Every call wraps the callback in a new invoker, so two calls with the same callback
      /// produce unequal delegates.
      /// </summary>
      public override EventHandler < EditorDocumentLanguageChangedEventArgs > Invoke ( FSharpFunc < Object , FSharpFunc < EditorDocumentLanguageChangedEventArgs , Unit >> callback ) {
        return new EventHandler < EditorDocumentLanguageChangedEventArgs > ( new LanguageChangedInvoker ( callback ) . Invoke );
      }
    }
    [ Serializable ]
    internal class LanguageChangedNotifier : FSharpFunc < EditorDocumentLanguageChangedEventArgs , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public EditorPane @this;
      /// <summary>
      /// The event arguments are ignored. notifyLexer receives whatever document the pane's editor
      /// holds when the event fires.
      /// </summary>
      public override Unit Invoke ( EditorDocumentLanguageChangedEventArgs e ) {
        IEditorDocument doc = this . @this . editor . Document;
        this . @this . notifyLexer ( doc ) ;
        return null;
      }
    }
    [ Serializable ]
    internal class LexerNotifier : FSharpFunc < IEditorDocument , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public EditorPane pane;
      internal LexerNotifier ( EditorPane pane ) {
        this . pane = pane;
      }
      /// <summary>
      /// Unlike LanguageChangedNotifier, this passes on the document it is given instead of reading
      /// the pane's current one.
      /// </summary>
      public override Unit Invoke ( IEditorDocument document ) {
        pane . notifyLexer ( document ) ;
        return null;
      }
    }
    [ Serializable () ]
    internal partial class ErrorRangeMapper : FSharpFunc < TErrorInfo , FSharpOption < Tuple < TextSnapshotRange , IClassificationType , string >>> {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpEditorPane @this;
      internal ErrorRangeMapper ( FSharpEditorPane @this ) {
        this . @this = @this;
      }
      /// <summary>
      /// Returns Some (range, classification, message) for an error, or None if any step throws, so
      /// that ArrayModule.Choose drops that error. A negative line or column is raised to 0. For
      /// example, startLine −1 with startColumn 4 becomes position (0, 4), and both positions are
      /// turned into offsets on the current snapshot.
      /// </summary>
      public override FSharpOption < Tuple < TextSnapshotRange , IClassificationType , string >> Invoke ( TErrorInfo error ) {
        FSharpOption < Tuple < TextSnapshotRange , IClassificationType , string >> v;
        try {
          TextPosition startPosition = new TextPosition ( error . startLine < 0 ? 0 : error . startLine , error . startColumn < 0 ? 0 : error . startColumn );
          int startOffset = this . @this . editor . Document . CurrentSnapshot . PositionToOffset ( startPosition );
          TextPosition endPosition = new TextPosition ( error . endLine < 0 ? 0 : error . endLine , error . endColumn < 0 ? 0 : error . endColumn );
          int endOffset = this . @this . editor . Document . CurrentSnapshot . PositionToOffset ( endPosition );
          TextRange textRange = new TextRange ( startOffset , endOffset );
          // The range is tied to the snapshot current at this call, not to the snapshot that was
          // checked.
          TextSnapshotRange range = new TextSnapshotRange ( this . @this . editor . Document . CurrentSnapshot , textRange );
          // Every severity other than TSeverity.Error is shown as a warning.
          IClassificationType classification = error . severity == TSeverity . Error ? ClassificationTypes . CompilerError : ClassificationTypes . Warning;
          v = FSharpOption < Tuple < TextSnapshotRange , IClassificationType , string >> . Some ( new Tuple < TextSnapshotRange , IClassificationType , string > ( range , classification , error . message ) );
        }
        catch ( Exception ) {
          v = null;
        }
        return v;
      }
    }
    [ Serializable ]
    internal partial class ErrorRangeApplier : FSharpFunc < FSharpSyntaxLanguage , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpEditorPane @this;
      public Tuple < TextSnapshotRange , IClassificationType , string > [ ] errors;
      internal ErrorRangeApplier ( FSharpEditorPane @this , Tuple < TextSnapshotRange , IClassificationType , string > [ ] errors ) {
        this . @this = @this;
        this . errors = errors;
      }
      /// <summary>
      /// The same error array goes to both the squiggle tagger and the quick-info provider, so both
      /// work from one set of ranges. The cast requires the editor's document to implement
      /// ICodeDocument.
      /// </summary>
      public override Unit Invoke ( FSharpSyntaxLanguage language ) {
        language . SquiggleTagger ( ( ICodeDocument ) this . @this . editor . Document ) . SetCurrentErrorRanges ( this . errors ) ;
        language . QuickInfoProvider . SetCurrentErrorRanges ( this . errors ) ;
        return null;
      }
    }
    [ Serializable ]
    internal partial class ErrorRangeUpdater : FSharpFunc < Unit , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpEditorPane @this;
      public FSharpDocument doc;
      internal ErrorRangeUpdater ( FSharpEditorPane @this , FSharpDocument doc ) {
        this . @this = @this;
        this . doc = doc;
      }
      public override Unit Invoke ( Unit unitVar ) {
        // Choose keeps only the Some results, in the order of doc.Errors. Errors whose mapping
        // threw are absent from the array.
        Tuple < TextSnapshotRange , IClassificationType , string > [ ] errors = ArrayModule . Choose < TErrorInfo , Tuple < TextSnapshotRange , IClassificationType , string > > ( new ErrorRangeMapper ( this . @this ) , this . doc . Errors );
        // If languageO is None, the mapped ranges are computed but applied nowhere.
        OptionModule . Iterate < FSharpSyntaxLanguage > ( new ErrorRangeApplier ( this . @this , errors ) , this . @this . languageO );
        return null;
      }
    }
    [ Serializable ]
    internal class DocumentCheckedHandler : FSharpFunc < FSharpDocument , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpEditorPane @this;
      public override Unit Invoke ( FSharpDocument doc ) {
        // Reading the snapshot and applying the ranges both happen inside the function passed to
        // Dispatcher.invoke, not directly in this handler.
        Dispatcher . invoke ( new ErrorRangeUpdater ( this . @this , doc ) );
        return null;
      }
    }
    [ Serializable () ]
    internal class TextChangedSubscriber : FSharpFunc < EventHandler < EditorSnapshotChangedEventArgs > , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor eventTarget;
      internal TextChangedSubscriber ( FastSyntaxEditor eventTarget ) {
        this . eventTarget = eventTarget;
      }
      /// <summary>
      /// Adds the handler to DocumentTextChanged. Removing it needs the same delegate instance
      /// produced by TextChangedHandlerFactory.
      /// </summary>
      public override Unit Invoke ( EventHandler < EditorSnapshotChangedEventArgs > eventDelegate ) {
        this . eventTarget . DocumentTextChanged += eventDelegate;
        return null;
      }
    }
    [ Serializable () ]
    internal class TextChangedUnsubscriber : FSharpFunc < EventHandler < EditorSnapshotChangedEventArgs > , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FastSyntaxEditor eventTarget;
      internal TextChangedUnsubscriber ( FastSyntaxEditor eventTarget ) {
        this . eventTarget = eventTarget;
      }
      public override Unit Invoke ( EventHandler < EditorSnapshotChangedEventArgs > eventDelegate ) {
        this . eventTarget . DocumentTextChanged -= eventDelegate;
        return null;
      }
    }
    [ Serializable () ]
    [ StructLayout ( LayoutKind . Auto , CharSet = CharSet . Auto ) ]
    [ SpecialName ]
    [ CompilationMapping ( SourceConstructFlags . Closure ) ]
    internal sealed class TextChangedInvoker {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < Object , FSharpFunc < EditorSnapshotChangedEventArgs , Unit >> callback;
      public TextChangedInvoker ( FSharpFunc < Object , FSharpFunc < EditorSnapshotChangedEventArgs , Unit >> callback ) {
        this . callback = callback;
      }
      /// <summary>
      /// Forwards the event's sender and arguments to the curried F# callback in one InvokeFast
      /// call.
      /// </summary>
      internal void Invoke ( Object sender , EditorSnapshotChangedEventArgs e ) {
        FSharpFunc < Object , EditorSnapshotChangedEventArgs > . InvokeFast < Unit > ( callback , sender , e ) ;
      }
    }
    [ Serializable ]
    internal class TextChangedHandlerFactory : FSharpFunc < FSharpFunc < Object , FSharpFunc < EditorSnapshotChangedEventArgs , Unit >> , EventHandler < EditorSnapshotChangedEventArgs >> {
      internal TextChangedHandlerFactory ( ) {
      }
      public override EventHandler < EditorSnapshotChangedEventArgs > Invoke ( FSharpFunc < Object , FSharpFunc < EditorSnapshotChangedEventArgs , Unit >> callback ) {
        return new EventHandler < EditorSnapshotChangedEventArgs > ( new TextChangedInvoker ( callback ) . Invoke );
      }
    }
    [ Serializable ]
    internal class SourceUpdater : FSharpFunc < EditorSnapshotChangedEventArgs , Unit > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpEditorPane @this;
      /// <summary>
      /// The event arguments are ignored. After every text change, the whole current snapshot text
      /// is copied into fsharpDocument.Source, so the cost grows with the document's size.
      /// </summary>
      public override Unit Invoke ( EditorSnapshotChangedEventArgs e ) {
        string source = this . @this . editor . Document . CurrentSnapshot . Text;
        this . @this . fsharpDocument . Source = source;
        return null;
      }
    }
    [ Serializable ]
    internal class BaseMenuItemsFactory : FSharpFunc < Unit , IEnumerable < UIElement >> {
      internal BaseMenuItemsFactory ( ) {
      }
      /// <summary>
      /// A deferred call: the base menu items are generated only when this function is invoked, and
      /// again on each invocation.
      /// </summary>
      public override IEnumerable < UIElement > Invoke ( Unit unitVar ) {
        return EditorMenus . genBaseMenuItems ();
      }
    }
    [ Serializable ]
    internal class NonFrameworkReferenceFilter : FSharpFunc < string , bool > {
      internal NonFrameworkReferenceFilter ( ) {
      }
      /// <summary>
      /// A case-sensitive substring test, so any path containing "FSharp.Core" or "mscorlib"
      /// anywhere is dropped. For example, "lib/FSharp.Core.dll" and "MyFSharp.CoreExtras.dll" are
      /// both rejected, while "lib/A.dll" is kept.
      /// </summary>
      public override bool Invoke ( string x ) {
        bool isFramework = x . Contains ( "FSharp.Core" ) || x . Contains ( "mscorlib" );
        return ! isFramework;
      }
    }
    [ Serializable ]
    internal class ReferenceArgumentFormatter : FSharpFunc < string , string > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < string , string > format;
      internal ReferenceArgumentFormatter ( FSharpFunc < string , string > format ) {
        this . format = format;
      }
      /// <summary>
      /// Forwards to the formatter built from "-r:%s", so "lib/A.dll" becomes "-r:lib/A.dll".
      /// </summary>
      public override string Invoke ( string value ) {
        return this . format . Invoke ( value ) ;
      }
    }
    [ Serializable ]
    internal class IncludeArgumentFormatter : FSharpFunc < string , string > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < string , string > format;
      internal IncludeArgumentFormatter ( FSharpFunc < string , string > format ) {
        this . format = format;
      }
      /// <summary>
      /// Forwards to the formatter built from "-I:%s" for each include directory.
      /// </summary>
      public override string Invoke ( string value ) {
        return this . format . Invoke ( value ) ;
      }
    }
    [ Serializable ]
    internal class DefineArgumentFormatter : FSharpFunc < string , string > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < string , string > format;
      internal DefineArgumentFormatter ( FSharpFunc < string , string > format ) {
        this . format = format;
      }
      /// <summary>
      /// Forwards to the formatter built from "--define:%s" for each define.
      /// </summary>
      public override string Invoke ( string value ) {
        return this . format . Invoke ( value ) ;
      }
    }
    [ Serializable () ]
    [ StructLayout ( LayoutKind . Auto , CharSet = CharSet . Auto ) ]
    [ SpecialName ]
    [ CompilationMapping ( SourceConstructFlags . Closure ) ]
    internal sealed class CompilerArguments : GeneratedSequenceBase < string > {
      /// <summary>
      /// Inputs copied into every fresh enumeration. The fields after these hold only
      /// per-enumeration state.
      /// </summary>
      public string [ ] references;
      public string [ ] dirs;
      public string [ ] defines;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < string , string > mapping;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public string [ ] source;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public string [ ] includeDirs;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public string referenceArgument;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public IEnumerator < string > referenceEnumerator;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public string includeArgument;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public IEnumerator < string > includeEnumerator;
      /// <summary>
      /// Resume state: 0 start, 1 after "--noframework", 2 reference enumerator created, 3 a
      /// reference was yielded, 4 include enumerator created, 5 an include was yielded, 6 the fixed
      /// include was yielded, 7 the defines were handed over, 8 finished.
      /// </summary>
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public int pc;
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public string current;
      public CompilerArguments ( string [ ] references , string [ ] dirs , string [ ] defines , FSharpFunc < string , string > mapping , string [ ] source , string [ ] includeDirs , string referenceArgument , IEnumerator < string > referenceEnumerator , string includeArgument , IEnumerator < string > includeEnumerator , int pc , string current ) {
        this . references = references;
        this . dirs = dirs;
        this . defines = defines;
        this . mapping = mapping;
        this . source = source;
        this . includeDirs = includeDirs;
        this . referenceArgument = referenceArgument;
        this . referenceEnumerator = referenceEnumerator;
        this . includeArgument = includeArgument;
        this . includeEnumerator = includeEnumerator;
        this . pc = pc;
        this . current = current;
      }
      /// <summary>
      /// Yields "--noframework", then "-r:" for each non-framework reference, then "-I:" for each
      /// dir, then "-I:C:\\", then "--define:" for each define. For references [FSharp.Core.dll;
      /// A.dll], dirs [d] and defines [DEBUG], the output is "--noframework", "-r:A.dll", "-I:d",
      /// "-I:C:\\", "--define:DEBUG". It returns 1 to yield current, 2 to hand over a nested
      /// sequence and 0 to stop.
      /// </summary>
      public override int GenerateNext ( ref IEnumerable < string > next ) {
        int entry = this . pc;
        switch ( entry ) {
        case 1: {
          // References are filtered and formatted eagerly into an array when the second element is
          // requested.
          string [ ] refs = ArrayModule . Filter < string > ( new NonFrameworkReferenceFilter ( ) , this . references ) ;
          FSharpFunc < string , string > referenceFormat = new ReferenceArgumentFormatter ( ExtraTopLevelOperators . PrintFormatToString < FSharpFunc < string , string > > ( new PrintfFormat < FSharpFunc < string , string > , Unit , string , string , string > ( "-r:%s" ) ) );
          this . referenceEnumerator = ( ( IEnumerable < string > ) ArrayModule . Map < string , string > ( referenceFormat , refs ) ) . GetEnumerator ();
          this . pc = 2;
          break;
        }
        case 2:
        case 4:
          break;
        case 3:
          // Resuming after a reference was yielded clears it and falls through to the next
          // MoveNext below.
          this . referenceArgument = null;
          break;
        case 5:
          this . includeArgument = null;
          break;
        case 6: {
          this . pc = 7;
          FSharpFunc < string , string > defineFormat = new DefineArgumentFormatter ( ExtraTopLevelOperators . PrintFormatToString < FSharpFunc < string , string > > ( new PrintfFormat < FSharpFunc < string , string > , Unit , string , string , string > ( "--define:%s" ) ) );
          // Returning 2 with next set makes the base class yield the mapped define array element
          // by element before calling GenerateNext again in state 7. An empty defines array yields
          // nothing there.
          next = ArrayModule . Map < string , string > ( defineFormat , this . defines );
          return 2;
        }
        case 7:
          this . pc = 8;
          this . current = null;
          return 0;
        case 8:
          this . current = null;
          return 0;
        default:
          this . pc = 1;
          // State 0 falls to the default branch, so the first element of every enumeration is
          // "--noframework".
          this . current = "--noframework";
          return 1;
        }
        if ( entry == 1 || entry == 3 ) {
          if ( this . referenceEnumerator . MoveNext () ) {
            this . referenceArgument = this . referenceEnumerator . Current;
            this . pc = 3;
            this . current = this . referenceArgument;
            return 1;
          }
        }
        if ( entry <= 3 ) {
          // The state is set to 8 before disposing, so a Dispose that throws leaves the sequence
          // marked finished rather than able to resume.
          this . pc = 8;
          LanguagePrimitives . IntrinsicFunctions . Dispose < IEnumerator < string > > ( this . referenceEnumerator );
          this . referenceEnumerator = null;
          this . includeDirs = this . dirs;
          this . mapping = new IncludeArgumentFormatter ( ExtraTopLevelOperators . PrintFormatToString < FSharpFunc < string , string > > ( new PrintfFormat < FSharpFunc < string , string > , Unit , string , string , string > ( "-I:%s" ) ) );
          this . source = this . includeDirs;
          // Unlike the references, the include dirs are mapped lazily by SeqModule.Map as the
          // enumerator advances.
          this . includeEnumerator = SeqModule . Map < string , string > ( this . mapping , this . source ) . GetEnumerator ();
          this . pc = 4;
        }
        if ( entry != 4 ) {
          if ( this . includeEnumerator . MoveNext () ) {
            this . includeArgument = this . includeEnumerator . Current;
            this . pc = 5;
            this . current = this . includeArgument;
            return 1;
          }
        }
        // Reached once the include enumerator is exhausted. The include state is released before
        // the fixed include argument is yielded.
        this . pc = 8;
        LanguagePrimitives . IntrinsicFunctions . Dispose < IEnumerator < string > > ( this . includeEnumerator );
        this . includeEnumerator = null;
        this . source = null;
        this . mapping = null;
        this . includeDirs = null;
        this . pc = 6;
        this . current = "-I:C:\\";
        return 1;
      }
      /// <summary>
      /// Disposes whichever enumerator the current state keeps alive: references in states 2–3,
      /// includes in 4–5. It loops until the state is 8 and rethrows the last exception caught.
      /// </summary>
      public override void Close () {
        Exception ex = null;
        while ( this . pc != 8 ) {
          try {
            switch ( this . pc ) {
            case 2:
            case 3:
              this . pc = 8;
              LanguagePrimitives . IntrinsicFunctions . Dispose < IEnumerator < string > > ( this . referenceEnumerator );
              break;
            case 4:
            case 5:
              this . pc = 8;
              LanguagePrimitives . IntrinsicFunctions . Dispose < IEnumerator < string > > ( this . includeEnumerator );
              break;
            }
            this . pc = 8;
            this . current = null;
          }
          catch ( Exception exception ) {
            ex = exception;
          }
        }
        if ( ex != null ) {
          throw ex;
        }
      }
      /// <summary>
      /// True only while a reference or include enumerator is live.
      /// </summary>
      public override bool CheckClose {
        get {
          switch ( this . pc ) {
          case 2:
          case 3:
          case 4:
          case 5:
            return true;
          default:
            return false;
          }
        }
      }
      [ DebuggerNonUserCode ]
      public override string LastGenerated {
        get {
          return this . current;
        }
      }
      [ DebuggerNonUserCode ]
      public override IEnumerator < string > GetFreshEnumerator () {
        return new CompilerArguments ( this . references , this . dirs , this . defines , null , null , null , null , null , null , null , 0 , null );
      }
    }
    [ Serializable () ]
    internal class FormatterSecondArgument : FSharpFunc < string , string > {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < string , string > format;
      internal FormatterSecondArgument ( FSharpFunc < string , string > format ) {
        this . format = format;
      }
      public override string Invoke ( string second ) {
        return this . format . Invoke ( second ) ;
      }
    }
    [ Serializable () ]
    internal class FormatterFirstArgument : FSharpFunc < string , FSharpFunc < string , string >> {
      [ DebuggerBrowsable ( DebuggerBrowsableState . Never ) ]
      public FSharpFunc < string , FSharpFunc < string , string >> format;
      internal FormatterFirstArgument ( FSharpFunc < string , FSharpFunc < string , string >> format ) {
        this . format = format;
      }
      /// <summary>
      /// Applies the first argument of a two-argument curried formatter and wraps the remaining
      /// one-argument function, so the second string completes the result.
      /// </summary>
      public override FSharpFunc < string , string > Invoke ( string first ) {
        FSharpFunc < string , string > rest = this . format . Invoke ( first ) ;
        return new FormatterSecondArgument ( rest );
      }
    }
    [ Serializable () ]
    internal class LanguageSetter : FSharpFunc < FSharpSyntaxLanguage , Unit > {
      public FSharpEditorPane @this;
      /// <summary>
      /// Casts the editor's document to ICodeDocument, which throws InvalidCastException if the
      /// document does not implement it, and replaces its language with the one given.
      /// </summary>
      public override Unit Invoke ( FSharpSyntaxLanguage lang ) {
        ( ( ICodeDocument ) this . @this . editor . Document ) . Language = lang;
        return null;
      }
    }
  }
}
