/*
 * Supports code completion for F# text in an Actipro syntax editor by reading lexer tokens
 * backward from the caret through an ITextSnapshotReader. getPositionalInfo works out what sits
 * before the caret: a dot after a closing bracket, a dot after a dotted name, or a partly typed
 * identifier. It uses the mutually recursive searchName and searchDot to collect the dotted path.
 * getArgIndexAndName folds over up to 100 preceding tokens to find which argument of which call
 * the caret is in. Token kinds are tested by pattern functions that return an F# option, with null
 * standing for None; the read methods move the reader backward as they go, so its final position
 * depends on how far a search went.
 */
namespace Garviro.CC;

using System;
using System.Collections.Generic;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static class Utilities
{
    /// <summary>
    /// Fills the unused cells of the table and is also returned for glyphs that fall outside it.
    /// </summary>
    private const int NoImage = 60;

    // Rows are glyph groups (glyph / 6), columns the access kind (glyph % 6).
    private static readonly int[][] glyphImages =
    {
        new[] { 4, 2, NoImage, 3, 1, NoImage },
        new[] { 9, 7, NoImage, 8, 6, NoImage },
        new[] { 13, 11, NoImage, 12, 10, NoImage },
        new[] { 18, 16, NoImage, 17, 15, NoImage },
        new[] { 18, 16, NoImage, 17, 15, NoImage },
        new[] { 22, 20, NoImage, 21, 19, NoImage },
        new[] { NoImage, NoImage, NoImage, NoImage, NoImage, NoImage },
        new[] { 30, 28, NoImage, 29, 27, NoImage },
        new[] { 36, 34, NoImage, 35, NoImage, NoImage },
        new[] { NoImage, NoImage, NoImage, NoImage, NoImage, NoImage },
        new[] { NoImage, NoImage, NoImage, NoImage, NoImage, NoImage },
        new[] { NoImage, NoImage, NoImage, NoImage, NoImage, NoImage },
        new[] { 41, 39, 9, 40, 38, NoImage },
        new[] { 26, 24, NoImage, 25, 23, NoImage },
        new[] { 49, 48, NoImage, NoImage, NoImage, NoImage },
        new[] { 42, 42, 42, 42, 42, 42 },
        new[] { NoImage, NoImage, NoImage, NoImage, NoImage, NoImage },
        new[] { 47, 45, NoImage, 46, 44, NoImage },
        new[] { 53, 51, NoImage, 52, 50, NoImage },
        new[] { NoImage, NoImage, NoImage, NoImage, NoImage, NoImage },
        new[] { 4, 2, NoImage, 3, 1, NoImage },
        new[] { 4, 2, NoImage, 3, 1, NoImage },
        new[] { 18, 16, 18, 17, 15, NoImage },
        new[] { 30, 28, NoImage, 29, 27, NoImage },
        new[] { 30, 28, NoImage, 29, 27, NoImage },
        new[] { NoImage, NoImage, NoImage, NoImage, NoImage, NoImage },
        new[] { NoImage, NoImage, NoImage, NoImage, NoImage, NoImage },
        new[] { NoImage, NoImage, NoImage, NoImage, NoImage, NoImage },
    };

    /// <summary>
    /// Splits the glyph into row glyph / 6 and column glyph % 6: glyph 13 gives row 2, column 1,
    /// image 11, and glyph 75 gives row 12, column 3, image 40. Every row has six entries, so the
    /// column cannot overflow. C# division truncates toward zero, so glyph -1 gives row 0 and
    /// column -1 and is caught by the j &lt; 0 test.
    /// </summary>
    public static CommonImage getCommonImage(int glyph)
    {
        int i = glyph / 6;
        int j = glyph % 6;
        if (i < 0 || i >= glyphImages.Length || j < 0)
        {
            return (CommonImage)NoImage;
        }
        return (CommonImage)glyphImages[i][j];
    }

    /// <summary>
    /// Applies the id test f to the token's Id; a null token gives null, which is F# None, so
    /// callers need no separate null check.
    /// </summary>
    public static FSharpOption<T> tokenPattern<T>(FSharpFunc<int, FSharpOption<T>> f, IToken token)
    {
        if (object.ReferenceEquals(token, null))
        {
            return null;
        }
        else
        {
            return f.Invoke(token.Id);
        }
    }

    /// <summary>
    /// Like defaultToken and operatorToken, forwards a token test held by
    /// Garviro.REPL.CodeCompletion; the pattern methods and ArgumentFolder treat a non-null result
    /// as a match.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IToken, FSharpOption<Unit>> identifierToken
    {
        get
        {
            return Garviro.REPL.CodeCompletion.identifierToken;
        }
    }

    /// <summary>
    /// closeBracketPattern accepts this kind or operatorToken for a bracket, while ArgumentFolder
    /// expects commas and round brackets under this kind and angle brackets under operatorToken.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IToken, FSharpOption<Unit>> defaultToken
    {
        get
        {
            return Garviro.REPL.CodeCompletion.defaultToken;
        }
    }

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IToken, FSharpOption<Unit>> operatorToken
    {
        get
        {
            return Garviro.REPL.CodeCompletion.operatorToken;
        }
    }

    /// <summary>
    /// Reads tokens backward from the reader's current one, capped at 100, drops null tokens, and
    /// folds them with ArgumentFolder from (depth 0, index 0, no name). The first state carrying a
    /// name is returned as (argument index, (name, end offset)). Trace for "f (a, g(b), c" with the
    /// caret after c: the first comma gives index 1, g(b)'s brackets raise and restore the depth,
    /// the next comma gives index 2, the "(" before a drops the depth to -1, and f yields (2, ("f",
    /// end of f)). Returns None if no name appears within the cap.
    /// </summary>
    public static FSharpOption<Tuple<int, Tuple<string, int>>> getArgIndexAndName(ITextSnapshotReader reader)
    {
        FSharpFunc<Tuple<int, int, FSharpOption<Tuple<string, int>>>, FSharpFunc<Tuple<IToken, string>, Tuple<int, int, FSharpOption<Tuple<string, int>>>>> folder = new ArgumentFolderFactory();
        // The Seq pipeline is lazy, so the reader moves back only until TryPick finds a match or
        // the sequence ends.
        return SeqModule.TryPick<Tuple<int, int, FSharpOption<Tuple<string, int>>>, Tuple<int, Tuple<string, int>>>(
            new PickArgument(),
            SeqModule.Scan<Tuple<IToken, string>, Tuple<int, int, FSharpOption<Tuple<string, int>>>>(
                folder,
                new Tuple<int, int, FSharpOption<Tuple<string, int>>>(0, 0, null),
                SeqModule.Filter<Tuple<IToken, string>>(new HasToken(), SeqModule.Truncate<Tuple<IToken, string>>(100, readTokensReverse(reader)))));
    }

    /// <summary>
    /// Yields the reader's current token first, then each earlier one until the snapshot start; the
    /// reader moves as the sequence is enumerated, and the text is taken from TokenText after each
    /// read.
    /// </summary>
    private static IEnumerable<Tuple<IToken, string>> readTokensReverse(ITextSnapshotReader reader)
    {
        yield return new Tuple<IToken, string>(reader.Token, reader.TokenText);
        while (!reader.IsAtSnapshotStart)
        {
            IToken token = reader.ReadTokenReverse();
            string tokenText = reader.TokenText;
            yield return new Tuple<IToken, string>(token, tokenText);
        }
    }

    /// <summary>
    /// Looks at the token before the reader's position, with its text taken as that token's length
    /// back, without calling a Read method; None at the snapshot start or when no token is found.
    /// </summary>
    public static FSharpOption<Tuple<IToken, string>> peekReverse(ITextSnapshotReader reader)
    {
        if (reader.IsAtSnapshotStart)
        {
            return null;
        }

        var token = reader.PeekTokenReverse();
        if (object.ReferenceEquals(token, null))
        {
            return null;
        }

        var tokenText = reader.PeekTextReverse(token.Length);
        return FSharpOption<Tuple<IToken, string>>.Some(new Tuple<IToken, string>(token, tokenText));
    }

    /// <summary>
    /// Unlike peekReverse, this moves the reader back one token; the token inside Some may still be
    /// null, which the search loops allow for.
    /// </summary>
    public static FSharpOption<Tuple<IToken, string>> readReverse(ITextSnapshotReader reader)
    {
        if (reader.IsAtSnapshotStart)
            return null;

        var token = reader.ReadTokenReverse();
        var tokenText = reader.TokenText;

        return FSharpOption<Tuple<IToken, string>>.Some(new Tuple<IToken, string>(token, tokenText));
    }

    /// <summary>
    /// Gives Some () only for a "." that the lexer marks as an operator.
    /// </summary>
    public static FSharpOption<Unit> dotPattern(IToken token, string text)
    {
        if (operatorToken.Invoke(token) is not null && text == ".")
        {
            return FSharpOption<Unit>.Some(null);
        }
        return null;
    }

    public static FSharpOption<Unit> closeBracketPattern(IToken token, string text)
    {
        // Either kind is accepted so ")" and "]" match whichever kind the lexer gives them; "}"
        // and ">" never match.
        if ((operatorToken.Invoke(token) is not null || defaultToken.Invoke(token) is not null)
            && (text == ")" || text == "]"))
        {
            return FSharpOption<Unit>.Some(null);
        }
        return null;
    }

    public static FSharpOption<Unit> whitespacePattern(IToken token, string text)
    {
        // String.IsNullOrWhiteSpace also holds for empty text, so an empty default token counts as
        // whitespace.
        if (defaultToken.Invoke(token) is not null && String.IsNullOrWhiteSpace(text))
        {
            return FSharpOption<Unit>.Some(null);
        }
        return null;
    }

    public static FSharpOption<string> identifierPattern(IToken token, string text)
    {
        if (identifierToken.Invoke(token) is null)
        {
            return null;
        }
        // Double-backtick names are unwrapped: "``my name``" yields "my name" and "````" yields an
        // empty name; a lone "``" is too short and is returned as it is.
        if (text.Length >= 4 && text.StartsWith("``") && text.EndsWith("``"))
        {
            return FSharpOption<string>.Some(text.Substring(2, text.Length - 4));
        }
        return FSharpOption<string>.Some(text);
    }

    /// <summary>
    /// For "List.ma" the last token "ma" is an identifier, searchDot finds the dot and searchName
    /// finds "List", giving PartialName(["List"], "ma"). For "xs." it gives DotAfterName(["xs"]),
    /// and for "f(x)." it gives DotAfterCloseBrace. Anything else, including an empty snapshot,
    /// gives NoInformation.
    /// </summary>
    public static PositionalInfo getPositionalInfo(ITextSnapshotReader reader)
    {
        // Skips whitespace directly before the caret, so "List. " is treated like "List.".
        while (isWhitespaceBefore(reader))
        {
            reader.ReadTokenReverse();
        }

        FSharpOption<Tuple<IToken, string>> last = readReverse(reader);

        if (last is not null && dotPattern(last.Value.Item1, last.Value.Item2) is not null)
        {
            // Only peeks, so a token that is not a bracket is still there for searchName to read.
            FSharpOption<Tuple<IToken, string>> previous = peekReverse(reader);
            if (previous is not null && closeBracketPattern(previous.Value.Item1, previous.Value.Item2) is not null)
            {
                return PositionalInfo.DotAfterCloseBrace;
            }
            return PositionalInfo.NewDotAfterName(searchName(reader));
        }

        if (last is not null)
        {
            FSharpOption<string> partialName = identifierPattern(last.Value.Item1, last.Value.Item2);
            if (partialName is not null)
            {
                // searchDot runs after the identifier has been read, so the qualifier is the
                // dotted path before it, empty if there is none.
                return PositionalInfo.NewPartialName(searchDot(reader), partialName.Value);
            }
        }

        return PositionalInfo.NoInformation;
    }

    /// <summary>
    /// Reads back to the next identifier, asks searchDot for the path before it and appends the
    /// name, so the array comes out outermost first. For "System.Collections.Generic." the two
    /// methods recurse once per segment and return ["System", "Collections", "Generic"]. Any other
    /// token or the snapshot start gives an empty array.
    /// </summary>
    private static string[] searchName(ITextSnapshotReader reader)
    {
        while (true)
        {
            FSharpOption<Tuple<IToken, string>> input = readReverse(reader);
            if (input is not null)
            {
                FSharpOption<string> name = identifierPattern(input.Value.Item1, input.Value.Item2);
                if (name is not null)
                {
                    List<string> names = new List<string>(searchDot(reader));
                    names.Add(name.Value);
                    return names.ToArray();
                }
            }

            if (input is null)
            {
                break;
            }
            // A whitespace or null token lets the loop continue; any other token ends the search
            // with that token already consumed.
            if (whitespacePattern(input.Value.Item1, input.Value.Item2) is null && input.Value.Item1 is not null)
            {
                break;
            }
        }
        return new string[0];
    }

    /// <summary>
    /// Reads back past whitespace to a dot and then hands over to searchName, so "List . ma" still
    /// yields ["List"]; any other token or the snapshot start means there is no qualifier.
    /// </summary>
    private static string[] searchDot(ITextSnapshotReader reader)
    {
        while (true)
        {
            FSharpOption<Tuple<IToken, string>> input = readReverse(reader);
            if (input is null)
            {
                break;
            }
            if (dotPattern(input.Value.Item1, input.Value.Item2) is not null)
            {
                return searchName(reader);
            }
            if (whitespacePattern(input.Value.Item1, input.Value.Item2) is null && input.Value.Item1 is not null)
            {
                break;
            }
        }
        return new string[0];
    }

    /// <summary>
    /// Peeks only, leaving getPositionalInfo to consume the token; false at the snapshot start or
    /// when no token is found.
    /// </summary>
    private static bool isWhitespaceBefore(ITextSnapshotReader reader)
    {
        FSharpOption<Tuple<IToken, string>> previous = peekReverse(reader);
        if (previous is not null)
        {
            return whitespacePattern(previous.Value.Item1, previous.Value.Item2) is not null;
        }
        return false;
    }

    /// <summary>
    /// True when the text ends in an operator character; the code treats "." as an operator token.
    /// </summary>
    public static bool endsWithOperator(string text)
    {
        // An empty string gives false; "x |>" gives true through '>', while "x" gives false.
        return text.Length > 0 && "!%&*+-./<=>?@^|~".IndexOf(text[text.Length - 1]) >= 0;
    }

    /// <summary>
    /// Forwards a string formatter held by Garviro.REPL.CodeCompletion.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<string, string> escape
    {
        get
        {
            return Garviro.REPL.CodeCompletion.textFormatter;
        }
    }

    /// <summary>
    /// Function object testing a token id; returns Some () for either identifier kind and None
    /// otherwise.
    /// </summary>
    [Serializable]
    internal class IdentifierId
        : FSharpFunc<int, FSharpOption<Unit>>
    {
        internal IdentifierId() { }

        public override FSharpOption<Unit> Invoke(int id)
        {
            // Identifiers come in two token kinds, lower-case and upper-case ones.
            if (id == (int)FSharpTokenColorKind.Identifier || id == (int)FSharpTokenColorKind.UpperIdentifier)
            {
                return FSharpOption<Unit>.Some(null);
            }
            return null;
        }
    }

    /// <summary>
    /// Wraps an id test with tokenPattern so it applies to a whole token, with a null token giving
    /// None; DefaultTokenFilter and OperatorTokenFilter do the same for their kinds.
    /// </summary>
    [Serializable]
    internal class IdentifierTokenFilter
        : FSharpFunc<IToken, FSharpOption<Unit>>
    {
        public FSharpFunc<int, FSharpOption<Unit>> f;
        internal IdentifierTokenFilter(FSharpFunc<int, FSharpOption<Unit>> f)
        {
            this.f = f;
        }
        public override FSharpOption<Unit> Invoke(IToken token)
        {
            return Utilities.tokenPattern(f, token);
        }
    }

    [Serializable]
    internal class DefaultId
        : FSharpFunc<int, FSharpOption<Unit>>
    {
        internal DefaultId() { }

        public override FSharpOption<Unit> Invoke(int id)
        {
            // The default token kind covers punctuation such as commas and brackets as well as
            // whitespace.
            if (id == (int)FSharpTokenColorKind.Default)
            {
                return FSharpOption<Unit>.Some(null);
            }
            return null;
        }
    }

    [Serializable]
    internal class DefaultTokenFilter
        : FSharpFunc<IToken, FSharpOption<Unit>>
    {
        public FSharpFunc<int, FSharpOption<Unit>> f;
        internal DefaultTokenFilter(FSharpFunc<int, FSharpOption<Unit>> f)
        {
            this.f = f;
        }
        public override FSharpOption<Unit> Invoke(IToken token)
        {
            return Utilities.tokenPattern(f, token);
        }
    }

    /// <summary>
    /// Function object returning Some () only for the operator kind.
    /// </summary>
    [Serializable]
    internal class OperatorId
        : FSharpFunc<int, FSharpOption<Unit>>
    {
        internal OperatorId() { }

        public override FSharpOption<Unit> Invoke(int id)
        {
            // The operator kind is used to spot dots, closing brackets and angle brackets.
            if (id == (int)FSharpTokenColorKind.Operator)
            {
                return FSharpOption<Unit>.Some(null);
            }
            return null;
        }
    }

    [Serializable]
    internal class OperatorTokenFilter
        : FSharpFunc<IToken, FSharpOption<Unit>>
    {
        public FSharpFunc<int, FSharpOption<Unit>> f;
        internal OperatorTokenFilter(FSharpFunc<int, FSharpOption<Unit>> f)
        {
            this.f = f;
        }
        public override FSharpOption<Unit> Invoke(IToken token)
        {
            return Utilities.tokenPattern(f, token);
        }
    }

    /// <summary>
    /// Holds one fold state: the bracket depth relative to the caret, the argument index so far,
    /// and a name set only on the step that finds the called function. Invoke applies one token
    /// read backward and returns the next state.
    /// </summary>
    [Serializable]
    internal class ArgumentFolder
        : FSharpFunc<Tuple<IToken, string>, Tuple<int, int, FSharpOption<Tuple<string, int>>>>
    {
        public int parenDepth;
        public int argIndex;
        public FSharpOption<Tuple<string, int>> name;
        internal ArgumentFolder(int parenDepth, int argIndex, FSharpOption<Tuple<string, int>> name)
        {
            this.parenDepth = parenDepth;
            this.argIndex = argIndex;
            this.name = name;
        }
        public override Tuple<int, int, FSharpOption<Tuple<string, int>>> Invoke(Tuple<IToken, string> tupledArg)
        {
            var token = tupledArg.Item1;
            var text = tupledArg.Item2;
            FSharpOption<Tuple<string, int>> none = null;

            if (text == "," && Utilities.defaultToken.Invoke(token) is not null)
            {
                // A comma counts only outside nested groups, at depth 0 or below, so commas inside
                // g(b, c) leave the index unchanged.
                int index = parenDepth <= 0 ? argIndex + 1 : argIndex;
                return Tuple.Create(parenDepth, index, none);
            }

            // Reading backward, ")" or ">" enters a nested group, so depth rises, and the matching
            // "(" or "<" lowers it again. Round brackets must be default tokens and angle brackets
            // operator tokens to match here.
            if ((text == ")" && Utilities.defaultToken.Invoke(token) is not null)
                || (text == ">" && Utilities.operatorToken.Invoke(token) is not null))
            {
                return Tuple.Create(parenDepth + 1, argIndex, none);
            }

            if ((text == "(" && Utilities.defaultToken.Invoke(token) is not null)
                || (text == "<" && Utilities.operatorToken.Invoke(token) is not null))
            {
                return Tuple.Create(parenDepth - 1, argIndex, none);
            }

            // Depth below zero means an unmatched "(" or "<" has been passed, so the next
            // identifier is taken as the called name, paired with its end offset; identifiers at
            // depth 0 or above are arguments and are ignored.
            if (Utilities.identifierToken.Invoke(token) is not null && parenDepth < 0)
            {
                return Tuple.Create(parenDepth, argIndex, FSharpOption<Tuple<string, int>>.Some(Tuple.Create(text, token.EndOffset)));
            }

            // Every other token, whitespace included, keeps depth and index and clears the name.
            return Tuple.Create(parenDepth, argIndex, none);
        }
    }

    /// <summary>
    /// Curried form that SeqModule.Scan expects: given a state it returns an ArgumentFolder holding
    /// it, which then takes the next token.
    /// </summary>
    [Serializable]
    internal class ArgumentFolderFactory
        : FSharpFunc<Tuple<int, int, FSharpOption<Tuple<string, int>>>, FSharpFunc<Tuple<IToken, string>, Tuple<int, int, FSharpOption<Tuple<string, int>>>>>
    {
        internal ArgumentFolderFactory() { }

        public override FSharpFunc<Tuple<IToken, string>, Tuple<int, int, FSharpOption<Tuple<string, int>>>> Invoke(Tuple<int, int, FSharpOption<Tuple<string, int>>> tupledArg)
        {
            return new ArgumentFolder(tupledArg.Item1, tupledArg.Item2, tupledArg.Item3);
        }
    }

    /// <summary>
    /// States without a name, including Scan's initial (0, 0, None), give None so TryPick keeps
    /// reading.
    /// </summary>
    [Serializable]
    internal class PickArgument
        : FSharpFunc<Tuple<int, int, FSharpOption<Tuple<string, int>>>, FSharpOption<Tuple<int, Tuple<string, int>>>>
    {
        internal PickArgument() { }

        public override FSharpOption<Tuple<int, Tuple<string, int>>> Invoke(Tuple<int, int, FSharpOption<Tuple<string, int>>> state)
        {
            if (state.Item3 is not null)
            {
                var x = state.Item3.Value;
                var argIndex = state.Item2;
                return FSharpOption<Tuple<int, Tuple<string, int>>>.Some(new Tuple<int, Tuple<string, int>>(argIndex, x));
            }
            return null;
        }
    }

    /// <summary>
    /// Drops pairs whose token is null, so ArgumentFolder only sees real tokens.
    /// </summary>
    [Serializable]
    internal class HasToken
        : FSharpFunc<Tuple<IToken, string>, bool>
    {
        internal HasToken() { }

        public override bool Invoke(Tuple<IToken, string> x)
        {
            return !object.ReferenceEquals(x.Item1, null);
        }
    }

    /// <summary>
    /// Forwards each string to Garviro.Utilities.ActiproHtml.escape.
    /// </summary>
    [Serializable]
    internal class EscapeHtml
        : FSharpFunc<string, string>
    {
        internal EscapeHtml() { }

        public override string Invoke(string x)
        {
            return Garviro.Utilities.ActiproHtml.escape(x);
        }
    }
}
