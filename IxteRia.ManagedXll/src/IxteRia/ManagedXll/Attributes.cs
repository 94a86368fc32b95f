using System;

namespace IxteRia.ManagedXll
{
    /// <summary>Registers the function as volatile ("!" in its type text): Excel recalculates it on every calculation.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class XlVolatileAttribute : Attribute
    {
    }

    /// <summary>The static method runs in the background; its value reaches the cell through RTD.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XlAsyncAttribute : Attribute
    {
    }

    /// <summary>A static one-argument method converting its argument type into its return type for worksheet functions.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XlConverterAttribute : Attribute
    {
    }

    /// <summary>A static parameterless method run when the workbook holding its assembly opens.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XlWorkbookOpenAttribute : Attribute
    {
    }

    /// <summary>A static parameterless method run when the workbook holding its assembly closes.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XlWorkbookCloseAttribute : Attribute
    {
    }
}
