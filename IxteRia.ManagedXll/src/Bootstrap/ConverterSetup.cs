/*
 * A static constructor fills both converter singletons in order: a new custom converter with state
 * 2, then the built-in converters are registered, then a new main converter with state 3.
 */
namespace Bootstrap
{
static class ConverterSetup
  {
[System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
internal static int InitStamp;
static ConverterSetup()
 {
IxteRia.ManagedXll.XlConversion.XlCustomConverter.instance = new IxteRia.ManagedXll.XlConversion.XlCustomConverter();
IxteRia.ManagedXll.XlConversion.XlCustomConverter.instanceInitState = 2;
IxteRia.ManagedXll.XlConversion.XlConverter.addBuiltInConverters(null);
IxteRia.ManagedXll.XlConversion.XlConverter.instance = new IxteRia.ManagedXll.XlConversion.XlConverter();
IxteRia.ManagedXll.XlConversion.XlConverter.instanceInitState = 3;
 }
    }
}
