using System.ComponentModel;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Option
    {
        /// <summary>
        /// Some when x is an a, else None.
        /// </summary>
        public static FSharpOption<a> ofType<a>(object x) => x is a y ? FSharpOption<a>.Some(y) : null;

        public static a orDefault<a>(a defaultValue, FSharpOption<a> x) => x == null ? defaultValue : x.Value;
    }

    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Enum
    {
        /// <summary>
        /// The [Description] text of an enum value, else its name.
        /// </summary>
        public static string GetDescription<a>(a value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)System.Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
