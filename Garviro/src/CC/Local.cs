/*
 * Builds a token tagger for a code document that maps F# compiler token colour kinds to the
 * highlighting types in FSharpClassificationTypes. The lambda casts each token's Id to
 * FSharpTokenColorKind, so the lexer feeding this tagger must give tokens those enum values as
 * Ids.
 */
using ActiproUtilities;
using ActiproSoftware.Text;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using Microsoft.FSharp.Core;
using ActiproSoftware.Text.Lexing;
using System;

namespace Garviro.CC {
    using _tok = Microsoft.FSharp.Compiler.SourceCodeServices.FSharpTokenColorKind;
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Local {
        public static SimpleTokenTagger MakeSimpleTokenTagger(ICodeDocument document) {
            // The lambda runs per token and reads only its Id, so two tokens of the same kind
            // always get the same classification.
            return new SimpleTokenTagger(document, arg => {
                switch ((_tok) arg.Id) {
                    // Plain Text tokens are shown with the delimiter style.
                    case _tok.Text:
                        return FSharpClassificationTypes.Delimiter;
                    // Upper-case and ordinary identifiers share one classification, so they are
                    // highlighted alike.
                    case _tok.UpperIdentifier:
                    case _tok.Identifier:
                        return FSharpClassificationTypes.Identifier;
                    case _tok.Keyword:
                        return FSharpClassificationTypes.Keyword;
                    case _tok.String:
                        return FSharpClassificationTypes.String;
                    case _tok.Comment:
                        return FSharpClassificationTypes.Comment;
                    case _tok.InactiveCode: // sections of code excluded due to #if
                        return FSharpClassificationTypes.InactiveCode;
                    case _tok.PreprocessorKeyword: 
                        return FSharpClassificationTypes.PreprocessorKeyword;
                    case _tok.Number: return FSharpClassificationTypes.Number;
                    case _tok.Operator: return FSharpClassificationTypes.Operator;
                    // Kinds not listed above, such as punctuation kinds, get null instead of a
                    // classification type.
                    default:
                        return null;
                }
            });
        }
    }
}
