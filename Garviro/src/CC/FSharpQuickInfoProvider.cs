/*
 * Supplies hover popups for F# source in an Actipro SyntaxEditor, along with the token id
 * provider, the token type and a two-case throttle value. Hovering a character yields a word-range
 * context, and hovering the view margin yields a line context. RequestSession turns either context
 * into a popup. For words it first looks in the error array last given to SetCurrentErrorRanges
 * and shows a matching error message. Otherwise it asks the document for a data tip, but only for
 * identifier tokens. FSharpTokenId maps ids 1..maxTokens to string keys, FSharpToken carries one
 * such id with its span, and ThrottleState equates and orders by its case tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Lexing.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace Garviro.CC
{
  using CodeCompletion = Garviro.REPL.CodeCompletion;
  /// <summary>
  /// Quick info provider that handles two context kinds: word ranges, which show errors or data
  /// tips, and margin lines, which show the line number.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class FSharpQuickInfoProvider : QuickInfoProviderBase
  {
    /// <summary>
    /// The document is held for the provider's lifetime and is the only source of data tip text.
    /// </summary>
    internal FSharpQuickInfoProvider(SourceServices.FSharpDocument document) : base()
    {
      this.document = document;
    }

    /// <summary>
    /// Each entry is an error span, its classification and its message; only Item1 (span) and Item3
    /// (message) are read here.
    /// </summary>
    internal Tuple<TextSnapshotRange, IClassificationType, string>[] currentErrors;

    /// <summary>
    /// Stores the given array as is, replacing the previous set; every later word hover searches
    /// this array.
    /// </summary>
    public void SetCurrentErrorRanges(Tuple<TextSnapshotRange, IClassificationType, string>[] ranges)
    {
      this.currentErrors = ranges;
    }

    internal readonly SourceServices.FSharpDocument document;

    /// <summary>
    /// Lists exactly the two context types that GetContext can return.
    /// </summary>
    public override IEnumerable<Type> ContextTypes
    {
      get
      {
        Type[] contextTypes = new Type[]{typeof(TextRangeContext), typeof(LineNumberMarginContext)};
        return ArrayModule.ToSeq<Type>(contextTypes);
      }
    }

    /// <summary>
    /// Character hits become a word range around the hit offset, and margin hits become the hit
    /// line index; any other hit type gives null, which RequestSession rejects.
    /// </summary>
    public override object GetContext(IHitTestResult hitTestResult)
    {
      if (hitTestResult.Type == HitTestResultType.Character)
      {
        return this.GetContext(hitTestResult.View, hitTestResult.Offset);
      }
      else
      {
        if (hitTestResult.Type == HitTestResultType.ViewMargin)
        {
          TextPosition position = hitTestResult.Position;
          return new LineNumberMarginContext(position.Line);
        }
        else
        {
          return null;
        }
      }
    }

    public override object GetContext(IEditorView view, int offset)
    {
      // The context covers the whole word around the offset, so the error lookup and the tip apply
      // to the word rather than to a single character.
      TextRange range = view.CurrentSnapshot.GetWordTextRange(offset);
      return new TextRangeContext(range);
    }

    /// <summary>
    /// Returns true when the context was handled, even in one case where no popup opens; returns
    /// false for null, unknown contexts, non-identifier tokens and margin lines that cannot be
    /// placed.
    /// </summary>
    public override bool RequestSession(IEditorView view, object context)
    {
      QuickInfoSession session = new QuickInfoSession();
      session.Context = context;
      if (context != null)
      {
        if (context is TextRangeContext)
        {
          TextRangeContext textRangeContext = (TextRangeContext)context;
          // Takes the first stored error that the ErrorAtRange test accepts for this view and
          // word; when one matches, the error message takes priority over any data tip.
          FSharpOption<Tuple<TextSnapshotRange, IClassificationType, string>> matchValue = ArrayModule.TryPick<Tuple<TextSnapshotRange, IClassificationType, string>, Tuple<TextSnapshotRange, IClassificationType, string>>(new CodeCompletion.ErrorAtRange(view, textRangeContext), this.currentErrors);
          if (matchValue != null)
          {
            Tuple<TextSnapshotRange, IClassificationType, string> value = matchValue.Value;
            TextSnapshotRange range = value.Item1;
            string errorDescription = value.Item3;
            // The message is escaped before being used as HTML content, and the popup anchors to
            // the error's own range rather than to the hovered word.
            session.Content = new HtmlContentProvider(Utilities.escape.Invoke(errorDescription)).GetContent();
            session.Open(view, range.TextRange);
            return true;
          }
          else
          {
            ITextSnapshot snapshot = view.CurrentSnapshot;
            // The reader is positioned at the start of the word so that Token and TokenText
            // describe the hovered token.
            ITextSnapshotReader reader = snapshot.GetReader(textRangeContext.Range.StartOffset);
            IToken token = reader.Token;
            // Only identifier tokens get a tip lookup. Any other
            // token declines the session.
            if (Utilities.identifierToken.Invoke(token) != null)
            {
              string tokenText = reader.TokenText;
              int line = reader.Position.Line;
              int col = reader.Position.Character + 1;
              PositionalInfo positionalInfo = Utilities.getPositionalInfo(reader);
              // Builds a formatter that prints line, column, names and residual text for the debug
              // log.
              FSharpFunc<Tuple<int, int, string[], string>, string> quickInfoFormat = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<Tuple<int, int, string[], string>, string>>(new PrintfFormat<FSharpFunc<Tuple<int, int, string[], string>, string>, Unit, string, string, Tuple<int, int, string[], string>>("quickInfo: %A\n"));
              // These names only feed the debug log; the names passed to GetDataTipText are built
              // separately by PriorNamesWithTokenText from the same token text and positional
              // info.
              string[] names = SeqModule.ToArray<string>(new CodeCompletion.PriorNamesWithToken(tokenText, positionalInfo, null, null, 0, null));
              Garviro.Utilities.Logging.debug(quickInfoFormat.Invoke(new Tuple<int, int, string[], string>(line, col, names, positionalInfo.Residual)));
              FSharpOption<string> result = document.GetDataTipText(new Tuple<int, int>(line, col), SeqModule.ToArray<string>(new CodeCompletion.PriorNamesWithTokenText(tokenText, positionalInfo, null, null, 0, null)));
              if (result != null)
              {
                string tipText = result.Value;
                // A missing or blank tip leaves the session unopened, yet true is still returned
                // below, so an identifier hover counts as handled either way.
                if (!string.IsNullOrWhiteSpace(tipText))
                {
                  session.Content = new HtmlContentProvider(tipText).GetContent();
                  session.Open(view, textRangeContext.Range);
                }
              }
              return true;
            }
            else
            {
              return false;
            }
          }
        }
        else if (context is LineNumberMarginContext)
        {
          LineNumberMarginContext lineNumberMarginContext = (LineNumberMarginContext)context;
          session.Content = new HtmlContentProvider(string.Format("Line number: <b>{0}</b>", lineNumberMarginContext.LineIndex + 1)).GetContent();
          // The margin is looked up by the key "Line Number"; if it is absent, or the line has no
          // view line, no popup opens and false is returned.
          IEditorViewMargin marginObj = view.Margins["Line Number"];
          IEditorViewLine viewLine = view.GetViewLine(new TextPosition(lineNumberMarginContext.LineIndex, 0));
          if (object.ReferenceEquals(marginObj, null) == false)
          {
            if (object.ReferenceEquals(viewLine, null) == false)
            {
              // Starts from the line's bounds in view coordinates, then moves X to 0 and sets the
              // width to the margin's rendered width, so the rect covers the margin cell for that
              // line; PlacementMode.Bottom opens the popup below it.
              Rect rect = view.TransformFromTextArea(viewLine.Bounds);
              rect.X = 0;
              Size renderSize = ((UIElement)marginObj.VisualElement).RenderSize;
              rect.Width = renderSize.Width;
              session.Open(view, PlacementMode.Bottom, (UIElement)view.VisualElement, rect);
              return true;
            }
            else
            {
              return false;
            }
          }
          else
          {
            return false;
          }
        }
        else
        {
          return false;
        }
      }
      else
      {
        return false;
      }
    }
  }

  /// <summary>
  /// Token id provider whose valid ids run from 1 to maxTokens, each with a key at index id - 1.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class FSharpTokenId : TokenIdProviderBase
  {
    /// <summary>
    /// keys must hold at least maxTokens entries, because GetKey reads keys[id - 1] for every id up
    /// to maxTokens.
    /// </summary>
    internal FSharpTokenId(int maxTokens, string[] keys) : base()
    {
      this.maxTokens = maxTokens;
      this.keys = keys;
    }

    /// <summary>Keys "FSharpTokenKey1" to "FSharpTokenKey{maxTokens}".</summary>
    internal FSharpTokenId(int maxTokens) : base()
    {
      this.maxTokens = maxTokens;
      // maxTokens is assigned before the key sequence is built, and this instance is handed to
      // TokenKeySequence.
      this.keys = SeqModule.ToArray<string>(new CodeCompletion.TokenKeySequence(this, 0, null, 0, null));
    }

    internal readonly int maxTokens;

    public override int MinId
    {
      get
      {
        return 1;
      }
    }

    public override int MaxId
    {
      get
      {
        return this.maxTokens;
      }
    }

    internal readonly string[] keys;

    /// <summary>
    /// Valid ids are 1 through maxTokens inclusive; with maxTokens 0 or less, no id is valid.
    /// </summary>
    public override bool ContainsId(int id)
    {
      if (id >= 1)
      {
        return id <= this.maxTokens;
      }
      else
      {
        return false;
      }
    }

    public override string GetDescription(int id)
    {
      // The description only echoes the id, formatted with the invariant culture so the digits do
      // not depend on locale.
      return "Token Description " + id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For example, with maxTokens 3, id 3 gives keys[2], while id 0 or id 4 gives an empty string
    /// instead of throwing.
    /// </summary>
    public override string GetKey(int id)
    {
      if (this.ContainsId(id))
      {
        return this.keys[id - 1];
      }
      else
      {
        return "";
      }
    }
  }

  /// <summary>
  /// Lexer token carrying a fixed id; the span is set through the base class properties.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class FSharpToken : TokenBase
  {
    internal FSharpToken(int id) : base()
    {
      this.id = id;
    }

    /// <summary>
    /// Chains to the id constructor first, then fills in the offset, length and start and end
    /// positions.
    /// </summary>
    internal FSharpToken(int startOffset, int length, TextPosition startPosition, TextPosition endPosition, int id) : this(id)
    {
      this.StartOffset = startOffset;
      this.Length = length;
      this.StartPosition = startPosition;
      this.EndPosition = endPosition;
    }

    internal readonly int id;

    public override int Id
    {
      get
      {
        return this.id;
      }
    }
  }

  /// <summary>
  /// Two-case value with one shared instance per case: tag 0 is IgnoreEvents and tag 1 is
  /// ProcessEvents.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class ThrottleState : IEquatable<ThrottleState>, IStructuralEquatable, IComparable<ThrottleState>, IComparable, IStructuralComparable
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly int _tag;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly ThrottleState _unique_IgnoreEvents = new ThrottleState(0);
    [DebuggerNonUserCode]
    internal ThrottleState(int _tag)
    {
      this._tag = _tag;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public static ThrottleState IgnoreEvents
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      get
      {
        return ThrottleState._unique_IgnoreEvents;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public bool IsIgnoreEvents
    {
      [DebuggerNonUserCode]
      get
      {
        return this.Tag == 0;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly ThrottleState _unique_ProcessEvents = new ThrottleState(1);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public static ThrottleState ProcessEvents
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      get
      {
        return ThrottleState._unique_ProcessEvents;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public bool IsProcessEvents
    {
      [DebuggerNonUserCode]
      get
      {
        return this.Tag == 1;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public int Tag
    {
      [DebuggerNonUserCode]
      get
      {
        return this._tag;
      }
    }

    [System.Runtime.CompilerServices.SpecialName]
    [DebuggerNonUserCode]
    internal object __DebugDisplay()
    {
      // Produces the debugger display text by formatting this value with the "%+0.8A" pattern.
      PrintfFormat<FSharpFunc<ThrottleState, string>, Unit, string, string, string> format = new PrintfFormat<FSharpFunc<ThrottleState, string>, Unit, string, string, string>("%+0.8A");
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ThrottleState, string>>(format).Invoke(this);
    }

    /// <summary>
    /// Orders by tag difference, so IgnoreEvents compared with ProcessEvents gives -1 and the
    /// reverse gives 1; a null argument sorts before any instance.
    /// </summary>
    public int CompareTo(ThrottleState obj)
    {
      if (!object.ReferenceEquals(this, null))
      {
        if (!object.ReferenceEquals(obj, null))
        {
          int thisTag = this._tag;
          int thatTag = obj._tag;
          if (thisTag == thatTag)
          {
            return 0;
          }
          else
          {
            return thisTag - thatTag;
          }
        }
        else
        {
          return 1;
        }
      }
      else
      {
        if (!object.ReferenceEquals(obj, null))
        {
          return -1;
        }
        else
        {
          return 0;
        }
      }
    }

    public int CompareTo(object obj)
    {
      // The cast throws InvalidCastException for an argument of another type; null passes through
      // and compares as less.
      return this.CompareTo((ThrottleState)obj);
    }

    /// <summary>
    /// The comparer is not used; ordering is the same as in CompareTo(ThrottleState).
    /// </summary>
    public int CompareTo(object obj, IComparer comp)
    {
      ThrottleState obj2 = (ThrottleState)obj;
      if (!object.ReferenceEquals(this, null))
      {
        if (!object.ReferenceEquals(obj2, null))
        {
          int thisTag = this._tag;
          int thatTag = obj2._tag;
          if (thisTag == thatTag)
          {
            return 0;
          }
          else
          {
            return thisTag - thatTag;
          }
        }
        else
        {
          return 1;
        }
      }
      else
      {
        if (!object.ReferenceEquals(obj2, null))
        {
          return -1;
        }
        else
        {
          return 0;
        }
      }
    }

    /// <summary>
    /// The hash equals the tag, 0 or 1, and the comparer is not used.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (object.ReferenceEquals(this, null))
      {
        return 0;
      }
      else
      {
        return this.Tag == 0 ? 0 : 1;
      }
    }

    public sealed override int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Equal exactly when both tags match; an argument of another type gives false, and the
    /// comparer is not used.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      if (object.ReferenceEquals(this, null))
      {
        return object.ReferenceEquals(obj, null);
      }
      else
      {
        ThrottleState objTyped = obj as ThrottleState;
        if (objTyped != null)
        {
          return this._tag == objTyped._tag;
        }
        else
        {
          return false;
        }
      }
    }

    public bool Equals(ThrottleState obj)
    {
      if (object.ReferenceEquals(this, null))
      {
        return object.ReferenceEquals(obj, null);
      }
      else
      {
        if (!object.ReferenceEquals(obj, null))
        {
          return this._tag == obj._tag;
        }
        else
        {
          return false;
        }
      }
    }

    /// <summary>
    /// Defers to the typed Equals; null or another type gives false.
    /// </summary>
    public sealed override bool Equals(object obj)
    {
      ThrottleState objTyped = obj as ThrottleState;
      if (objTyped != null)
      {
        return this.Equals(objTyped);
      }
      else
      {
        return false;
      }
    }
  }

}
