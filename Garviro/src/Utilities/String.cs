using System.Text;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class String
    {
        public static byte[] toBytes(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// The text between the first start marker and the end marker after it; None when either
        /// is missing.
        /// </summary>
        public static FSharpOption<string> between(string start, string end, string text)
        {
            int from = text.IndexOf(start, System.StringComparison.Ordinal);
            if (from < 0) return null;
            from += start.Length;
            int to = text.IndexOf(end, from, System.StringComparison.Ordinal);
            return to < 0 ? null : FSharpOption<string>.Some(text.Substring(from, to - from));
        }
    }

    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Logging
    {
        public static void debug(string message) => System.Diagnostics.Debug.WriteLine(message);
    }

    /// <summary>
    /// Text placed in the editor's HTML tooltips and completion descriptions.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class ActiproHtml
    {
        public static string escape(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }
}
