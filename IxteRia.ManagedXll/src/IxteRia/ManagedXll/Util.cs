/*
 * Holds one static map from each CallInfo key to a string.
 */
#pragma warning disable 1591

using System.Collections.Generic;

namespace IxteRia.ManagedXll
{
    static partial class Util
    {
        internal static Dictionary<CallInfo, string> _callInfos = new Dictionary<CallInfo, string>();
    }
}
