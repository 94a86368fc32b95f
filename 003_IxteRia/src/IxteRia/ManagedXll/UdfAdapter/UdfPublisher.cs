#pragma warning disable 1591

using System;

namespace IxteRia.ManagedXll.UdfAdapter
{
    public class UdfPublisher
    {
        /// <summary>
        /// Starts as an empty array rather than null, so code can enumerate it before any functions
        /// are registered.
        /// </summary>
        internal static XlFunctionRegInfo[] _regFuncs = new XlFunctionRegInfo[0];
        internal static bool _isInit = false;
        internal static IntPtr _thunks = IntPtr.Zero;
        internal static string _fakeFun = "";
        internal static string _fakeType = "";
        /// <summary>
        /// Created eagerly when the type is first touched, so this single instance exists before
        /// any other static member is read.
        /// </summary>
        internal static UdfPublisher _instance = new UdfPublisher();
    }
}
