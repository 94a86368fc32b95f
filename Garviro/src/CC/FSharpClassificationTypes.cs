/*
 * Exposes the classification types that F# syntax highlighting uses, each forwarded from static
 * state held in Garviro.REPL.CodeCompletion. A lookup helper resolves a type by key in three
 * steps: the shared dictionary, then the highlighting style registry, then a new type that it
 * registers with the given style. The tagger built in Local returns these properties for each
 * token.
 */
using System.Collections.Generic;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation;
using Microsoft.FSharp.Core;

namespace Garviro.CC {
    using CodeCompletion = Garviro.REPL.CodeCompletion;
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class FSharpClassificationTypes {
        [CompilationMapping(SourceConstructFlags.Value)]
        internal static IHighlightingStyleRegistry registry { get { return CodeCompletion.registry; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        internal static Dictionary<string, ClassificationType> cache { get { return CodeCompletion.classificationTypes; } }

        /// <summary>
        /// Returns the cached type when the dictionary has the key. Otherwise it asks the registry,
        /// and if the registry has nothing for the key, it creates and registers a type. The result
        /// is not added to the dictionary here, so a later call with the same key finds it in the
        /// registry instead.
        /// </summary>
        internal static IClassificationType check(string key, HighlightingStyle style) {
            ClassificationType v;
            if (cache.TryGetValue(key, out v))
                return v;
            var cl = registry.GetClassificationType(key);
            if (cl == null) {
                // The key is used as both the key and the description, and the style passed in
                // applies only when the type is created here.
                var ct = new ClassificationType(key, key);
                registry.Register(ct, style);
                return ct;
            }
            return cl;
        }

        [CompilationMapping(SourceConstructFlags.Value)]
        public static IClassificationType Comment { get { return CodeCompletion.commentClassificationType; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static IClassificationType Delimiter { get { return CodeCompletion.delimiterClassificationType; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static IClassificationType Identifier { get { return CodeCompletion.identifierClassificationType; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static IClassificationType Keyword { get { return CodeCompletion.keywordClassificationType; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static IClassificationType String { get { return CodeCompletion.stringClassificationType; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static IClassificationType InactiveCode { get { return CodeCompletion.inactiveCodeClassificationType; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static IClassificationType PreprocessorKeyword { get { return CodeCompletion.preprocessorKeywordClassificationType; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static IClassificationType Number { get { return CodeCompletion.numberClassificationType; } }
        [CompilationMapping(SourceConstructFlags.Value)]
        public static IClassificationType Operator { get { return CodeCompletion.operatorClassificationType; } }
    }
}
