/*
 * Connects a CodeEditor to its WPF surface, to F# Interactive and to the CodeDom compilers through
 * small function objects and command classes. Most FSharpFunc subclasses hold an owner, an action,
 * some text or a process in public fields, and on Invoke they forward to one editor method or to a
 * helper in WPF, Dispatcher or Env.FSI. The ICommand classes and their trigger classes share one
 * FSharpEvent per command: a trigger fires it when the document language or the selection changes,
 * and WPF then asks CanExecute again. Argument builders lazily yield fsc and fsi command lines
 * from the editor's dirs, references and check options, while CompileAssembly turns the editor
 * text into C# or VB assembly bytes through a temporary file. Several classes have no constructor
 * for their fields, so callers must set owner and the other fields before the first call.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using Garviro.CC;
using Garviro.IDE.UI;
using Garviro.Utilities;
using Language = Garviro.IDE.UI.Model.Language;

namespace Garviro.IDE.REPL
{
    internal static class CodeEditorClosures
    {
        /// <summary>
        /// Lets code that expects an F# function from bytes to an async write through the editor;
        /// Invoke returns the async from appendOutputBytes unchanged, so when that async runs is up
        /// to the caller.
        /// </summary>
        internal class OutBytesWriter : FSharpFunc<byte[], FSharpAsync<Unit>>
        {
            public CodeEditor owner;

            internal OutBytesWriter(CodeEditor owner)
            {
                this.owner = owner;
            }

            public override FSharpAsync<Unit> Invoke(byte[] bytes)
            {
                return owner.appendOutputBytes(bytes);
            }
        }

        /// <summary>
        /// Passes the bytes to the owner's appendOutputBytes and returns that async as is.
        /// </summary>
        internal class ErrorBytesWriter : FSharpFunc<byte[], FSharpAsync<Unit>>
        {
            public CodeEditor owner;

            internal ErrorBytesWriter(CodeEditor owner)
            {
                this.owner = owner;
            }

            public override FSharpAsync<Unit> Invoke(byte[] bytes)
            {
                return owner.appendOutputBytes(bytes);
            }
        }

        /// <summary>
        /// Wraps execHighlighted as a unit-to-unit action, the shape RegisterCommand expects in the
        /// second slot of its tuple.
        /// </summary>
        internal class ExecHighlightedAction : FSharpFunc<Unit, Unit>
        {
            public CodeEditor owner;

            internal ExecHighlightedAction(CodeEditor owner)
            {
                this.owner = owner;
            }

            public override Unit Invoke(Unit unit)
            {
                owner.execHighlighted();
                // null is how F# unit is represented at run time, so this is the normal return for
                // every Unit-returning Invoke here.
                return null;
            }
        }

        /// <summary>
        /// Action form of execGetLineAndShiftDown, for pairing with a RoutedUICommand through
        /// RegisterCommand.
        /// </summary>
        internal class ExecLineAction : FSharpFunc<Unit, Unit>
        {
            public CodeEditor owner;

            internal ExecLineAction(CodeEditor owner)
            {
                this.owner = owner;
            }

            public override Unit Invoke(Unit unit)
            {
                owner.execGetLineAndShiftDown();
                return null;
            }
        }

        /// <summary>
        /// Action form of execDocument, which runs the whole editor text rather than one line or
        /// the selection.
        /// </summary>
        internal class ExecTextAction : FSharpFunc<Unit, Unit>
        {
            public CodeEditor owner;

            internal ExecTextAction(CodeEditor owner)
            {
                this.owner = owner;
            }

            public override Unit Invoke(Unit unit)
            {
                owner.execDocument();
                return null;
            }
        }

        /// <summary>
        /// Answers every CanExecute query through WPF.canAlwaysExecute; it keeps no state, so one
        /// instance serves any number of bindings.
        /// </summary>
        internal class AlwaysCanExecute : FSharpFunc<CanExecuteRoutedEventArgs, Unit>
        {
            internal AlwaysCanExecute()
            {
            }

            public override Unit Invoke(CanExecuteRoutedEventArgs e)
            {
                WPF.canAlwaysExecute(e);
                return null;
            }
        }

        /// <summary>
        /// Used on the panel-level CommandBinding: hands the stored action and the event args to
        /// WPF.execute.
        /// </summary>
        internal class ExecuteBinding : FSharpFunc<ExecutedRoutedEventArgs, Unit>
        {
            public FSharpFunc<Unit, Unit> action;

            internal ExecuteBinding(FSharpFunc<Unit, Unit> action)
            {
                this.action = action;
            }

            public override Unit Invoke(ExecutedRoutedEventArgs e)
            {
                WPF.execute(action, e);
                return null;
            }
        }

        /// <summary>
        /// Same forwarding as ExecuteBinding; RegisterCommand gives this one to the global
        /// registration, so the panel binding and the global registration each hold their own
        /// wrapper around one shared action.
        /// </summary>
        internal class ExecuteCommand : FSharpFunc<ExecutedRoutedEventArgs, Unit>
        {
            public FSharpFunc<Unit, Unit> action;

            internal ExecuteCommand(FSharpFunc<Unit, Unit> action)
            {
                this.action = action;
            }

            public override Unit Invoke(ExecutedRoutedEventArgs e)
            {
                WPF.execute(action, e);
                return null;
            }
        }

        /// <summary>
        /// Registers one command in two places, as a CommandBinding on the owner's panel and
        /// through WPF.registerGlobalCommand. owner has no constructor and must be set before
        /// Invoke, or the panel access throws NullReferenceException.
        /// </summary>
        internal class RegisterCommand : FSharpFunc<Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>>, Unit>
        {
            public CodeEditor owner;

            public override Unit Invoke(Tuple<RoutedUICommand, FSharpFunc<Unit, Unit>> commandAndAction)
            {
                RoutedUICommand command = commandAndAction.Item1;
                FSharpFunc<Unit, Unit> action = commandAndAction.Item2;
                // A new binding is made on each call and nothing checks for an earlier one, so
                // invoking twice for the same command adds a second binding to the panel.
                CommandBinding binding = new CommandBinding();
                binding.Command = command;
                FSharpFunc<CanExecuteRoutedEventArgs, Unit> canExecute = new AlwaysCanExecute();
                // The lambdas drop the sender and pass only the event args to the F# functions;
                // this same canExecute object is also handed to the global registration below.
                binding.CanExecute += (sender, e) => canExecute.Invoke(e);
                FSharpFunc<ExecutedRoutedEventArgs, Unit> execute = new ExecuteBinding(action);
                binding.Executed += (sender, e) => execute.Invoke(e);
                // Bound on the editor's panel, so the command works inside a task pane as well
                // as in a window.
                owner.panel.CommandBindings.Add(binding);
                WPF.registerGlobalCommand<RoutedUICommand>(command, canExecute, new ExecuteCommand(action));
                return null;
            }
        }

        /// <summary>
        /// Behaves like AlwaysCanExecute; both defer to WPF.canAlwaysExecute.
        /// </summary>
        internal class AlwaysCanExecuteAlt : FSharpFunc<CanExecuteRoutedEventArgs, Unit>
        {
            internal AlwaysCanExecuteAlt()
            {
            }

            public override Unit Invoke(CanExecuteRoutedEventArgs e)
            {
                WPF.canAlwaysExecute(e);
                return null;
            }
        }

        /// <summary>
        /// Takes the new language from the command parameter; a parameter that is null or not a
        /// Language leaves the editor unchanged and raises no error.
        /// </summary>
        internal class SetLanguageFromParameter : FSharpFunc<ExecutedRoutedEventArgs, Unit>
        {
            public CodeEditor owner;

            public override Unit Invoke(ExecutedRoutedEventArgs args)
            {
                Language language = args.Parameter as Language;
                if (language != null)
                    owner.Language = language;
                return null;
            }
        }

        /// <summary>
        /// Filter for reference paths: true unless the string contains FSharp.Core or mscorlib
        /// anywhere. The test is a case-sensitive substring match, so "C:\lib\MyLib.dll" gives
        /// true, "...\FSharp.Core.dll" gives false, and "fsharp.core.dll" gives true. A null string
        /// throws.
        /// </summary>
        internal class IsUserReference : FSharpFunc<string, bool>
        {
            internal IsUserReference()
            {
            }

            public override bool Invoke(string reference)
            {
                return !(reference.Contains("FSharp.Core") || reference.Contains("mscorlib"));
            }
        }

        /// <summary>
        /// Empties the console before runProcess, so the new run's output starts on a blank
        /// console.
        /// </summary>
        internal class RunProcessClick : FSharpFunc<RoutedEventArgs, Unit>
        {
            public CodeEditor owner;

            public override Unit Invoke(RoutedEventArgs e)
            {
                owner.console.Text = "";
                owner.runProcess();
                return null;
            }
        }

        /// <summary>
        /// Empties the console and then calls the owner's dispose.
        /// </summary>
        internal class KillFsiClick : FSharpFunc<RoutedEventArgs, Unit>
        {
            public CodeEditor owner;

            public override Unit Invoke(RoutedEventArgs e)
            {
                owner.console.Text = "";
                owner.dispose();
                return null;
            }
        }

        /// <summary>
        /// Turns a (shade, value) pair into (alpha, red, green, blue, value) with full alpha and
        /// the shade on all three channels: (128, 0.5) gives (255, 128, 128, 128, 0.5). The shade
        /// is not clamped, so numbers outside 0 to 255 pass through as given.
        /// </summary>
        internal class ToGreyArgb : FSharpFunc<Tuple<int, double>, Tuple<int, int, int, int, double>>
        {
            internal ToGreyArgb()
            {
            }

            public override Tuple<int, int, int, int, double> Invoke(Tuple<int, double> shadeAndValue)
            {
                int shade = shadeAndValue.Item1;
                double value = shadeAndValue.Item2;
                return new Tuple<int, int, int, int, double>(255, shade, shade, shade, value);
            }
        }

        /// <summary>
        /// Appends a row to the owner's panel grid; rows are added in call order, so Grid.Row
        /// indexes follow the order of invocation.
        /// </summary>
        internal class AddRowDefinition : FSharpFunc<RowDefinition, Unit>
        {
            public CodeEditor owner;

            public override Unit Invoke(RowDefinition row)
            {
                owner.panel.RowDefinitions.Add(row);
                return null;
            }
        }

        /// <summary>
        /// Marks every drag over the target as a link and handles it, whatever data is dragged;
        /// FileDropHandler later decides whether the drop holds files.
        /// </summary>
        internal sealed class DragOverHandler
        {
            public DragOverHandler()
            {
            }

            internal void Invoke(object sender, DragEventArgs e)
            {
                e.Effects = DragDropEffects.Link;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Records the path in the REPL model, picks the language from the extension, then loads
        /// the file text into the editor pane.
        /// </summary>
        internal class OpenFile : FSharpFunc<string, Unit>
        {
            public CodeEditor owner;

            public override Unit Invoke(string filename)
            {
                // Set first, so the model holds this path even when the later ReadAllText throws.
                Garviro.IDE.REPL.Model.filename = FSharpOption<string>.Some(filename);
                Language language;
                // The name is lower-cased, so .VB and .CS match too; any other extension,
                // including none, falls back to F#. For example "Form.Vb" gives ".vb" and so VB.
                string extension = Path.GetExtension(filename.ToLower());
                if (string.Equals(extension, ".vb"))
                    language = Language.VB;
                else if (string.Equals(extension, ".cs"))
                    language = Language.CSharp;
                else
                    language = Language.FSharp;
                // The language is set before the text, so the new text is loaded under the chosen
                // language.
                owner.Language = language;
                owner.fsharpEditorPane.Text = File.ReadAllText(filename);
                return null;
            }
        }

        /// <summary>
        /// Lazily yields each path in the drop list as a string, in list order.
        /// </summary>
        internal static IEnumerable<string> DroppedFilePaths(DataObject dataObject)
        {
            foreach (string path in dataObject.GetFileDropList())
                yield return path;
        }

        /// <summary>
        /// Opens only the first dropped path through openFilePath; further files in the same drop
        /// are ignored. Data that is not a DataObject returns early without setting Handled.
        /// </summary>
        internal sealed class FileDropHandler
        {
            public FSharpFunc<string, Unit> openFilePath;

            public FileDropHandler(FSharpFunc<string, Unit> openFilePath)
            {
                this.openFilePath = openFilePath;
            }

            internal void Invoke(object sender, DragEventArgs e)
            {
                DataObject dataObject = e.Data as DataObject;
                if (dataObject == null)
                    return;
                // The whole list is built before taking the head; with no paths, tryHead gives
                // None, which is null at run time, so nothing opens but the event is still marked
                // handled.
                FSharpList<string> paths = SeqModule.ToList<string>(DroppedFilePaths(dataObject));
                FSharpOption<string> first = Seq.tryHead<string>(paths);
                if (first != null)
                    openFilePath.Invoke(first.Value);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Language-change listener that fires the shared canExecuteChanged event with a null
        /// sender, so every handler WPF added through ExecLineCommand.CanExecuteChanged runs and
        /// CanExecute is asked again.
        /// </summary>
        internal class LineCommandLanguageTrigger : FSharpFunc<EditorDocumentLanguageChangedEventArgs, Unit>
        {
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            internal LineCommandLanguageTrigger(FSharpEvent<EventHandler, EventArgs> canExecuteChanged)
            {
                this.canExecuteChanged = canExecuteChanged;
            }

            public override Unit Invoke(EditorDocumentLanguageChangedEventArgs e)
            {
                canExecuteChanged.Trigger(null, new EventArgs());
                return null;
            }
        }

        /// <summary>
        /// WPF command for running the current line. Its CanExecuteChanged subscriptions go to the
        /// shared FSharpEvent that LineCommandLanguageTrigger fires; both fields are set after
        /// construction and must be filled before WPF first queries it.
        /// </summary>
        internal sealed class ExecLineCommand : ICommand
        {
            public CodeEditor owner;
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            bool ICommand.CanExecute(object parameter)
            {
                // Enabled only while the editor language is F#. Changing
                // the language raises CanExecuteChanged so WPF asks again.
                return owner.fsharpEditorPane.GetLanguage().IsFSharp;
            }

            /// <summary>
            /// The parameter is ignored; the line to run is chosen by execGetLineAndShiftDown.
            /// </summary>
            void ICommand.Execute(object parameter)
            {
                owner.execGetLineAndShiftDown();
            }

            /// <summary>
            /// Adding and removing go through Publish, so handlers registered by WPF are held by
            /// the F# event object shared with the trigger.
            /// </summary>
            event EventHandler ICommand.CanExecuteChanged
            {
                add { canExecuteChanged.Publish.AddHandler(value); }
                remove { canExecuteChanged.Publish.RemoveHandler(value); }
            }
        }

        /// <summary>
        /// Same firing as the line trigger, wired to the whole-document command's event.
        /// </summary>
        internal class TextCommandLanguageTrigger : FSharpFunc<EditorDocumentLanguageChangedEventArgs, Unit>
        {
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            internal TextCommandLanguageTrigger(FSharpEvent<EventHandler, EventArgs> canExecuteChanged)
            {
                this.canExecuteChanged = canExecuteChanged;
            }

            public override Unit Invoke(EditorDocumentLanguageChangedEventArgs e)
            {
                canExecuteChanged.Trigger(null, new EventArgs());
                return null;
            }
        }

        /// <summary>
        /// Runs the whole document; enabled under the same F# rule and refreshed by
        /// TextCommandLanguageTrigger.
        /// </summary>
        internal sealed class ExecTextCommand : ICommand
        {
            public CodeEditor owner;
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            bool ICommand.CanExecute(object parameter)
            {
                // Same F# rule as the line command.
                return owner.fsharpEditorPane.GetLanguage().IsFSharp;
            }

            void ICommand.Execute(object parameter)
            {
                owner.execDocument();
            }

            event EventHandler ICommand.CanExecuteChanged
            {
                add { canExecuteChanged.Publish.AddHandler(value); }
                remove { canExecuteChanged.Publish.RemoveHandler(value); }
            }
        }

        /// <summary>
        /// Fires on each selection change, so ExecSelectionCommand checks again whether the
        /// selection is empty.
        /// </summary>
        internal class SelectionChangedTrigger : FSharpFunc<EditorViewSelectionEventArgs, Unit>
        {
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            internal SelectionChangedTrigger(FSharpEvent<EventHandler, EventArgs> canExecuteChanged)
            {
                this.canExecuteChanged = canExecuteChanged;
            }

            public override Unit Invoke(EditorViewSelectionEventArgs e)
            {
                canExecuteChanged.Trigger(null, new EventArgs());
                return null;
            }
        }

        /// <summary>
        /// Also fires the selection command's event on a language change, although that command's
        /// CanExecute looks only at the selection.
        /// </summary>
        internal class SelectionCommandLanguageTrigger : FSharpFunc<EditorDocumentLanguageChangedEventArgs, Unit>
        {
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            internal SelectionCommandLanguageTrigger(FSharpEvent<EventHandler, EventArgs> canExecuteChanged)
            {
                this.canExecuteChanged = canExecuteChanged;
            }

            public override Unit Invoke(EditorDocumentLanguageChangedEventArgs e)
            {
                canExecuteChanged.Trigger(null, new EventArgs());
                return null;
            }
        }

        /// <summary>
        /// Enabled only when the active view's selection covers at least one character; a bare
        /// caret gives false. editor must be set and have an ActiveView before WPF first asks.
        /// </summary>
        internal sealed class ExecSelectionCommand : ICommand
        {
            public CodeEditor owner;
            public FastSyntaxEditor editor;
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            bool ICommand.CanExecute(object parameter)
            {
                return !editor.ActiveView.Selection.IsZeroLength;
            }

            void ICommand.Execute(object parameter)
            {
                owner.execHighlighted();
            }

            event EventHandler ICommand.CanExecuteChanged
            {
                add { canExecuteChanged.Publish.AddHandler(value); }
                remove { canExecuteChanged.Publish.RemoveHandler(value); }
            }
        }

        /// <summary>
        /// Always enabled; since CanExecute is constant, raising canExecuteChanged would not change
        /// its state.
        /// </summary>
        internal sealed class LoadReferencesCommand : ICommand
        {
            public CodeEditor owner;
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            bool ICommand.CanExecute(object parameter)
            {
                return true;
            }

            void ICommand.Execute(object parameter)
            {
                owner.LoadReferencesToFSI();
            }

            event EventHandler ICommand.CanExecuteChanged
            {
                add { canExecuteChanged.Publish.AddHandler(value); }
                remove { canExecuteChanged.Publish.RemoveHandler(value); }
            }
        }

        /// <summary>
        /// Fires ToggleScriptCommand's event on a language change, so its F# check runs again.
        /// </summary>
        internal class ScriptCommandLanguageTrigger : FSharpFunc<EditorDocumentLanguageChangedEventArgs, Unit>
        {
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            internal ScriptCommandLanguageTrigger(FSharpEvent<EventHandler, EventArgs> canExecuteChanged)
            {
                this.canExecuteChanged = canExecuteChanged;
            }

            public override Unit Invoke(EditorDocumentLanguageChangedEventArgs e)
            {
                canExecuteChanged.Trigger(null, new EventArgs());
                return null;
            }
        }

        /// <summary>
        /// Expects the clicked MenuItem as the parameter and passes the negation of its IsChecked
        /// to toggleScript: an unchecked item gives toggleScript(true), a checked one
        /// toggleScript(false).
        /// </summary>
        internal sealed class ToggleScriptCommand : ICommand
        {
            public CodeEditor owner;
            public FSharpEvent<EventHandler, EventArgs> canExecuteChanged;

            bool ICommand.CanExecute(object parameter)
            {
                // Same F# rule as the line and text commands.
                return owner.fsharpEditorPane.GetLanguage().IsFSharp;
            }

            void ICommand.Execute(object parameter)
            {
                MenuItem item = parameter as MenuItem;
                if (item != null)
                    owner.toggleScript(!item.IsChecked);
                else
                    Operators.FailWith<Unit>("not a boolean parameter to switch script");
            }

            event EventHandler ICommand.CanExecuteChanged
            {
                add { canExecuteChanged.Publish.AddHandler(value); }
                remove { canExecuteChanged.Publish.RemoveHandler(value); }
            }
        }

        /// <summary>
        /// Forwards a button click to the owner's compileDll; the event args are not used.
        /// </summary>
        internal class CompileDllClick : FSharpFunc<RoutedEventArgs, Unit>
        {
            public CodeEditor owner;

            public override Unit Invoke(RoutedEventArgs e)
            {
                owner.compileDll();
                return null;
            }
        }

        /// <summary>
        /// Formats each CodeDom entry as "(line,column) text", for example "(12,5) ; expected".
        /// </summary>
        internal static IEnumerable<string> CompilerErrorMessages(CompilerResults results)
        {
            foreach (CompilerError error in results.Errors)
                yield return string.Format("({0},{1}) {2}", error.Line, error.Column, error.ErrorText);
        }

        /// <summary>
        /// Compiles the editor's current text as C# when the flag is true and as VB otherwise,
        /// against the given reference paths, returning Right with the assembly bytes or Left with
        /// the formatted messages.
        /// </summary>
        internal class CompileAssembly : FSharpFunc<Tuple<string[], bool>, Garviro.Utilities.Utilities.Either<string[], byte[]>>
        {
            public CodeEditor owner;

            public override Garviro.Utilities.Utilities.Either<string[], byte[]> Invoke(Tuple<string[], bool> referencesAndLanguage)
            {
                string[] references = referencesAndLanguage.Item1;
                bool isCSharp = referencesAndLanguage.Item2;
                string source = owner.fsharpEditorPane.Text;
                // One fixed name per language in the temp folder; Path.GetTempPath ends with a
                // separator, so "C:\Temp\" gives "C:\Temp\CodeEditorCS.dll".
                string outputPath = string.Format("{0}CodeEditor{1}.dll", Path.GetTempPath(), isCSharp ? "CS" : "VB");
                // Removes the file from an earlier build; File.Delete does nothing when the file
                // is absent but throws if it is still locked.
                File.Delete(outputPath);
                CompilerParameters parameters = new CompilerParameters();
                parameters.OutputAssembly = outputPath;
                // Reference paths are added as given, with no filtering.
                parameters.ReferencedAssemblies.AddRange(references);
                CompilerResults results;
                if (isCSharp)
                    results = owner.codeDomCSharp.CompileAssemblyFromSource(parameters, new string[] { source });
                else
                    results = owner.codeDomVB.CompileAssemblyFromSource(parameters, new string[] { source });
                // The library puts warnings in Errors too: a build with only warnings succeeds,
                // and a failed one returns Left with every message.
                if (!results.Errors.HasErrors)
                {
                    // Read back into memory and then deleted, so on success the caller gets bytes
                    // and the file does not stay behind.
                    byte[] assembly = File.ReadAllBytes(outputPath);
                    File.Delete(outputPath);
                    return Garviro.Utilities.Utilities.Either<string[], byte[]>.NewRight(assembly);
                }
                // The lazy message sequence is turned into an array so Left carries a finished
                // list.
                string[] errors = SeqModule.ToArray<string>(CompilerErrorMessages(results));
                return Garviro.Utilities.Utilities.Either<string[], byte[]>.NewLeft(errors);
            }
        }

        /// <summary>
        /// Builds an fsc argument list: program name, a fixed source path, target and output, then
        /// the project options from the document's check options. Target "library" and output
        /// "x.dll" give "--target:library", "-o", "x.dll".
        /// </summary>
        internal static IEnumerable<string> FscArguments(CodeEditor owner, string target, string output)
        {
            foreach (string argument in new string[] { "fsc.exe", "C:\\Shell.fs", "--target:" + target, "-o", output })
                yield return argument;
            FSharpOption<FSharpProjectOptions> checkOptions = owner.fsharpEditorPane.Doc.CheckOptions;
            // Missing check options are None, which is null, so then only the five fixed arguments
            // are yielded.
            if (checkOptions != null)
            {
                foreach (string option in checkOptions.Value.ProjectOptions)
                    yield return option;
            }
        }

        /// <summary>
        /// Formats an F# error entry in the same parenthesised style that CompilerErrorMessages
        /// uses for CodeDom errors.
        /// </summary>
        internal class FormatErrorInfo : FSharpFunc<TErrorInfo, string>
        {
            internal FormatErrorInfo()
            {
            }

            public override string Invoke(TErrorInfo e)
            {
                return string.Format("({0},{1}) {2}", e.startColumn, e.startLine, e.message);
            }
        }

        /// <summary>
        /// Generic so it can subscribe to any event: the payload is ignored and the whole document
        /// runs each time the event fires.
        /// </summary>
        internal class ExecTextOnEvent<T> : FSharpFunc<T, Unit>
        {
            public CodeEditor owner;

            public override Unit Invoke(T value)
            {
                owner.execDocument();
                return null;
            }
        }

        /// <summary>
        /// Turns each reference into an F# Interactive #r line with a verbatim string, so
        /// backslashes need no escaping: C:\lib\A.dll becomes #r @"C:\lib\A.dll" followed by a
        /// space.
        /// </summary>
        internal static IEnumerable<string> ReferenceDirectives(CodeEditor owner)
        {
            foreach (string reference in owner.references)
                yield return string.Format("#r @\"{0}\" ", reference);
        }

        /// <summary>
        /// Same filter as IsUserReference, with the same case-sensitive substring test.
        /// </summary>
        internal class IsUserReferenceAlt : FSharpFunc<string, bool>
        {
            internal IsUserReferenceAlt()
            {
            }

            public override bool Invoke(string reference)
            {
                return !(reference.Contains("FSharp.Core") || reference.Contains("mscorlib"));
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and appends them to the console; it touches a WPF control, so
        /// it has to run on the UI thread, which is why AppendBytesToConsoleAsync sends it through
        /// Dispatcher.invoke.
        /// </summary>
        internal class AppendBytesToConsole : FSharpFunc<Unit, Unit>
        {
            public CodeEditor owner;
            public byte[] bytes;

            public override Unit Invoke(Unit unit)
            {
                WPF.appendToConsole(owner.console, Encoding.UTF8.GetString(bytes));
                return null;
            }
        }

        /// <summary>
        /// Does the append inside Invoke and then returns the builder's Zero, an async that
        /// completes at once with unit, so an async built on this body ends as soon as the dispatch
        /// returns.
        /// </summary>
        internal class AppendBytesToConsoleAsync : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public CodeEditor owner;
            public byte[] bytes;
            public FSharpAsyncBuilder asyncBuilder;

            public override FSharpAsync<Unit> Invoke(Unit unit)
            {
                Garviro.Utilities.Dispatcher.invoke(new AppendBytesToConsole { owner = owner, bytes = bytes });
                return asyncBuilder.Zero();
            }
        }

        /// <summary>
        /// Text form of AppendBytesToConsole, with no decoding step.
        /// </summary>
        internal class AppendTextToConsole : FSharpFunc<Unit, Unit>
        {
            public CodeEditor owner;
            public string text;

            public override Unit Invoke(Unit unit)
            {
                WPF.appendToConsole(owner.console, text);
                return null;
            }
        }

        /// <summary>
        /// Adds ";;" and a newline, which end a statement in F# Interactive, then hands the result
        /// to the writer it is given: "let x = 1" becomes "let x = 1;;\n".
        /// </summary>
        internal class SendStatement : FSharpFunc<FSharpFunc<string, Unit>, Unit>
        {
            public string text;

            internal SendStatement(string text)
            {
                this.text = text;
            }

            public override Unit Invoke(FSharpFunc<string, Unit> write)
            {
                return write.Invoke(text + ";;\n");
            }
        }

        /// <summary>
        /// Disposes whatever session object it is given, such as a StopFsi or a KillProcess.
        /// </summary>
        internal class DisposeSession : FSharpFunc<IDisposable, Unit>
        {
            internal DisposeSession()
            {
            }

            public override Unit Invoke(IDisposable session)
            {
                session.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Argument list starting with the program name, then fixed flags, the C:\ include folder,
        /// one -I per owner directory and one -r per reference, none quoted: dirs ["D:\x"] and
        /// references ["a.dll"] add "-I:D:\x" and "-r:a.dll".
        /// </summary>
        internal static IEnumerable<string> FsiArguments(CodeEditor owner)
        {
            yield return "fsi.exe";
            yield return "--noframework";
            yield return "--nologo";
            yield return "-I:C:\\";
            foreach (string directory in owner.dirs)
                yield return string.Format("-I:{0}", directory);
            foreach (string reference in owner.references)
                yield return string.Format("-r:{0}", reference);
        }

        /// <summary>
        /// Disposing stops the shared Env.FSI session, so it can be ended through the same
        /// IDisposable path as KillProcess.
        /// </summary>
        internal sealed class StopFsi : IDisposable
        {
            void IDisposable.Dispose()
            {
                Garviro.IDE.Env.FSI.stop();
            }
        }

        /// <summary>
        /// Sends the text to Env.FSI.execute as is; any ";;" ending must already be in it.
        /// </summary>
        internal class ExecuteInFsi : FSharpFunc<string, Unit>
        {
            internal ExecuteInFsi()
            {
            }

            public override Unit Invoke(string text)
            {
                Garviro.IDE.Env.FSI.execute(text);
                return null;
            }
        }

        /// <summary>
        /// Same list without the program name and with each path in quotes, so a path with spaces
        /// stays one argument on a command line: "C:\My Libs" becomes -I:"C:\My Libs".
        /// </summary>
        internal static IEnumerable<string> FsiProcessArguments(CodeEditor owner)
        {
            yield return "--noframework";
            yield return "--nologo";
            yield return "-I:C:\\";
            foreach (string directory in owner.dirs)
                yield return string.Format("-I:\"{0}\"", directory);
            foreach (string reference in owner.references)
                yield return string.Format("-r:\"{0}\"", reference);
        }

        /// <summary>
        /// Forwards each piece of text to the owner's out method.
        /// </summary>
        internal class WriteOutput : FSharpFunc<string, Unit>
        {
            public CodeEditor owner;

            internal WriteOutput(CodeEditor owner)
            {
                this.owner = owner;
            }

            public override Unit Invoke(string text)
            {
                owner.@out(text);
                return null;
            }
        }

        /// <summary>
        /// Same forwarding to out as WriteOutput.
        /// </summary>
        internal class WriteOutputAlt : FSharpFunc<string, Unit>
        {
            public CodeEditor owner;

            internal WriteOutputAlt(CodeEditor owner)
            {
                this.owner = owner;
            }

            public override Unit Invoke(string text)
            {
                owner.@out(text);
                return null;
            }
        }

        /// <summary>
        /// Kills the process on dispose and ignores any exception; Kill throws when the process has
        /// already exited, so disposing after exit or twice stays quiet.
        /// </summary>
        internal sealed class KillProcess : IDisposable
        {
            public Process process;

            void IDisposable.Dispose()
            {
                try
                {
                    process.Kill();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Echoes the text to the editor output first, then writes it to the process's standard
        /// input and flushes so the process gets it at once rather than when the buffer fills. The
        /// process must have been started with redirected standard input, otherwise StandardInput
        /// throws.
        /// </summary>
        internal class WriteToProcess : FSharpFunc<string, Unit>
        {
            public CodeEditor owner;
            public Process process;

            public override Unit Invoke(string text)
            {
                owner.@out(text);
                process.StandardInput.Write(text);
                process.StandardInput.Flush();
                return null;
            }
        }
    }
}
