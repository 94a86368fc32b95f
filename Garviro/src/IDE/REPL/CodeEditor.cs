/*
 * Hosts a language-switchable code editor over an output console in a WPF grid, with a menu and
 * routed commands that send editor text to F# Interactive, switch language and compile the
 * document to a DLL. The constructor builds the UI and binds commands, subscribes the console to
 * the environment's output and error streams, sets the references (which reapplies the editor
 * options), and starts a session with runProcess. runProcess disposes the session held in
 * Model.lastProcess and puts a new text sender in Model.f, and execText later sends text through
 * it. The sender feeds either an in-process interpreter or a child fsi.exe with redirected
 * streams. compile sends C# and VB to compileCodeDom and F# to the source services compiler.
 * Program creates the window and runs the WPF application.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using Garviro.CC;
using Garviro.IDE.UI;
using Microsoft.Win32;
using System.CodeDom.Compiler;
namespace Garviro.IDE.REPL
{
    [global::System.SerializableAttribute]
    public partial class CodeEditor
    {
        /// <summary>
        /// Chosen in the constructor; runProcess reads it on every start or reset to decide between
        /// an in-process interpreter and a child fsi.exe.
        /// </summary>
        internal bool inProcessFSI;
        /// <summary>
        /// Passed unchanged to SetOptions each time toggleScript reapplies the editor options.
        /// </summary>
        internal string[] dirs;
        /// <summary>
        /// Reference cell holding this editor; compileDll calls compile through its contents.
        /// </summary>
        internal FSharpRef<global::Garviro.IDE.REPL.CodeEditor> @this;
        internal FSharpEditorPane fsharpEditorPane;
        internal global::System.Windows.Controls.TextBox console;
        internal global::System.CodeDom.Compiler.CodeDomProvider codeDomCSharp;
        internal global::System.CodeDom.Compiler.CodeDomProvider codeDomVB;
        /// <summary>
        /// Full path of fsi.exe in the folder of this assembly; runProcess starts it and also uses
        /// that folder as the working directory.
        /// </summary>
        internal string exePath;
        /// <summary>
        /// F# set, so duplicate references collapse and ToArray returns them in sorted order; the
        /// References setter only stores entries that pass isReference.
        /// </summary>
        internal FSharpSet<string> references;
        internal string name;
        internal global::System.Windows.Controls.Grid panel;
        /// <summary>
        /// Console row whose height the Language setter changes; it is kept so it can be found
        /// without searching the grid.
        /// </summary>
        internal global::System.Windows.Controls.RowDefinition bottomRow;
        /// <summary>
        /// Console height in pixels, recorded when the language leaves F#; None until that first
        /// happens.
        /// </summary>
        internal FSharpOption<double> lastHeight;
        /// <summary>
        /// Last mode given to toggleScript, so reloadOptions can reapply it; it starts false, which
        /// means the first reload defines COMPILED, matching the checked Compiled menu item.
        /// </summary>
        internal bool scriptToggled;
        /// <summary>
        /// Reused by compileDll for every DLL save; it defaults to the .dll extension.
        /// </summary>
        internal global::Microsoft.Win32.SaveFileDialog saveCompileDialog;
        internal global::System.Windows.Controls.Menu menu;
        /// <summary>
        /// Builds the editor panel (editor over console), its menu and the compilers, binds the
        /// IDE commands to the panel and starts F# Interactive, whose output goes to the console.
        /// </summary>
        public CodeEditor(string[] references, string[] directories, bool inProcess)
        {
            // The UI module's initialiser creates the IDE commands and the console style.
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Garviro.IDE.UI.EditorPaneClosures).TypeHandle);
            // Wraps this editor in the reference cell that compileDll reads.
            @this = new FSharpRef<CodeEditor>(this);
            inProcessFSI = inProcess;
            dirs = directories;
            exePath = Path.Combine(Path.GetDirectoryName(typeof(CodeEditor).Assembly.Location), "fsi.exe");
            // Forcing the lazy providers creates both compilers now rather than on first use.
            codeDomCSharp = LazyExtensions.Force<CodeDomProvider>(Compilers.csharp);
            codeDomVB = LazyExtensions.Force<CodeDomProvider>(Compilers.vb);
            // Starts empty; the References assignment at the end of the constructor fills it.
            this.references = Microsoft.FSharp.Collections.SetModule.Empty<string>();
            fsharpEditorPane = new FSharpEditorPane();
            console = new TextBox { Style = Resources.ConsoleStyle };
            saveCompileDialog = new SaveFileDialog { DefaultExt = ".dll", Filter = "DLL (*.dll)|*.dll" };

            // The console row collapses for C# and VB (see Language); the splitter resizes it.
            panel = new Grid { AllowDrop = true };
            // With the top row at three stars, the editor gets three parts of the free height and
            // the console one; e.g. 400 px free gives 300 and 100, leaving out the auto-sized
            // splitter row.
            bottomRow = new RowDefinition { Height = Garviro.Utilities.GridLength.Stars(1) };
            // Rows are added in order: row 0 editor, row 1 splitter, row 2 console.
            SeqModule.Iterate<RowDefinition>(new CodeEditorClosures.AddRowDefinition { owner = this }, new[] { new RowDefinition { Height = Garviro.Utilities.GridLength.Stars(3) }, new RowDefinition { Height = GridLength.Auto }, bottomRow });
            GridSplitter splitter = new GridSplitter { Height = 4, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
            // The editor pane has no row set, so it sits in row 0 by default.
            Garviro.Utilities.XamlHelpers.addChildren<Grid, UIElement>(panel, new UIElement[] { fsharpEditorPane, Garviro.Utilities.Grid.setRow<UIElement>(1, splitter), Garviro.Utilities.Grid.setRow<UIElement>(2, console) });
            panel.DragOver += new CodeEditorClosures.DragOverHandler().Invoke;
            // A dropped file is passed to the OpenFile closure bound to this editor.
            panel.Drop += new CodeEditorClosures.FileDropHandler(new CodeEditorClosures.OpenFile { owner = this }).Invoke;

            // Each menu command asks again whether it can run when the language or the selection
            // changes.
            FastSyntaxEditor editor = fsharpEditorPane.editor;
            // One event per menu command so each command can raise its own CanExecuteChanged.
            FSharpEvent<EventHandler, EventArgs> lineChanged = new FSharpEvent<EventHandler, EventArgs>(), textChanged = new FSharpEvent<EventHandler, EventArgs>(), selectionChanged = new FSharpEvent<EventHandler, EventArgs>(), scriptChanged = new FSharpEvent<EventHandler, EventArgs>(), referencesChanged = new FSharpEvent<EventHandler, EventArgs>();
            FSharpFunc<ActiproSoftware.Windows.Controls.SyntaxEditor.EditorDocumentLanguageChangedEventArgs, Unit>[] languageTriggers = { new CodeEditorClosures.LineCommandLanguageTrigger(lineChanged), new CodeEditorClosures.TextCommandLanguageTrigger(textChanged), new CodeEditorClosures.SelectionCommandLanguageTrigger(selectionChanged), new CodeEditorClosures.ScriptCommandLanguageTrigger(scriptChanged) };
            // A language change runs all four triggers with the same event arguments, so each
            // language-dependent command is queried again.
            editor.DocumentLanguageChanged += (sender, e) => ArrayModule.Iterate(FSharpFunc<FSharpFunc<ActiproSoftware.Windows.Controls.SyntaxEditor.EditorDocumentLanguageChangedEventArgs, Unit>, Unit>.FromConverter(trigger => trigger.Invoke(e)), languageTriggers);
            FSharpFunc<ActiproSoftware.Windows.Controls.SyntaxEditor.EditorViewSelectionEventArgs, Unit> selectionTrigger = new CodeEditorClosures.SelectionChangedTrigger(selectionChanged);
            // A selection change only raises the event of the Run Selected command.
            editor.ViewSelectionChanged += (sender, e) => selectionTrigger.Invoke(e);

            // Checked is compiled mode: a click flips IsChecked before the command reads it.
            MenuItem script = new MenuItem { Header = "_Compiled", IsCheckable = true, IsChecked = true, Command = new CodeEditorClosures.ToggleScriptCommand { owner = this, canExecuteChanged = scriptChanged } };
            // The item passes itself as the parameter so the command can read IsChecked after WPF
            // has flipped it.
            script.CommandParameter = script;
            MenuItem kill = new MenuItem { Header = "_Kill" };
            // A new KillFsiClick closure is created for each click; it holds only the owner.
            kill.Click += (sender, e) => new CodeEditorClosures.KillFsiClick { owner = this }.Invoke(e);
            MenuItem library = new MenuItem { Header = "_Library" };
            library.Click += (sender, e) => new CodeEditorClosures.CompileDllClick { owner = this }.Invoke(e);
            menu = Garviro.Utilities.XamlHelpers.addItems<Menu, MenuItem>(new Menu(), new[] {
                Garviro.Utilities.XamlHelpers.addItems<MenuItem, MenuItem>(new MenuItem { Header = "_Run" }, new[] {
                    new MenuItem { Header = "_Selected", Command = new CodeEditorClosures.ExecSelectionCommand { owner = this, editor = editor, canExecuteChanged = selectionChanged } },
                    new MenuItem { Header = "_Line", Command = new CodeEditorClosures.ExecLineCommand { owner = this, canExecuteChanged = lineChanged } },
                    new MenuItem { Header = "_Document", Command = new CodeEditorClosures.ExecTextCommand { owner = this, canExecuteChanged = textChanged } },
                    new MenuItem { Header = "Load R_eferences", Command = new CodeEditorClosures.LoadReferencesCommand { owner = this, canExecuteChanged = referencesChanged } },
                    script }),
                Garviro.Utilities.XamlHelpers.addItems<MenuItem, MenuItem>(new MenuItem { Header = "_Interactive" }, new[] { new MenuItem { Command = IDECommands.InterruptBuiltInFSI, CommandTarget = panel }, new MenuItem { Command = IDECommands.ResetBuiltInFSI, CommandTarget = panel }, kill }),
                Garviro.Utilities.XamlHelpers.addItems<MenuItem, MenuItem>(new MenuItem { Header = "_Compile" }, new[] { library }) });
            // Each (value, offset) pair goes through ToGreyArgb to form the five-part tuple that
            // toGradientStops takes; here the two stops sit at offsets 0 and 1.
            Tuple<int, int, int, int, double>[] stops = ArrayModule.Map<Tuple<int, double>, Tuple<int, int, int, int, double>>(new CodeEditorClosures.ToGreyArgb(), new[] { Tuple.Create(250, 0.0), Tuple.Create(215, 1.0) });
            // The brush runs between the fixed start and end points kept in the utilities module.
            menu.Background = new global::System.Windows.Media.LinearGradientBrush(Garviro.Utilities.WPF.toGradientStops(stops), new Point(Garviro.Utilities.LinearGradientBrush.startPoint.Item1, Garviro.Utilities.LinearGradientBrush.startPoint.Item2), new Point(Garviro.Utilities.LinearGradientBrush.endPoint.Item1, Garviro.Utilities.LinearGradientBrush.endPoint.Item2));

            // Bound on the panel, the commands work wherever it sits (a window or a task pane).
            FSharpFunc<Unit, Unit> resetFsi = FSharpFunc<Unit, Unit>.FromConverter(unit => new CodeEditorClosures.RunProcessClick { owner = this }.Invoke(null));
            // The F# unit value is represented as null, so the lambda returns null.
            FSharpFunc<Unit, Unit> interruptFsi = FSharpFunc<Unit, Unit>.FromConverter(unit => { Garviro.IDE.Env.FSI.interrupt(); return null; });
            // Each routed command is bound on the panel to its action through RegisterCommand.
            SeqModule.Iterate<Tuple<System.Windows.Input.RoutedUICommand, FSharpFunc<Unit, Unit>>>(new CodeEditorClosures.RegisterCommand { owner = this }, new[] {
                Tuple.Create<System.Windows.Input.RoutedUICommand, FSharpFunc<Unit, Unit>>(IDECommands.RunSelected, new CodeEditorClosures.ExecHighlightedAction(this)),
                Tuple.Create<System.Windows.Input.RoutedUICommand, FSharpFunc<Unit, Unit>>(IDECommands.RunLine, new CodeEditorClosures.ExecLineAction(this)),
                Tuple.Create<System.Windows.Input.RoutedUICommand, FSharpFunc<Unit, Unit>>(IDECommands.RunDocument, new CodeEditorClosures.ExecTextAction(this)),
                Tuple.Create(IDECommands.ResetBuiltInFSI, resetFsi),
                Tuple.Create(IDECommands.InterruptBuiltInFSI, interruptFsi) });
            // SwitchLanguage is bound on the panel and also registered globally (next line), so it
            // reaches this editor from outside the panel too.
            Garviro.Utilities.WPF.AddCommand(panel, IDECommands.SwitchLanguage, new CodeEditorClosures.AlwaysCanExecuteAlt(), new CodeEditorClosures.SetLanguageFromParameter { owner = this });
            Garviro.Utilities.WPF.registerGlobalCommand(IDECommands.SwitchLanguage, new CodeEditorClosures.AlwaysCanExecuteAlt(), new CodeEditorClosures.SetLanguageFromParameter { owner = this });

            // Environment output and error bytes are written into the console by these subscribers
            // for as long as the editor exists.
            Garviro.IDE.Env.IO.Out.Subscribe(new CodeEditorClosures.OutBytesWriter(this));
            Garviro.IDE.Env.IO.Error.Subscribe(new CodeEditorClosures.ErrorBytesWriter(this));
            // The setter filters the references and calls reloadOptions, so the editor options are
            // first set here.
            References = references;
            // Started last, after console, exePath and dirs exist, because the session writes to
            // the console.
            runProcess();
        }
        public UIElement ui { get {
            return panel;
        } }
        public global::Garviro.Utilities.Utilities.Either<string[], byte[]> compile(CompileTarget target)
        {
            // Only the DLL target is built. Any other target ends in FailWith, which throws
            // before anything is written or compiled.
            if (target.IsDLL)
            {
                // Language tags 1 and 2 go to compileCodeDom with the current references,
                // differing only in the flag; any other language is compiled as F#.
                switch (fsharpEditorPane.GetLanguage().Tag)
                {
                    case 1:
                        return compileCodeDom(new Tuple<string[], bool>(Microsoft.FSharp.Collections.SetModule.ToArray<string>(references), true));
                    case 2:
                        return compileCodeDom(new Tuple<string[], bool>(Microsoft.FSharp.Collections.SetModule.ToArray<string>(references), false));
                    default:
                        {
                            global::Garviro.FS.FileSystem.ExtendedFileSystem fileSystem = Garviro.FS.FileSystem.fileSystem;
                            // The F# compiler reads the source from the shared file system, so the
                            // editor text is written there as bytes first.
                            fileSystem.WriteAllBytesShim("C:\\Shell.fs", Garviro.Utilities.String.toBytes(fsharpEditorPane.Text));

                            string targetKind;
                            // Tag 1 maps to winexe, tag 2 to exe, and any other tag to library.
                            switch (target.Tag)
                            {
                                case 1:
                                    targetKind = "winexe";
                                    break;
                                case 2:
                                    targetKind = "exe";
                                    break;
                                default:
                                    targetKind = "library";
                                    break;
                            }
                            // The output extension follows the same choice: exe for WinExe or Exe,
                            // otherwise dll.
                            string extension = (target.IsWinExe || target.IsExe) ? "exe" : "dll";
                            string outputPath = "C:\\CodeEditorFS." + extension;
                            string[] compilerArgs = Microsoft.FSharp.Collections.SeqModule.ToArray<string>(compilerArguments(targetKind, outputPath));
                            Tuple<TErrorInfo[], int> result = Garviro.CC.SourceServices.srcCodeServices.Compile(compilerArgs);
                            TErrorInfo[] errors = result.Item1;

                            int exitCode = result.Item2;
                            // Success needs both a zero exit code and an output file that exists;
                            // otherwise the reported errors are returned, an empty array if there
                            // were none.
                            if ((0 == exitCode) && fileSystem.SafeExists(outputPath))
                            {
                                return Garviro.Utilities.Utilities.Either<string[], byte[]>.NewRight(fileSystem.ReadAllBytesShim(outputPath));
                            } else
                            {
                                // Each compiler error is turned into one message line by
                                // formatError.
                                string[] messages = Microsoft.FSharp.Collections.ArrayModule.Map<TErrorInfo, string>(FSharpFunc<TErrorInfo, string>.FromConverter(formatError), errors);
                                return Garviro.Utilities.Utilities.Either<string[], byte[]>.NewLeft(messages);
                            }
                        }
                }
            } else
                return Operators.FailWith<global::Garviro.Utilities.Utilities.Either<string[], byte[]>>("not implemented");
        }
        public bool IsModified { get {
            // Reads the editor document's own modified flag; the setter lets callers clear it
            // after a save.
            return fsharpEditorPane.Editor.Document.IsModified;
        }
        set {
            fsharpEditorPane.Editor.Document.IsModified = value;
        } }
        public global::Garviro.IDE.UI.Model.Language Language { get {
            return fsharpEditorPane.GetLanguage();
        }
        set {
            // Read before SetLanguage, so the setter knows whether it is leaving F#.
            global::Garviro.IDE.UI.Model.Language prevLang = Language;
            fsharpEditorPane.SetLanguage(value);

            RowDefinition row = bottomRow;
            global::System.Windows.GridLength height;
            if (value.IsFSharp)
            {
                // Returning to F# restores the saved pixel height, truncated by the
                // int cast (e.g. 123.7 becomes 123). If nothing was ever saved, the row takes one
                // star.
                FSharpOption<double> savedHeight = lastHeight;
                if (savedHeight != null)
                    height = Garviro.Utilities.GridLength.Pixels((int)savedHeight.Value);
                else
                    height = Garviro.Utilities.GridLength.Stars(1);
            } else
            {
                // The height is saved only when leaving F#. Switching between two other
                // languages would otherwise overwrite it with the collapsed height of 0.
                if (prevLang.IsFSharp)
                    lastHeight = FSharpOption<double>.Some(bottomRow.ActualHeight);

                height = Garviro.Utilities.GridLength.Pixels(0);
            }

            // The new height takes effect at once: collapsed to 0 for other languages, restored
            // for F#.
            row.Height = height;
        } }
        public void ExecText(string txt)
        {
            execText(txt);
        }
        public void ExecHighlighted()
        {
            execHighlighted();
        }
        /// <summary>
        /// The returned function passes each value to execValue, so it can be used as a sink for
        /// typed values.
        /// </summary>
        public FSharpFunc<a, Unit> ExecText<a>()
        {
            return FSharpFunc<a, Unit>.FromConverter(execValue<a>);
        }
        public void ExecGetLineAndShiftDown()
        {
            execGetLineAndShiftDown();
        }
        public string Text { get {
            return fsharpEditorPane.Text;
        }
        set {
            fsharpEditorPane.Text = value;
        } }
        public string SlowText { set {
            // Writes straight to the underlying editor instead of going through the pane's Text
            // property.
            fsharpEditorPane.Editor.Text = value;
        } }
        public void SaveBytes(string filename, byte[] data)
        {
            Garviro.FS.FileSystem.fileSystem.WriteAllBytesShim(filename, data);
        }
        public void LoadReferencesToFSI()
        {
            // All reference lines go out as one script joined with newlines, so nothing is sent
            // unless the language is F#.
            string[] lines = Microsoft.FSharp.Collections.SeqModule.ToArray<string>(referenceLines());
            string script = Microsoft.FSharp.Core.StringModule.Concat("\n", lines);
            execText(script);
        }
        public void AddFile(string path, byte[] data)
        {
            Garviro.FS.FileSystem.fileSystem.AddMemoryFile(path, data);
        }
        public Menu Menu { get {
            return menu;
        } }
        public string[] References { get {
            // Returns a new array in the set's sorted order; changing it does not change the
            // editor.
            return Microsoft.FSharp.Collections.SetModule.ToArray<string>(references);
        }
        set {
            // Entries that fail isReference are dropped, and the remaining duplicates collapse in
            // the set.
            references = Microsoft.FSharp.Collections.SetModule.OfArray<string>(Microsoft.FSharp.Collections.ArrayModule.Filter<string>(FSharpFunc<string, bool>.FromConverter(isReference), value));
            // Reapplies the current script or compiled mode so the editor sees the new references.
            reloadOptions();
        } }
        public void KillFSI()
        {
            // Disposes the session held in Model.lastProcess, if there is one.
            dispose();
        }
        public void ResetFSI()
        {
            runProcess();
        }
        internal FSharpAsync<Unit> appendOutputBytes(byte[] bytes)
        {
            global::Microsoft.FSharp.Control.FSharpAsyncBuilder builder = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Delay defers appendOutputBytesBody until the async workflow is started.
            return builder.Delay<Unit>(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(unit => appendOutputBytesBody(bytes, builder)));
        }
        internal void @out(string text)
        {
            // Runs appendOutput through the dispatcher helper; lines from the child process arrive
            // here from the stream reader subscriptions.
            global::Garviro.Utilities.Dispatcher.invoke(FSharpFunc<Unit, Unit>.FromConverter(unit => appendOutput(text)));
        }
        internal void execText(string text)
        {
            // Text is sent only for F# and only when a session sender exists in
            // Model.f. Otherwise the call does nothing.
            if (fsharpEditorPane.GetLanguage().IsFSharp)
            {
                // Model.f holds the sender installed by the last runProcess call.
                Microsoft.FSharp.Core.OptionModule.Iterate<FSharpFunc<string, Unit>>(
                    FSharpFunc<FSharpFunc<string, Unit>, Unit>.FromConverter(send => send.Invoke(text)),
                    Model.f);
            }
        }
        internal void execHighlighted()
        {
            execText(fsharpEditorPane.HighlightedText);
        }
        internal void execGetLineAndShiftDown()
        {
            execText(fsharpEditorPane.GetLineAndShiftDown());
        }
        internal void execDocument()
        {
            execText(fsharpEditorPane.Text);
        }
        internal void dispose()
        {
            // Does nothing when no session has been recorded.
            Microsoft.FSharp.Core.OptionModule.Iterate<global::System.IDisposable>(
                FSharpFunc<global::System.IDisposable, Unit>.FromConverter(session =>
                {
                    session.Dispose();
                    return null;
                }),
                Model.lastProcess);
        }
        internal void runProcess()
        {
            // The old session is disposed first, so a reset replaces it rather than adding a
            // second.
            dispose();
            if (inProcessFSI)
            {
                string[] arguments = Microsoft.FSharp.Collections.SeqModule.ToArray<string>(inProcessArguments());
                // The session object is recorded before the interpreter starts, so a later dispose
                // can end it.
                Model.lastProcess = FSharpOption<global::System.IDisposable>.Some(inProcessSession());
                global::Garviro.IDE.Env.FSI.start(arguments);
                // In-process text goes to evalInProcess.
                Model.f = FSharpOption<FSharpFunc<string, Unit>>.Some(FSharpFunc<string, Unit>.FromConverter(evalInProcess));
            } else
            {
                string[] arguments = Microsoft.FSharp.Collections.SeqModule.ToArray<string>(processArguments());
                Process process = new global::System.Diagnostics.Process();
                ProcessStartInfo startInfo = process.StartInfo;
                startInfo.WorkingDirectory = Path.GetDirectoryName(exePath);
                // Redirecting the standard streams requires UseShellExecute to be false.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.FileName = exePath;
                // The arguments are joined with single spaces into one command line.
                startInfo.Arguments = Microsoft.FSharp.Core.StringModule.Concat(" ", arguments);
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardInput = true;
                startInfo.RedirectStandardOutput = true;

                if (!process.Start())
                {
                    // The message shows the executable with %s and the argument array with %A, and
                    // it replaces the console text.
                    FSharpFunc<string, FSharpFunc<string[], string>> format = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string[], string>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string, FSharpFunc<string[], string>>, Unit, string, string, Tuple<string, string[]>>("failed to start process %s %A"));
                    console.Text = FSharpFunc<string, string[]>.InvokeFast<string>(format, exePath, arguments);
                } else
                {
                    // AutoFlush makes each write reach fsi at once instead of waiting in the
                    // buffer.
                    process.StandardInput.AutoFlush = true;

                    // Standard output and standard error both go line by line to the console
                    // through @out.
                    IDisposable outputSubscription = global::Microsoft.FSharp.Control.ObservableModule.Subscribe<string>(
                        FSharpFunc<string, Unit>.FromConverter(line =>
                        {
                            @out(line);
                            return null;
                        }),
                        global::Garviro.Utilities.ObservableModule.ofStreamReader(process.StandardOutput));

                    IDisposable errorSubscription = global::Microsoft.FSharp.Control.ObservableModule.Subscribe<string>(
                        FSharpFunc<string, Unit>.FromConverter(line =>
                        {
                            @out(line);
                            return null;
                        }),
                        global::Garviro.Utilities.ObservableModule.ofStreamReader(process.StandardError));

                    // processSession wraps the running process so that dispose can end it.
                    Model.lastProcess = FSharpOption<global::System.IDisposable>.Some(processSession(process));
                }

                // The sender is installed whether or not the process started, and it writes the
                // text to that process.
                Model.f = FSharpOption<FSharpFunc<string, Unit>>.Some(FSharpFunc<string, Unit>.FromConverter(text => sendToProcess(process, text)));
            }
        }
        internal void toggleScript(bool toScript)
        {
            // Script mode passes no defines; compiled mode passes COMPILED; both use the current
            // references and dirs.
            if (toScript)
                fsharpEditorPane.SetOptions(new string[]{ }, Microsoft.FSharp.Collections.SetModule.ToArray<string>(references), dirs);
            else
                fsharpEditorPane.SetOptions(new string[]{"COMPILED"}, Microsoft.FSharp.Collections.SetModule.ToArray<string>(references), dirs);
            // The mode is recorded so reloadOptions can replay it after the references change.
            if (toScript)
                scriptToggled = true;
            else
                scriptToggled = false;
        }
        internal void reloadOptions()
        {
            // Reapplies the options with the last recorded mode.
            toggleScript(scriptToggled);
        }
        internal void compileDll()
        {
            // Cancelling the dialog does nothing; compile only runs once a file is chosen.
            if (saveCompileDialog.ShowDialog() == true)
            {
                // Only the DLL target is requested, so compile never reaches its not-implemented
                // branch here.
                Garviro.Utilities.Utilities.Either<string[], byte[]> result = @this.contents.compile(global::Garviro.IDE.REPL.CompileTarget.DLL);
                if (result is global::Garviro.Utilities.Utilities.Either<string[], byte[]>.Right compiled)
                {
                    // The bytes go to the chosen path on the real disk through System.IO.File, not
                    // through the shared file system.
                    System.IO.File.WriteAllBytes(saveCompileDialog.FileName, compiled.item);
                } else
                {
                    global::Garviro.Utilities.Utilities.Either<string[], byte[]>.Left failed = (global::Garviro.Utilities.Utilities.Either<string[], byte[]>.Left)result;
                    // All compiler messages are shown in one box, one per line.
                    global::System.Windows.MessageBox.Show(Microsoft.FSharp.Core.StringModule.Concat("\n", failed.item));
                }
            }
        }
    }

    public static class Program
    {

        [global::System.STAThreadAttribute]
        [global::Microsoft.FSharp.Core.EntryPointAttribute]
        public static int main(string[] @args)
        {
            // The window is created before the Application object, and app.Run then shows it and
            // runs the message loop until it closes.
            global::System.Windows.Window window = global::Garviro.IDE.REPL.Main.createWindow();
            global::System.Windows.Application app = new global::System.Windows.Application();
            return app.Run(window);
        }

        /// <summary>
        /// The program's entry point (F#'s main is lowercase, which C# does not take as one).
        /// </summary>
        [global::System.STAThreadAttribute]
        public static int Main(string[] args)
        {
            // Delegates to main, which carries the F# entry point attribute.
            return main(args);
        }
    }

}
