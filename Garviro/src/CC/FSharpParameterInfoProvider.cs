/*
 * Supplies F# parameter-info (signature) popups to the editor by reacting to typed text and caret
 * moves. Typing "(", "<" or ",", or backspacing over a comma while a popup is open, either
 * refreshes the open session through setupSession or starts one through requestSession.
 * requestSession asks the document for the overloads at the caret, keeps them in methodsList, and
 * setupSession fills the session's items from that list. selectedIndexes remembers which overload
 * was chosen at each call site, so a refresh keeps the user's pick unless a new argument list is
 * started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using Microsoft.FSharp.Core;
using FSharp = Microsoft.FSharp;

namespace Garviro.CC
{
    [Serializable]
    public partial class FSharpParameterInfoProvider : ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation.ParameterInfoProviderBase
    , ActiproSoftware.Windows.Controls.SyntaxEditor.IEditorViewSelectionChangeEventSink
    , ActiproSoftware.Windows.Controls.SyntaxEditor.IEditorDocumentTextChangeEventSink  
    {
        /// <summary>
        /// Source of overloads: requestSession passes it the caret position and the qualified name.
        /// </summary>
        internal SourceServices.FSharpDocument document;
        /// <summary>
        /// Overloads from the last lookup that returned a result; setupSession reads it by index,
        /// and requestSession returns before setupSession when it is empty.
        /// </summary>
        internal CompilerParamInfo[] methodsList;
        /// <summary>
        /// Keyed by the call site's start offset; the value pairs the function name with the chosen
        /// item index, and the name is checked so that a different function at the same offset does
        /// not reuse the choice.
        /// </summary>
        internal System.Collections.Generic.Dictionary<int,Tuple<string,int>> selectedIndexes;
        /// <summary>
        /// The session's SelectionChanged handler from the last setupSession.
        /// </summary>
        internal EventHandler sessionSelectionChanged;

        internal FSharpParameterInfoProvider(SourceServices.FSharpDocument document)
        {
            this.document = document;
            // Starts empty so that enumerating it before any lookup adds no items.
            this.methodsList = new CompilerParamInfo[0];
            this.selectedIndexes = new Dictionary<int, Tuple<string, int>>();
        }

        public override bool RequestSession(IEditorView view)
        {
            // A request from the framework never drops a stored selection.
            return requestSession(view, false);
        }

        /// The signature HTML of an overload, with the argument at the given 1-based index in bold.
        internal static Func<int, string> MakeSignatureLine(CompilerParamInfo pi)
        {
            // InvokeFast applies the curried F# generator to both arguments at once.
            return argIndex => FSharpFunc<CompilerParamInfo, int>.InvokeFast(new Garviro.REPL.CodeCompletion.GenerateSignatureHtml(), pi, argIndex);
        }

        internal static void AddSignatureItem(IParameterInfoSession session, int argIndex, Func<CompilerParamInfo, Func<int, string>> makeSignatureLine, CompilerParamInfo pi)
        {
            // Rewraps the C# delegate as the nested FSharpFunc shape the F# AddSignatureItem
            // takes.
            var genHtml = FSharpFunc<CompilerParamInfo, FSharpFunc<int, string>>.FromConverter(p => FSharpFunc<int, string>.FromConverter(i => makeSignatureLine(p)(i)));
            new Garviro.REPL.CodeCompletion.AddSignatureItem(session, argIndex, genHtml).Invoke(pi);
        }

        internal static void OnSessionSelectionChanged(IParameterInfoSession session, Action<int> storeSelectedIndex)
        {
            // The converter returns null, which is how F# unit is represented.
            new Garviro.REPL.CodeCompletion.RememberOnSelectionChanged(session, FSharpFunc<int, Unit>.FromConverter(i => { storeSelectedIndex(i); return null; })).Invoke(EventArgs.Empty);
        }

        /// Handles the TextChanged event of the editor control.
        void IEditorDocumentTextChangeEventSink.NotifyDocumentTextChanged(SyntaxEditor editor, EditorSnapshotChangedEventArgs e)
        {
            bool shouldOpen;
            bool shouldReset;
            // "(" and "<" begin a new argument list, so the stored choice is dropped; "," moves to
            // the next argument and keeps it.
            switch (e.TypedText)
            {
                case "(":
                case "<":
                    shouldOpen = true;
                    shouldReset = true;
                    break;
                case ",":
                    shouldOpen = true;
                    shouldReset = false;
                    break;
                default:
                    // The deleted character is read from the old snapshot at the start of the
                    // removed range; deleting a comma refreshes only when a session already exists
                    // and never opens a new one.
                    if (Equals(e.TextChange.Type, TextChangeTypes.Backspace) && e.OldSnapshot.Text[((ITextChangeRangedOperation)e.TextChange.Operations[0]).StartOffset] == ',')
                        shouldOpen = editor.IntelliPrompt.Sessions[IntelliPromptSessionTypes.ParameterInfo] != null;
                    else
                        shouldOpen = false;
                    shouldReset = false;
                    break;
            }

            if (!shouldOpen)
                return;

            IIntelliPromptSession existing = editor.IntelliPrompt.Sessions[IntelliPromptSessionTypes.ParameterInfo];
            IParameterInfoSession session = existing as IParameterInfoSession;
            // When a non-null session is not an IParameterInfoSession, neither branch runs and
            // nothing changes.
            if (session != null)
            {
                // Item1 is the argument index; Item2 holds the name and the call-site offset.
                FSharpOption<Tuple<int, Tuple<string, int>>> argInfo = Utilities.getArgIndexAndName(editor.ActiveView.GetReader());
                Garviro.Utilities.Logging.debug(Sprintf("refresh parens %A", argInfo));
                // An F# None arrives as null.
                if (argInfo != null)
                    setupSession(session, argInfo.Value.Item1, argInfo.Value.Item2.Item1, argInfo.Value.Item2.Item2, shouldReset);
            }
            else if (existing == null)
            {
                requestSession(editor.ActiveView, shouldReset);
            }
        }

        /// Handles the SelectionChanged event of the editor control.
        void IEditorViewSelectionChangeEventSink.NotifySelectionChanged(IEditorView view, EditorViewSelectionEventArgs e)
        {
            IParameterInfoSession session = view.SyntaxEditor.IntelliPrompt.Sessions[IntelliPromptSessionTypes.ParameterInfo] as IParameterInfoSession;
            // Only an open session shown in this same view is tracked.
            if (session == null || !session.IsOpen || !Equals(view, session.View))
                return;

            FSharpOption<Tuple<int, Tuple<string, int>>> argInfo = Utilities.getArgIndexAndName(view.GetReader());
            if (argInfo == null)
            {
                session.Close(true);
                return;
            }

            // A different call-site offset means the caret has entered another call, so the
            // session is rebuilt rather than refreshed.
            if (argInfo.Value.Item2.Item2 != session.SnapshotRange.StartOffset)
            {
                session.Close(true);
                RequestSession(view);
            }
        }

        /// Sets up a ParameterInfo session for a specific value.
        internal void setupSession(IParameterInfoSession session, int argIndex, string name, int offset, bool shouldReset)
        {
            if (shouldReset)
                selectedIndexes.Remove(offset);

            // Read before the items are cleared; the code treats it as one-based, so 2 gives
            // newIndex 1 and 0 is clamped to 0.
            int index = session.DisplaySelectedIndex;
            session.Items.Clear();

            Func<CompilerParamInfo, Func<int, string>> makeSignatureLine = MakeSignatureLine;
            foreach (CompilerParamInfo methodGroup in methodsList)
                AddSignatureItem(session, argIndex, makeSignatureLine, methodGroup);

            int best;
            Tuple<string, int> stored;
            if (selectedIndexes.TryGetValue(offset, out stored) && string.Equals(stored.Item1, name))
            {
                best = stored.Item2;
            }
            else
            {
                int newIndex = Math.Max(0, index - 1);
                // Count is compared against the zero-based argument index, so an overload qualifies
                // when its value is greater than the current index. With argIndex 2, an overload
                // whose Count is 3 qualifies and one whose Count is 2 does not.
                if (methodsList[newIndex].Count > argIndex)
                    best = newIndex;
                else if (argIndex == 0)
                    best = 0;
                else
                {
                    // First overload with more parameters than argIndex, or the last one if none
                    // has. With argIndex 3 and Counts [1; 2; 5], found is 2.
                    int found = Array.FindIndex(methodsList, item => item.Count > argIndex);
                    best = found >= 0 ? found : methodsList.Length - 1;
                }
            }

            // Clamps into the item range: a best of 4 with three items gives 2.
            int selected = Math.Max(0, Math.Min(session.Items.Count - 1, best));
            session.Selection = session.Items[selected];

            // Every later change of selection by the user is written back under the same offset
            // and name, so reopening at this call site restores it. Each refresh replaces the
            // handler of the one before.
            Action<int> storeSelectedIndex = i => selectedIndexes[offset] = new Tuple<string, int>(name, i);
            // Stored at once, so a refresh at the same offset and name finds it even if the user
            // never changes the selection.
            storeSelectedIndex(selected);

            // Detaching the previous handler first leaves one handler from this provider, bound to
            // the newest session, offset and name.
            session.SelectionChanged -= sessionSelectionChanged;
            sessionSelectionChanged = (sender, args) => OnSessionSelectionChanged(session, storeSelectedIndex);
            session.SelectionChanged += sessionSelectionChanged;
        }

        /// Determines whether or not to open a new ParameterInfo session and requests it if necessary.
        internal bool requestSession(IEditorView view, bool shouldReset)
        {
            ITextSnapshotReader reader = view.GetReader();
            // When the reader sits on no token, it steps back to the token before the caret.
            if (reader.Token == null)
                reader.ReadTokenReverse();

            FSharpOption<Tuple<int, Tuple<string, int>>> argInfo = Utilities.getArgIndexAndName(reader);
            Garviro.Utilities.Logging.debug(Sprintf("request parens %A", argInfo));
            if (argInfo == null)
                return false;

            int offset = argInfo.Value.Item2.Item2;
            string name = argInfo.Value.Item2.Item1;
            int argIndex = argInfo.Value.Item1;

            // Position is taken after any reverse read and is used as the lookup location passed
            // to GetMethods.
            int lastline = reader.Position.Line;
            int lastchar = reader.Position.Character;

            PositionalInfo positionalInfo = Utilities.getPositionalInfo(reader);
            // A curried formatter for four values; InvokeFast below applies all four.
            var priorsFormat = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string[], FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>>>>(
                new PrintfFormat<FSharpFunc<string[], FSharpFunc<string, FSharpFunc<int, FSharpFunc<int, string>>>>, Unit, string, string, Tuple<string[], string, int, int>>("request parens priors %A %s (%i,%i)"));
            Garviro.Utilities.Logging.debug(FSharpFunc<string[], string>.InvokeFast(priorsFormat, positionalInfo.PriorNames, name, lastline, lastchar));

            List<string> names = new List<string> { name };
            // After a dot or other operator, the earlier names qualify the name: the compiler
            // looks up "System.Math.Max" as ["System"; "Math"; "Max"], outermost first.
            if (positionalInfo.PriorNames.Length > 0 && Utilities.endsWithOperator(positionalInfo.Text))
                names.InsertRange(0, positionalInfo.PriorNames);

            // A null (None) result means no overloads are known here, so no session opens.
            FSharpOption<CompilerParamInfo[]> methods = document.GetMethods(new Tuple<int, int>(lastline, lastchar), FSharpOption<string[]>.Some(names.ToArray()));
            if (methods == null)
                return false;

            ParameterInfoSession session = new ParameterInfoSession();
            // Replaced even when empty, in which case the method returns before setupSession.
            methodsList = methods.Value;
            if (methodsList.Length <= 0)
                return false;

            // Items and selection are set before Open; the zero-length range at the call-site
            // offset is what NotifySelectionChanged compares with.
            setupSession(session, argIndex, name, offset, shouldReset);
            session.Open(view, new TextRange(offset));
            return true;
        }

        /// <summary>
        /// Formats one value with an F# printf format string, for example "%A" printing an option's
        /// contents.
        /// </summary>
        private static string Sprintf<T>(string format, T value)
        {
            FSharpFunc<T, string> formatter = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<T, string>>(
                new PrintfFormat<FSharpFunc<T, string>, Unit, string, string, T>(format));
            return formatter.Invoke(value);
        }
    }
}
