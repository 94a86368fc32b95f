/*
 * Builds the REPL window: a CodeEditor under a menu bar, wired to open, save, compile, edit, run
 * and language commands. createWindow creates one set of dialogs and small F# function objects
 * that share the window, the editor and the static Model.filename, then passes them to
 * registerGlobalCommand and subscribes ExitOnClosed to the window's Closed event. Open and Save As
 * set Model.filename and the title, and Save writes to that file or falls back to Save As while it
 * is unset. runEmbeddedWindow shows the same window on a background STA thread through RunWindow,
 * which creates an Application only when the process has none.
 */
namespace Garviro.IDE.REPL
{

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;

/// <summary>
/// Module of closures: createWindow builds the window, and each nested class is one captured
/// function that it or runEmbeddedWindow passes on.
/// </summary>
[global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Module)]
public static class Main
{
  /// <summary>
  /// WPF windows need an STA thread with a dispatcher, and both paths in RunWindow call this method
  /// on the STA thread that runEmbeddedWindow starts.
  /// </summary>
  [STAThread]
  public static Window createWindow()
  {
    Window window = new Window();
    window.Title = "Garviro REPL";
    window.AllowDrop = true;

    // The same array goes to the constructor and to References, so both see one reference list.
    string[] references = new string[] { "C:\\Windows\\Microsoft.NET\\Framework\\v4.0.30319\\System.ServiceModel.dll" };

    CodeEditor model = new CodeEditor(references, new string[0], true);
    model.Language = Garviro.IDE.UI.Model.Language.FSharp;
    model.References = references;
    model.SlowText = "for x in 0..100 do printfn \"%i\" x";

    string sourceFilter = "All files (*.*)|*.*|F# (*.fsx)|*.fsx|C# (*.cs)|*.cs|VB (*.vb)|*.vb";

    string compileDllFilter = "All files (*.*)|*.*|DLL (*.dll)|*.dll";

    string compileExeFilter = "All files (*.*)|*.*|Exe (*.exe)|*.exe";

    // Shared by every compile command; Compile resets Filter and DefaultExt before each
    // ShowDialog, so these first values are always overwritten.
    Microsoft.Win32.SaveFileDialog compileFileDialog = new Microsoft.Win32.SaveFileDialog();
    compileFileDialog.DefaultExt = ".dll";
    compileFileDialog.Filter = compileDllFilter;

    // Created once and reused by each Save As, and openDialog by each Open, so the same dialog
    // objects serve every call.
    Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
    saveFileDialog.DefaultExt = ".fsx";
    saveFileDialog.Filter = sourceFilter;

    Microsoft.Win32.OpenFileDialog openDialog = new Microsoft.Win32.OpenFileDialog();
    openDialog.DefaultExt = ".fsx";
    openDialog.Filter = sourceFilter;

    // Kept apart from openFile so a known path can be loaded without showing the dialog; openFile
    // shows the dialog and then calls this.
    FSharpFunc<string, Unit> openFilePath = new Main.OpenFilePath(window, model);

    FSharpFunc<Unit, Unit> openFile =
    new Main.OpenFile(openDialog, openFilePath);

    FSharpFunc<Unit, Unit> saveAs =
    new Main.SaveAs(window, model, saveFileDialog);

    // Save needs saveAs for the case where no file has been opened or saved yet.
    FSharpFunc<Unit, Unit> save =
    new Main.Save(model, saveAs);

    // Pairs of command and action; Close runs Exit, so the menu and Alt+F4 end the window the same
    // way as closing it.
    FSharpList<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>> commands =
    FSharpList<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>>.Cons(new Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>(ApplicationCommands.Open, openFile), FSharpList<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>>.Cons(new Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>(ApplicationCommands.Close, new Main.Exit()), FSharpList<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>>.Cons(new Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>(ApplicationCommands.Save, save), FSharpList<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>>.Cons(new Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>(ApplicationCommands.SaveAs, saveAs), FSharpList<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>>.Empty))));

    FSharpFunc<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>, Unit> bindCommand = new Main.BindCommand();

    // Registers each pair through BindCommand, with a handler that always allows the command.
    SeqModule.Iterate<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>>(bindCommand, commands);

    // F# may build any target, other languages only a library; for example, C# with CompileEXE is
    // disabled and CompileDLL is enabled.
    FSharpFunc<CompileTarget, bool> canCompile = new Main.CanCompile(model);

    FSharpFunc<CompileTarget, Unit> compile = new Main.Compile(model, compileDllFilter, compileExeFilter, compileFileDialog);

    // Three targets are bound here, while the Compile menu below lists only Library and
    // Executable, so CompileWinEXE has no menu entry.
    FSharpList<Tuple<RoutedUICommand, CompileTarget>> compileCommands = FSharpList<Tuple<RoutedUICommand, CompileTarget>>.Cons(new Tuple<RoutedUICommand, CompileTarget>(Garviro.IDE.UI.IDECommands.CompileDLL, CompileTarget.DLL), FSharpList<Tuple<RoutedUICommand, CompileTarget>>.Cons(new Tuple<RoutedUICommand, CompileTarget>(Garviro.IDE.UI.IDECommands.CompileEXE, CompileTarget.Exe), FSharpList<Tuple<RoutedUICommand, CompileTarget>>.Cons(new Tuple<RoutedUICommand, CompileTarget>(Garviro.IDE.UI.IDECommands.CompileWinEXE, CompileTarget.WinExe), FSharpList<Tuple<RoutedUICommand, CompileTarget>>.Empty)));

    FSharpFunc<Tuple<RoutedUICommand, CompileTarget>, Unit> bindCompile = new Main.BindCompile(canCompile, compile);

    SeqModule.Iterate<Tuple<RoutedUICommand, CompileTarget>>(bindCompile, compileCommands);

    // These gestures are added to the shared ApplicationCommands objects, not to this window.
    ApplicationCommands.Close.InputGestures.Add(new KeyGesture(Key.F4, ModifierKeys.Alt));
    ApplicationCommands.Save.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));

    FSharpList<MenuItem> fileItems =
    FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = ApplicationCommands.Open}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = ApplicationCommands.Save}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = ApplicationCommands.SaveAs, Header = "Save _As"}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = ApplicationCommands.Close}, FSharpList<MenuItem>.Empty))));
    MenuItem fileHeader = new MenuItem(){Header = "_File"};

    MenuItem fileMenu = Garviro.Utilities.XamlHelpers.addItems<MenuItem, MenuItem>(fileHeader, fileItems);

    FSharpList<MenuItem> editItems =
    FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = ActiproSoftware.Windows.Controls.SyntaxEditor.EditorCommands.Indent}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = ActiproSoftware.Windows.Controls.SyntaxEditor.EditorCommands.Outdent}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = ActiproSoftware.Windows.Controls.SyntaxEditor.EditorCommands.CommentLines}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = ActiproSoftware.Windows.Controls.SyntaxEditor.EditorCommands.UncommentLines}, FSharpList<MenuItem>.Empty))));
    MenuItem editHeader = new MenuItem(){Header = "_Edit"};

    MenuItem editMenu = Garviro.Utilities.XamlHelpers.addItems<MenuItem, MenuItem>(editHeader, editItems);

    FSharpList<MenuItem> runItems =
    FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = Garviro.IDE.UI.IDECommands.RunSelected, Header = "_Selected"}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = Garviro.IDE.UI.IDECommands.RunLine, Header = "_Line"}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = Garviro.IDE.UI.IDECommands.RunDocument, Header = "_Document"}, FSharpList<MenuItem>.Empty)));
    MenuItem runHeader = new MenuItem(){Header = "_Run"};

    MenuItem runMenu = Garviro.Utilities.XamlHelpers.addItems<MenuItem, MenuItem>(runHeader, runItems);

    // The Installer item is created disabled, and no binding for CompileInstaller is made in this
    // method.
    FSharpList<MenuItem> compileItems =
    FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = Garviro.IDE.UI.IDECommands.CompileDLL, Header = "_Library"}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = Garviro.IDE.UI.IDECommands.CompileEXE, Header = "_Executable"}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = Garviro.IDE.UI.IDECommands.CompileInstaller, IsEnabled = false, Header = "_Installer"}, FSharpList<MenuItem>.Empty)));
    MenuItem compileHeader = new MenuItem(){Header = "_Compile"};

    MenuItem compileMenu = Garviro.Utilities.XamlHelpers.addItems<MenuItem, MenuItem>(compileHeader, compileItems);

    // Every item sends SwitchLanguage, and they differ only in the Language value given as
    // CommandParameter.
    FSharpList<MenuItem> languageItems =
    FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = Garviro.IDE.UI.IDECommands.SwitchLanguage, CommandParameter = Garviro.IDE.UI.Model.Language.FSharp, Header = "_F#"}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = Garviro.IDE.UI.IDECommands.SwitchLanguage, CommandParameter = Garviro.IDE.UI.Model.Language.CSharp, Header = "_C#"}, FSharpList<MenuItem>.Cons(new MenuItem(){
      Command = Garviro.IDE.UI.IDECommands.SwitchLanguage, CommandParameter = Garviro.IDE.UI.Model.Language.VB, Header = "_Visual Basic"}, FSharpList<MenuItem>.Empty)));
    MenuItem languageHeader = new MenuItem(){Header = "_Language"};

    FSharpList<MenuItem> menuItems = FSharpList<MenuItem>.Cons(fileMenu, FSharpList<MenuItem>.Cons(editMenu, FSharpList<MenuItem>.Cons(runMenu, FSharpList<MenuItem>.Cons(compileMenu, FSharpList<MenuItem>.Cons(Garviro.Utilities.XamlHelpers.addItems<MenuItem, MenuItem>(languageHeader, languageItems), FSharpList<MenuItem>.Empty)))));

    Menu menu = Garviro.Utilities.XamlHelpers.addItems<Menu, MenuItem>(new Menu(), menuItems);

    // The menu stays in row 0 by default, and the editor's UI is placed in row 1.
    FSharpList<UIElement> children = FSharpList<UIElement>.Cons(menu, FSharpList<UIElement>.Cons(Garviro.Utilities.Grid.setRow<UIElement>(1, model.ui), FSharpList<UIElement>.Empty));

    // Rows are a fixed 22-pixel strip for the menu and a star row that takes the remaining height;
    // one star column spans the width.
    Grid grid = Garviro.Utilities.Grid.create(
    FSharpList<GridLength>.Cons(Garviro.Utilities.GridLength.Pixels(22), FSharpList<GridLength>.Cons(Garviro.Utilities.GridLength.Stars(1), FSharpList<GridLength>.Empty)),
    FSharpList<GridLength>.Cons(Garviro.Utilities.GridLength.Stars(1), FSharpList<GridLength>.Empty));

    Grid menuAndCode = Garviro.Utilities.XamlHelpers.addChildren<Grid, UIElement>(grid, children);

    // The add and remove wrappers attach and detach the handler on window.Closed,
    // CreateClosedHandler turns the F# callback into an EventHandler, and ExitOnClosed runs when
    // the window closes.
    CommonExtensions.AddToObservable<EventArgs>(RuntimeHelpers.CreateEvent<EventHandler, EventArgs>(new Main.AddClosedHandler(window), new Main.RemoveClosedHandler(window), new Main.CreateClosedHandler()), new Main.ExitOnClosed());

    window.Content = menuAndCode;

    // The window is already visible when returned; RunWindow then passes it to Application.Run or
    // shows it again.
    window.Show();

    return window;
  }

  /// <summary>
  /// Starts the window on its own thread; STA is set because WPF needs it, and IsBackground stops
  /// the thread from keeping the process alive.
  /// </summary>
  public static void runEmbeddedWindow()
  {
    FSharpFunc<Unit, Unit> run = new Main.RunWindow();

    Thread thread = new Thread(new ThreadStart(new Main.RunOnThread(run).Invoke));
    thread.SetApartmentState(ApartmentState.STA);
    thread.IsBackground = true;
    thread.Start();
  }

  /// <summary>
  /// Loads a file into the editor by path, with no dialog; OpenFile calls it after the user picks a
  /// file.
  /// </summary>
  [Serializable]
  internal class OpenFilePath : FSharpFunc<string, Unit>
  {
    public Window window;

    public CodeEditor model;

    internal OpenFilePath(Window window, CodeEditor model)
    {
      this.window = window;
      this.model = model;
    }

    /// <summary>
    /// Reads the file before it sets the shared current filename, the window title and the
    /// language, so a failed read changes none of them and a later Save keeps its old target.
    /// </summary>
    public override Unit Invoke(string filename)
    {
      string text = File.ReadAllText(filename);

      Model.filename = FSharpOption<string>.Some(filename);

      FSharpFunc<string, string> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Garviro REPL %s"));

      string name = Path.GetFileName(filename);

      window.Title = format.Invoke(name);

      // Lower-casing first makes "Demo.CS" give ".cs" and pick C#; ".fsx", any other extension or
      // none falls back to F#.
      string extension = Path.GetExtension(filename.ToLower());

      Garviro.IDE.UI.Model.Language language;
      if (string.Equals(extension, ".vb"))
      {
        language = Garviro.IDE.UI.Model.Language.VB;
      }
      else if (string.Equals(extension, ".cs"))
      {
        language = Garviro.IDE.UI.Model.Language.CSharp;
      }
      else
      {
        language = Garviro.IDE.UI.Model.Language.FSharp;
      }

      model.Language = language;

      // The text is assigned after Language has been set to match the file.
      model.Text = text;
      return null;
    }
  }

  /// <summary>
  /// Shows the shared open dialog and passes the chosen path on; a cancel does nothing.
  /// </summary>
  [Serializable]
  internal class OpenFile : FSharpFunc<Unit, Unit>
  {
    public Microsoft.Win32.OpenFileDialog openDialog;

    public FSharpFunc<string, Unit> openFilePath;

    internal OpenFile(Microsoft.Win32.OpenFileDialog openDialog, FSharpFunc<string, Unit> openFilePath)
    {
      this.openDialog = openDialog;
      this.openFilePath = openFilePath;
    }

    public override Unit Invoke(Unit unitVar0)
    {
      // ShowDialog returns a nullable bool, so both false and null count as a cancel.
      if (openDialog.ShowDialog() == true)
      {
        return openFilePath.Invoke(openDialog.FileName);
      }

      return null;
    }
  }

  /// <summary>
  /// Asks for a target, writes the editor text there and makes it the current file for later Save
  /// calls.
  /// </summary>
  [Serializable]
  internal class SaveAs : FSharpFunc<Unit, Unit>
  {
    public Window window;

    public CodeEditor model;

    public Microsoft.Win32.SaveFileDialog saveFileDialog;

    internal SaveAs(Window window, CodeEditor model, Microsoft.Win32.SaveFileDialog saveFileDialog)
    {
      this.window = window;
      this.model = model;
      this.saveFileDialog = saveFileDialog;
    }

    public override Unit Invoke(Unit unitVar0)
    {
      if (saveFileDialog.ShowDialog() == true)
      {
        string filename = saveFileDialog.FileName;

        // The write comes before Model.filename and the title change, so a failed write leaves the
        // previous target in place.
        File.WriteAllText(filename, model.Text);

        // Unlike opening, saving does not change the language, so saving F# code as ".cs" keeps
        // the F# setting.
        Model.filename = FSharpOption<string>.Some(filename);

        FSharpFunc<string, string> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Garviro REPL %s"));

        string name = Path.GetFileName(filename);

        window.Title = format.Invoke(name);

        return null;
      }

      return null;
    }
  }

  /// <summary>
  /// Writes to the current file, or asks for one the first time.
  /// </summary>
  [Serializable]
  internal class Save : FSharpFunc<Unit, Unit>
  {
    public CodeEditor model;

    public FSharpFunc<Unit, Unit> saveAs;

    internal Save(CodeEditor model, FSharpFunc<Unit, Unit> saveAs)
    {
      this.model = model;
      this.saveAs = saveAs;
    }

    public override Unit Invoke(Unit unitVar0)
    {
      FSharpOption<string> current = Model.filename;

      // An F# None option is null at runtime, so this is the "no file yet" case.
      if (current == null)
      {
        return saveAs.Invoke(null);
      }

      File.WriteAllText(current.Value, model.Text);
      return null;
    }
  }

  [Serializable]
  internal class Exit : FSharpFunc<Unit, Unit>
  {
    internal Exit()
    {
    }

    public override Unit Invoke(Unit unused)
    {
      // Closing through the menu or Alt+F4 ends the process, or an embedded window's thread, in
      // the same way as closing the window.
      return new Main.ExitOnClosed().Invoke(EventArgs.Empty);
    }
  }

  /// <summary>
  /// Enabling handler for plain commands; it only forwards the event args to canAlwaysExecute.
  /// </summary>
  [Serializable]
  internal class CanAlwaysExecute : FSharpFunc<CanExecuteRoutedEventArgs, Unit>
  {
    internal CanAlwaysExecute()
    {
    }

    public override Unit Invoke(CanExecuteRoutedEventArgs e)
    {
      Garviro.Utilities.WPF.canAlwaysExecute(e);
      return null;
    }
  }

  /// <summary>
  /// Run handler that forwards the stored action and the event args to execute.
  /// </summary>
  [Serializable]
  internal class ExecuteCommand : FSharpFunc<ExecutedRoutedEventArgs, Unit>
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<Unit, Unit> f;

    internal ExecuteCommand(FSharpFunc<Unit, Unit> f)
    {
      this.f = f;
    }

    public override Unit Invoke(ExecutedRoutedEventArgs e)
    {
      Garviro.Utilities.WPF.execute(f, e);
      return null;
    }
  }

  /// <summary>
  /// Takes one command and action pair and registers both handlers for that command.
  /// </summary>
  [Serializable]
  internal class BindCommand : FSharpFunc<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>, Unit>
  {
    internal BindCommand()
    {
    }

    public override Unit Invoke(Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>> tupledArg)
    {
      RoutedUICommand command = tupledArg.Item1;

      FSharpFunc<Unit, Unit> action = tupledArg.Item2;

      Main.CanAlwaysExecute canExecute = new Main.CanAlwaysExecute();

      Garviro.Utilities.WPF.registerGlobalCommand<RoutedUICommand>(command, canExecute, new Main.ExecuteCommand(action));
      return null;
    }
  }

  /// <summary>
  /// Decides, per target, whether a compile command is enabled in the current language.
  /// </summary>
  [Serializable]
  internal class CanCompile : FSharpFunc<CompileTarget, bool>
  {
    public CodeEditor model;

    internal CanCompile(CodeEditor model)
    {
      this.model = model;
    }

    public override bool Invoke(CompileTarget target)
    {
      // The language is read on each query, so switching language changes which compile commands
      // are enabled.
      if (model.Language.IsFSharp)
      {
        return true;
      }

      return target.IsDLL;
    }
  }

  /// <summary>
  /// Compiles the editor content for one target and writes the bytes to a file that the user
  /// chooses.
  /// </summary>
  [Serializable]
  internal class Compile : FSharpFunc<CompileTarget, Unit>
  {
    public CodeEditor model;

    public string compileDllFilter;

    public string compileExeFilter;

    public Microsoft.Win32.SaveFileDialog saveFileDialog;

    internal Compile(CodeEditor model, string compileDllFilter, string compileExeFilter, Microsoft.Win32.SaveFileDialog saveFileDialog)
    {
      this.model = model;
      this.compileDllFilter = compileDllFilter;
      this.compileExeFilter = compileExeFilter;
      this.saveFileDialog = saveFileDialog;
    }

    public override Unit Invoke(CompileTarget target)
    {
      // Exe and WinExe both take the exe filter and ".exe" extension; only DLL takes the dll ones.
      if (target.IsDLL)
      {
        saveFileDialog.Filter = compileDllFilter;
      }

      else
      {
        saveFileDialog.Filter = compileExeFilter;
      }

      if (target.IsDLL)
      {
        saveFileDialog.DefaultExt = ".dll";
      }

      else
      {
        saveFileDialog.DefaultExt = ".exe";
      }

      // Compilation runs only after a file is chosen, so a cancel skips it.
      if (saveFileDialog.ShowDialog() == true)
      {
        Garviro.Utilities.Utilities.Either<string[], byte[]> result = model.compile(target);

        // Right holds the compiled bytes and is written as is; any other result is treated as
        // Left, which holds the messages.
        if (result is Garviro.Utilities.Utilities.Either<string[], byte[]>.Right)
        {
          Garviro.Utilities.Utilities.Either<string[], byte[]>.Right right = (Garviro.Utilities.Utilities.Either<string[], byte[]>.Right) result;

          byte[] contents = right.item;

          File.WriteAllBytes(saveFileDialog.FileName, contents);
          return null;
        }

        Garviro.Utilities.Utilities.Either<string[], byte[]>.Left left = (Garviro.Utilities.Utilities.Either<string[], byte[]>.Left) result;

        string[] message = left.item;

        // The messages are joined with newlines, so ["a", "b"] shows as two lines; no file is
        // written in this case.
        MessageBox.Show(StringModule.Concat("\n", message));
        return null;
      }

      return null;
    }
  }

  /// <summary>
  /// Fixes one target so the enabled check can be called with no argument.
  /// </summary>
  [Serializable]
  internal class CanCompileTarget : FSharpFunc<Unit, bool>
  {
    public FSharpFunc<CompileTarget, bool> canCompile;

    public CompileTarget target;

    internal CanCompileTarget(FSharpFunc<CompileTarget, bool> canCompile, CompileTarget target)
    {
      this.canCompile = canCompile;
      this.target = target;
    }

    public override bool Invoke(Unit unused)
    {
      return canCompile.Invoke(target);
    }
  }

  /// <summary>
  /// Enabling handler that forwards the predicate and the event args to canExecute.
  /// </summary>
  [Serializable]
  internal class CanExecuteCommand : FSharpFunc<CanExecuteRoutedEventArgs, Unit>
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<Unit, bool> f;

    internal CanExecuteCommand(FSharpFunc<Unit, bool> f)
    {
      this.f = f;
    }

    public override Unit Invoke(CanExecuteRoutedEventArgs e)
    {
      Garviro.Utilities.WPF.canExecute(f, e);
      return null;
    }
  }

  /// <summary>
  /// Fixes one target so the compile action can be run as a plain no-argument action.
  /// </summary>
  [Serializable]
  internal class CompileTargetAction : FSharpFunc<Unit, Unit>
  {
    public FSharpFunc<CompileTarget, Unit> compile;

    public CompileTarget target;

    internal CompileTargetAction(FSharpFunc<CompileTarget, Unit> compile, CompileTarget target)
    {
      this.compile = compile;
      this.target = target;
    }

    public override Unit Invoke(Unit unused)
    {
      return compile.Invoke(target);
    }
  }

  /// <summary>
  /// Run handler for compile commands; it does the same as ExecuteCommand with a compile action.
  /// </summary>
  [Serializable]
  internal class ExecuteCompile : FSharpFunc<ExecutedRoutedEventArgs, Unit>
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<Unit, Unit> f;

    internal ExecuteCompile(FSharpFunc<Unit, Unit> f)
    {
      this.f = f;
    }

    public override Unit Invoke(ExecutedRoutedEventArgs e)
    {
      Garviro.Utilities.WPF.execute(f, e);
      return null;
    }
  }

  /// <summary>
  /// Takes one command and target pair and binds the command both to canCompile and to compile for
  /// that target.
  /// </summary>
  [Serializable]
  internal class BindCompile : FSharpFunc<Tuple<RoutedUICommand, CompileTarget>, Unit>
  {
    public FSharpFunc<CompileTarget, bool> canCompile;

    public FSharpFunc<CompileTarget, Unit> compile;

    internal BindCompile(FSharpFunc<CompileTarget, bool> canCompile, FSharpFunc<CompileTarget, Unit> compile)
    {
      this.canCompile = canCompile;
      this.compile = compile;
    }

    public override Unit Invoke(Tuple<RoutedUICommand, CompileTarget> tupledArg)
    {
      RoutedUICommand command = tupledArg.Item1;

      CompileTarget target = tupledArg.Item2;

      FSharpFunc<Unit, bool> canRun = new Main.CanCompileTarget(canCompile, target);

      Main.CanExecuteCommand canExecute = new Main.CanExecuteCommand(canRun);

      FSharpFunc<Unit, Unit> run = new Main.CompileTargetAction(compile, target);

      Main.ExecuteCompile execute = new Main.ExecuteCompile(run);

      Garviro.Utilities.WPF.registerGlobalCommand<RoutedUICommand>(command, canExecute, execute);
      return null;
    }
  }

  /// <summary>
  /// Adds a handler to the captured window's Closed event; it is the add half of the event built in
  /// createWindow.
  /// </summary>
  [Serializable]
  internal class AddClosedHandler : FSharpFunc<EventHandler, Unit>
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Window eventTarget;

    internal AddClosedHandler(Window eventTarget)
    {
      this.eventTarget = eventTarget;
    }

    public override Unit Invoke(EventHandler eventDelegate)
    {
      eventTarget.Closed += eventDelegate;
      return null;
    }
  }

  /// <summary>
  /// Remove half of the same event; it detaches the handler from Closed on the same window.
  /// </summary>
  [Serializable]
  internal class RemoveClosedHandler : FSharpFunc<EventHandler, Unit>
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Window eventTarget;

    internal RemoveClosedHandler(Window eventTarget)
    {
      this.eventTarget = eventTarget;
    }

    public override Unit Invoke(EventHandler eventDelegate)
    {
      eventTarget.Closed -= eventDelegate;
      return null;
    }
  }

  /// <summary>
  /// Adapts the curried F# callback to the (sender, e) shape that EventHandler needs; InvokeFast
  /// applies both arguments in one call.
  /// </summary>
  [Serializable]
  internal sealed class ClosedCallback
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

    public ClosedCallback(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
    {
      this.callback = callback;
    }

    internal void Invoke(object sender, EventArgs e)
    {
      FSharpFunc<object, EventArgs>.InvokeFast<Unit>(callback, sender, e);
    }
  }

  /// <summary>
  /// Wraps each callback in a new EventHandler so the F# event helper can attach it to Closed.
  /// </summary>
  [Serializable]
  internal class CreateClosedHandler : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler>
  {
    internal CreateClosedHandler()
    {
    }

    public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
    {
      return new EventHandler(new Main.ClosedCallback(callback).Invoke);
    }
  }

  /// <summary>
  /// Runs both when the window closes and from the Close command through Exit.
  /// </summary>
  [Serializable]
  internal class ExitOnClosed : FSharpFunc<EventArgs, Unit>
  {
    internal ExitOnClosed()
    {
    }

    public override Unit Invoke(EventArgs e)
    {
      // An embedded window runs on runEmbeddedWindow's background thread: closing it ends only
      // that thread's dispatcher, and the host goes on. The program's own window ends the process.
      if (Thread.CurrentThread.IsBackground)
        Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
      else
        Environment.Exit(0);
      return null;
    }
  }

  /// <summary>
  /// Creates a window and keeps the current thread running it, with two cases depending on whether
  /// an Application already exists.
  /// </summary>
  [Serializable]
  internal class RunWindow : FSharpFunc<Unit, Unit>
  {
    internal RunWindow()
    {
    }

    public override Unit Invoke(Unit unitVar0)
    {
      // With no Application in the process, this thread makes one and runs it with the window
      // until the application shuts down.
      if (Application.Current == null)
      {
        Application application = new Application();

        // Setting the dispatcher's context lets continuations on this thread return to its
        // dispatcher.
        DispatcherSynchronizationContext context = new DispatcherSynchronizationContext(application.Dispatcher);

        SynchronizationContext.SetSynchronizationContext(context);

        Window window = Main.createWindow();

        application.Run(window);

        return null;
      }

      // A host already owns the Application, so this thread runs only the window and its own
      // dispatcher.
      Window embeddedWindow = Main.createWindow();

      embeddedWindow.Show();
      // Blocks this thread and pumps its messages until its dispatcher is shut down, which
      // ExitOnClosed does when the window closes.
      Dispatcher.Run();
      return null;
    }
  }

  /// <summary>
  /// Adapts the F# function to ThreadStart, which takes no arguments, by passing unit as null.
  /// </summary>
  [Serializable]
  internal sealed class RunOnThread
  {
    public FSharpFunc<Unit, Unit> f;

    public RunOnThread(FSharpFunc<Unit, Unit> f)
    {
      this.f = f;
    }

    internal void Invoke()
    {
      f.Invoke(null);
    }
  }
}

}
