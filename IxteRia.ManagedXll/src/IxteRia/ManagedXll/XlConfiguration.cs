/*
 * Returns the configured UDF source DLL paths in their configured order, silently dropping any
 * path that does not exist.
 */
using System.IO;
using System.Linq;

namespace IxteRia.ManagedXll
{
    internal static class XlConfiguration
    {
        internal static string[] getUserConfigUdfSourceDlls()
        {
            string[] udfFileSources = IxteRiaUserSettings.Instance.UdfFileSourceArray;
            return udfFileSources.Where(File.Exists).ToArray();
        }
    }
}
