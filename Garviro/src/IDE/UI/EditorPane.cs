namespace Garviro.IDE.UI
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ActiproSoftware.Text;
    using ActiproSoftware.Text.Implementation;
    using ActiproSoftware.Windows.Controls.SyntaxEditor;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Core.CompilerServices;
    using Garviro.CC;
    using static Garviro.CC.SourceServices;
    using static Garviro.IDE.UI.EditorPaneClosures;

    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Model
    {
        /// <summary>
        /// The editor's language: F# (tag 0), C# (1) or VB (2).
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public sealed class Language
        {
            public static Language FSharp { get; } = new Language(0);
            public static Language CSharp { get; } = new Language(1);
            public static Language VB { get; } = new Language(2);

            private Language(int tag)
            {
                Tag = tag;
            }

            public int Tag { get; }
            public bool IsFSharp => Tag == 0;
            public bool IsCSharp => Tag == 1;
        }
    }

    [CompilationMapping(SourceConstructFlags.Module)]
    public static class EditorMenus
    {
        /// <summary>
        /// The edit entries every editor's context menu starts with.
        /// </summary>
        public static MenuItem[] genBaseMenuItems()
        {
            return ArrayModule.Map<RoutedUICommand, MenuItem>(FSharpFunc<RoutedUICommand, MenuItem>.FromConverter(c => new MenuItem { Command = c }),
                new[] { ApplicationCommands.Undo, ApplicationCommands.Redo, ApplicationCommands.Cut, ApplicationCommands.Copy, ApplicationCommands.Paste });
        }
    }

    /// <summary>
    /// A SyntaxEditor whose scroll commands move the view at once by a line instead of the slow
    /// built-in ones.
    /// </summary>
    [Serializable]
    public class FastSyntaxEditor : SyntaxEditor
    {
        internal FSharpRef<FastSyntaxEditor> editor;
        internal RoutedUICommand[] slowCommands;

        public FastSyntaxEditor()
        {
            editor = new FSharpRef<FastSyntaxEditor>(this);
            slowCommands = new[] { EditorCommands.ScrollUp, EditorCommands.ScrollDown };
            CommandBinding[] slow = SeqModule.ToArray<CommandBinding>(new SlowCommandBindings(this, new ReferenceEqualityOperator(), null, false, null, 0, null));
            foreach (CommandBinding binding in slow)
                CommandBindings.Remove(binding);
            CommandBindings.Add(new CommandBinding(EditorCommands.ScrollUp, new ScrollUpHandler { @this = this }.Invoke));
            CommandBindings.Add(new CommandBinding(EditorCommands.ScrollDown, new ScrollDownHandler { @this = this }.Invoke));
        }

        internal void scroll<T>(VerticalDirection direction, T sender, RoutedEventArgs args)
        {
            IEditorView view = editor.contents.ActiveView;
            int top = view.VisibleViewLines[0].StartPosition.Line;
            view.Scroller.ScrollLineToVisibleTop(new LineClamper { @this = this }.Invoke(direction == VerticalDirection.Up ? top - 1 : top + 1));
            args.Handled = true;
        }
    }

    /// <summary>
    /// An editor in a content control; tells the language's lexer when the document's language
    /// changes.
    /// </summary>
    [Serializable]
    public class EditorPane : ContentControl
    {
        internal FastSyntaxEditor editor;

        public EditorPane()
        {
            editor = new FastSyntaxEditor();
            editor.ContextMenu = Garviro.Utilities.XamlHelpers.addItems<ContextMenu, UIElement>(new ContextMenu(), new BaseMenuItemsFactory().Invoke(null));
            Content = editor;
            CommonExtensions.AddToObservable<EditorDocumentLanguageChangedEventArgs>(RuntimeHelpers.CreateEvent<EventHandler<EditorDocumentLanguageChangedEventArgs>, EditorDocumentLanguageChangedEventArgs>(new LanguageChangedSubscriber(editor), new LanguageChangedUnsubscriber(editor), new LanguageChangedHandlerFactory()), new LanguageChangedNotifier { @this = this });
        }

        public FastSyntaxEditor Editor => editor;

        /// <summary>
        /// The F# lexer keeps a token cache per document, so it follows the document it lexes.
        /// </summary>
        internal void notifyLexer(IEditorDocument doc)
        {
            if (((ICodeDocument)doc).Language is FSharpSyntaxLanguage language)
                language.Lexer.ChangeDocument(doc);
        }
    }

    /// <summary>
    /// The editor pane of the code editor: the F# language services on a checked document, or a
    /// plain C#/VB language.
    /// </summary>
    [Serializable]
    public class FSharpEditorPane : EditorPane
    {
        internal static FSharpEditorPane ari;
        internal FSharpDocument fsharpDocument;
        internal FSharpOption<FSharpSyntaxLanguage> languageO;
        internal Model.Language language;
        internal IDisposable checking;

        public FSharpEditorPane()
        {
            // The text is checked as a script, which wants an .fsx file name.
            fsharpDocument = new FSharpDocument { FileName = "Shell.fsx" };
            languageO = FSharpOption<FSharpSyntaxLanguage>.Some(new FSharpSyntaxLanguage(fsharpDocument));
            fsharpDocument.onTypeCheckUpdated = new DocumentCheckedHandler { @this = this };
            CommonExtensions.AddToObservable<EditorSnapshotChangedEventArgs>(RuntimeHelpers.CreateEvent<EventHandler<EditorSnapshotChangedEventArgs>, EditorSnapshotChangedEventArgs>(new TextChangedSubscriber(editor), new TextChangedUnsubscriber(editor), new TextChangedHandlerFactory()), new SourceUpdater { @this = this });
            checking = fsharpDocument.Connect();
            SetLanguage(Model.Language.FSharp);
        }

        public FSharpDocument Doc => fsharpDocument;

        public Model.Language GetLanguage()
        {
            return language;
        }

        public void SetLanguage(Model.Language lang)
        {
            language = lang;
            if (lang.IsFSharp)
                OptionModule.Iterate<FSharpSyntaxLanguage>(new LanguageSetter { @this = this }, languageO);
            else
                ((ICodeDocument)editor.Document).Language = new SyntaxLanguage(lang.IsCSharp ? "C#" : "VB");
        }

        public string Text
        {
            get { return editor.Document.CurrentSnapshot.Text; }
            set { editor.Document.SetText(value); }
        }

        public string HighlightedText => editor.ActiveView.SelectedText;

        /// <summary>
        /// The caret line's text; the caret moves to the next line, so repeated runs walk down the
        /// document.
        /// </summary>
        public string GetLineAndShiftDown()
        {
            IEditorView view = editor.ActiveView;
            string line = editor.Document.CurrentSnapshot.Lines[view.Selection.CaretPosition.Line].Text;
            view.Selection.MoveDown();
            return line;
        }

        /// <summary>
        /// The checker's flags: references, include directories and defines.
        /// </summary>
        public void SetOptions(string[] defines, string[] references, string[] dirs)
        {
            fsharpDocument.Flags = SeqModule.ToArray<string>(new CompilerArguments(references, dirs, defines, null, null, null, null, null, null, null, 0, null));
        }
    }
}
