using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IxteRia.ManagedXll.Rtd;
using IxteRia.Ribbon;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.Win32;
using Bootstrap;
using XlOper12 = IxteRia.ManagedXll.XlInterop.XlOper12;
using XlType12 = IxteRia.ManagedXll.XlInterop.XlType12;
using XlMRef12 = IxteRia.ManagedXll.XlInterop.XlMRef12;
using XlConverter = IxteRia.ManagedXll.XlConversion.XlConverter;

namespace IxteRia.ManagedXll
{
    /// <summary>
    /// Helper functions for custom functions
    /// </summary>
    [Serializable]
    public partial class Util
    {
        public static unsafe IntPtr CallRx<T>(IObservable<T> stream, string key, string rtdServer)
        {
            var ptr = XlFunctions.Rtd(rtdServer, new string[] { key });
            // A non-negative LastTopic after the Rtd call is taken as the topic to feed. Resetting
            // it to -1 keeps a later call from binding to the same topic. When it is negative,
            // nothing is subscribed and only the Rtd result is returned.
            int topic = IxteRiaRtdServer.LastTopic;
            if (topic >= 0)
            {
                IxteRiaRtdServer.LastTopic = -1;
                var to = XlConverter.Instance.GetConverterFromTtoObject<T>(new AddInSetup.CallerSizeFuncOne());
                var e = XlConverter.Instance.GetConverterFromTtoObject<Exception>(new AddInSetup.CallerSizeFuncTwo());
                if (to != null && e != null)
                {
                    IObserver<T> observer = new AddInSetup.TopicObserver<T>(topic, e.Value, to.Value);
                    // The subscription is stored under the topic, so its disposal is tied to that
                    // topic.
                    IxteRiaRtdServer.AddDisposableTopic<object>(topic, stream.Subscribe(observer));
                }
                else
                {
                    throw new InvalidOperationException("Rx : No converter found");
                }
            }
            return (IntPtr)ptr;
        }

        public static unsafe IntPtr CallAsync1<T>(FSharpAsync<T> fasync, string key, string rtdServer)
        {
            var ptr = XlFunctions.Rtd(rtdServer, new string[] { key });
            int topic = IxteRiaRtdServer.LastTopic;
            if (topic >= 0)
            {
                IxteRiaRtdServer.LastTopic = -1;

                var toObj = XlConverter.Instance.GetConverterFromTtoObject<T>(new AddInSetup.CallerSizeFuncThree());
                var e = XlConverter.Instance.GetConverterFromTtoObject<Exception>(new AddInSetup.CallerSizeFuncFour());
                if (toObj != null && e != null)
                {
                    var body = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(
                        new AddInSetup.CatchAsyncBinder<T>(fasync, topic, e.Value, toObj.Value));
                    FSharpAsync.Start(body, null);
                }
                else
                {
                    throw new InvalidOperationException("Async : no converter found");
                }
            }
            return (IntPtr)ptr;
        }

        public static unsafe IntPtr CallAsync2<T>(Delegate del, int delArgsCount, IntPtr[] args, string key, string rtdServer)
        {
            var ptr = XlFunctions.Rtd(rtdServer, new string[] { key });
            int topic = IxteRiaRtdServer.LastTopic;
            if (topic >= 0)
            {
                IxteRiaRtdServer.LastTopic = -1;
                var toObj = XlConverter.Instance.GetConverterFromTtoObject<T>(new AddInSetup.CallerSizeFuncFive());
                var e = XlConverter.Instance.GetConverterFromTtoObject<Exception>(new AddInSetup.CallerSizeFuncSix());
                if (toObj != null && e != null)
                {
                    //clone arguments
                    var xargs = args.Select(x => (IntPtr)XlOper12.Clone((XlOper12*)x)).ToArray();

                    var exec = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<T>(
                        new AddInSetup.DelegateAsyncInvoker<T>(del, delArgsCount, xargs));
                    var body = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(
                        new AddInSetup.CatchTopicBinder<T>(topic, e.Value, toObj.Value, exec));
                    FSharpAsync.Start(body, null);
                }
                else
                {
                    throw new InvalidOperationException("Async : no converter found");
                }
            }
            return (IntPtr)ptr;
        }

        /// <summary>
        /// Get a string that identifies a unique function call
        /// using the type name, the method name and the call arguments.
        /// The same call always gets the same GUID string.
        /// </summary>
        public unsafe static string GetCallHashCode(string typeName, string methodName, IntPtr[] args)
        {
            var caller = (XlOper12*)XlFunctions.XlCaller();
            var caller12 = *caller;

            // The key is built from the type name, the method name and the converted argument
            // values. Equal calls therefore return the GUID created on their first call. Entries
            // are only ever added, so the dictionary grows with each distinct call.
            var callInfo = new CallInfo(typeName, methodName, args.Select(x => XlInterop.convertToXlData((XlOper12*)x)).ToArray());
            if (_callInfos.ContainsKey(callInfo))
            {
                return _callInfos[callInfo];
            }
            var s = Guid.NewGuid().ToString();
            _callInfos.Add(callInfo, s);
            return s;
        }

        internal unsafe static Tuple<int, int> getXlOper12Size(XlOper12* ptr)
        {
            var x = *ptr;
            switch (x.XType)
            {
                case XlType12.XlTypeNum:
                case XlType12.XlTypeBool:
                case XlType12.XlTypeStr:
                case XlType12.XlTypeErr:
                case XlType12.XlTypeNil:
                case XlType12.XlTypeMissing:
                case XlType12.XlTypeInt:
                    return Tuple.Create(1, 1);
                case XlType12.XlTypeSRef:
                    // Rows and columns are inclusive ranges. For example, rows 2 to 4 give 3 rows.
                    return Tuple.Create(x.XSRef.Ref.RowLast - x.XSRef.Ref.RowFirst + 1,
                                        x.XSRef.Ref.ColLast - x.XSRef.Ref.ColFirst + 1);
                case XlType12.XlTypeMulti:
                    return Tuple.Create(x.XArray.Rows, x.XArray.Cols);
                case XlType12.XlTypeRef12:
                    var mref = *(XlMRef12*)x.XMRef.LpMRef;
                    return Tuple.Create(mref.Refs.RowLast - mref.Refs.RowFirst + 1,
                                        mref.Refs.ColLast - mref.Refs.ColFirst + 1);
                // Any other value type has no defined size, so it is rejected.
                default:
                    throw new ArgumentException("getXlOper12Size");
            }
        }
    }

    /// <summary>
    /// Methods to initialize IxteRia and register UDFs
    /// </summary>
    public static class Initializer
    {
        unsafe internal static void runRegistration(IntPtr* thunks, UdfAdapter.UdfPublisher client)
        {
            IntPtr xlThunksPtr = new IntPtr(thunks);
            client.SetThunks(xlThunksPtr);

            client.SetFakeFun("FA023BDAA");
            client.SetFakeType("QQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQ!");
            foreach (XlFunctionRegInfo f in UdfAdapter.UdfPublisher._regFuncs)
            {
                UdfInfo origin = f.UdfDetails;
                UdfInfo info = new UdfInfo("QQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQ!", origin.LabelText, origin.ArgumentText, "2",
                    origin.CategoryText, origin.FunHelpText,
                    origin.ArgsHelpList);
                // Each earlier function's delegate is freed before its entry is registered again
                // under the placeholder name.
                XlDelegates.freeDelegate(f.FunctionAddress);
                XlFunctions.RegisterUdf(new XlFunctionRegInfo(info, "FA023BDAA", f.FunctionAddress), null);
            }

            // Read before ReloadAssemblies, so the branch below sees the state from before the
            // reload.
            bool wasInit = UdfAdapter.UdfPublisher._isInit;
            client.ReloadAssemblies();

            var regFuncs = UdfAdapter.UdfPublisher._regFuncs;
            // [first part of re-registration of functions] clear defs, this will define them as #NAME
            if (regFuncs.Length == 0 && !wasInit)
            {
                XlFunctions.RegisterUdf(
                    new XlFunctionRegInfo(new UdfInfo("QQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQ!",
                                                      "FA023BDAA", "", //type
                                                      "2", "", "", new string[] { "" }),
                                          "FA023BDAA", IntPtr.Zero), null);
                client.SetRegInfoInit(true);
            }
            else
            {
                // [second part of re-registration]
                // register new functions from loaded dotnet assemblies
                // in Excel and update the memory position in the thunk's table
                for (int i = 0; i < regFuncs.Length; i++)
                {
                    var f = regFuncs[i];
                    XlFunctions.RegisterUdf(f, null);
                    // Entries are written by their position in regFuncs, so regFuncs must not be
                    // longer than the thunk table.
                    thunks[i] = f.FunctionAddress;
                }
            }
        }

        /// <summary>
        /// The global xll's entry, as autoOpenEmbedded is the bootstrap xll's: with a valid add-in
        /// licence, registers the functions of the libraries listed in the user settings into its
        /// thunk table.
        /// =REGISTER($XLL.PATH,$THUNKS.NAME,$THUNKS.COUNT)
        /// </summary>
        unsafe public static void autoOpen(IntPtr* thunks, int thunksCount)
        {
            if (IxteRia.Registration.LicenseChecker.HasValidLicense)
            {
                registerUdfs(thunks);
            }
        }

        /// <summary>
        /// What autoOpen does once the licence is valid: async and observable functions answer
        /// through the RTD server, so it is made sure of first.
        /// </summary>
        unsafe internal static void registerUdfs(IntPtr* thunks)
        {
            ensureRtdServerRegistered();
            runRegistration(thunks, UdfAdapter.UdfPublisher.Instance);
        }

        /// <summary>
        /// Connects the ribbons (direct XlRibbon subclasses) of the active workbook's embedded
        /// assemblies, replacing the ones connected for it before.
        /// </summary>
        public static void reloadEmbeddedRibbons()
        {
            var loadedAssemblies = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookCustomizationAssemblies();
            IxteRia.Ribbon.ExcelApplication.ReloadEmbeddedRibbons(UdfAdapter.getXlRibbonsFromAssemblies(loadedAssemblies));
        }

        /// <summary>
        /// Runs the close hooks of the assemblies the workbook opened with.
        /// </summary>
        public static void closeEmbedded(Microsoft.Office.Interop.Excel.Workbook wbk)
        {
            Assembly[] assemblies;
            int index = IxteRia.Ribbon.ExcelApplication.GetWorkbookIndex(wbk);
            if (WorkbookUdfState.workbookAssemblies.TryGetValue(index, out assemblies))
            {
                WorkbookUdfState.workbookAssemblies.Remove(index);
                UdfAdapter.runXlCloseFromAssemblies(assemblies);
            }
        }

        /// <summary>
        /// Make sure IxteRia COM interface is already registered
        /// </summary>
        public static void ensureRtdServerRegistered()
        {
            Type t = typeof(IxteRiaRtdServer);
            var progId = ComRegistration.GetProgId(t);
            Type clsType;
            try
            {
                clsType = Type.GetTypeFromProgID(progId);
            }
            // Without COM activation (Mono) the ProgID counts as not registered.
            catch (NotImplementedException)
            {
                clsType = null;
            }
            // COM registration happens only when the ProgID does not already resolve to a type.
            if (clsType == null)
            {
                ComRegistration.RegisterTypeForCOM(t, "");
            }
        }

        internal static Tuple<int, FSharpOption<XlFunctionRegInfo>>[] wbkUdfs
        {
            get { return WorkbookUdfState.workbookUdfs; }
            set { WorkbookUdfState.workbookUdfs = value; }
        }

        /// <summary>
        /// Remove all custom UDFs from the active workbook index
        /// </summary>
        public static void unRegisterEmbeddedUdfs()
        {
            var activeWbk = IxteRia.Ribbon.ExcelApplication.ActiveWorkbookIndex;
            // The xll file name depends on process bitness, so the name used here matches the
            // running process.
            var xllPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            @"Bravevex\IxteRia\Runtime",
                                            Environment.Is64BitProcess ? @"IxteRia64.Bootstrap.xll" : @"IxteRia.Bootstrap.xll");
            // With no active workbook, no slot is touched.
            if (activeWbk >= 0)
            {
                var udfs = wbkUdfs;
                for (int i = 0; i < udfs.Length; i++)
                {
                    var wbk = udfs[i].Item1;
                    var orUdf = udfs[i].Item2;
                    if (wbk == activeWbk)
                    {
                        if (orUdf == null)
                        {
                            // A slot tagged with this workbook but holding no function is simply
                            // marked free.
                            wbkUdfs[i] = Tuple.Create(-1, (FSharpOption<XlFunctionRegInfo>)null);
                            continue;
                        }

                        //register the function using xll path such that it will be resolved from UDF xll
                        var origUdf = orUdf.Value;
                        var origin = origUdf.UdfDetails;
                        UdfInfo info = new UdfInfo("QQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQ!", origin.LabelText, origin.ArgumentText, "2",
                            origin.CategoryText, origin.FunHelpText,
                            origin.ArgsHelpList);
                        // Free the delegate before the slot is registered again against the
                        // bootstrap xll. Afterwards the slot is reset to the free marker.
                        XlDelegates.freeDelegate(origUdf.FunctionAddress);
                        XlFunctions.RegisterUdf(new XlFunctionRegInfo(info, "FA023BDAA", origUdf.FunctionAddress), FSharpOption<string>.Some(xllPath));
                        wbkUdfs[i] = Tuple.Create(-1, (FSharpOption<XlFunctionRegInfo>)null);
                    }
                }
            }
        }

        /// <summary>
        /// Initialize the XLL, deferred until the user has a workbook opened
        /// in Excel so that we can possibly load UDFs from custom dotnet assemblies
        /// </summary>
        public static void xlInit()
        {
            var app = IxteRia.Ribbon.ExcelApplication.Current;
            // Without a current application object, this is the first load. The ribbon type is
            // registered for COM and an Excel add-in key is written under HKCU, in the registry
            // view that matches the process bitness.
            if (app == null)
            {
                //registering COM for the 1st time, need to do this manually
                var t = typeof(DummyRibbon);
                var progId = ComRegistration.GetProgId(t);
                {
                    using var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                        (Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32));

                    ComRegistration.RegisterTypeForCOM(t, "{ECA004BC-6C77-413D-9D4C-D5D069438A7D}");
                    using var subKey = key.CreateSubKey(@"Software\Microsoft\Office\Excel\Addins\" + progId);
                    subKey.SetValue("LoadBehavior", 0, RegistryValueKind.DWord);

                    subKey.SetValue("FriendlyName", progId, RegistryValueKind.String);
                    subKey.SetValue("Description", progId, RegistryValueKind.String);
                }
            }
            else
            {
                var activeRefAsm = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookRefAssemblies();

                AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                {
                    return DummyRibbon.AssemblyResolveEventHandler(sender, args);
                };
            }
        }

        /// <summary>
        /// The main wrapper function for Excel, this is what the first
        /// argument to REGISTER should look like:
        /// =REGISTER($XLL.PATH,$THUNKS.NAME,$THUNKS.COUNT)
        /// </summary>
        /// <param name="thunks"></param>
        /// <param name="thunksCount"></param>
        unsafe public static void autoOpenEmbedded (IntPtr* thunks, int thunksCount)
	        {
                //Check if license is valid or not
                if (!IxteRia.Registration.LicenseChecker.HasValidLicense)
                {
                    IxteRia.Registration.RuntimeLicenseChecker.VerifyLicense();
                }

                // Either checker being valid is enough. Otherwise nothing is registered and the
                // call returns.
                if (IxteRia.Registration.LicenseChecker.HasValidLicense || IxteRia.Registration.RuntimeLicenseChecker.HasValidLicense)
                {
                    registerEmbeddedUdfs(thunks, thunksCount);
                }
            }

        /// <summary>
        /// What autoOpenEmbedded does once the licence is valid: the active workbook's functions
        /// take free slots of the thunk table.
        /// </summary>
        unsafe internal static void registerEmbeddedUdfs(IntPtr* thunks, int thunksCount)
                {
                    if (wbkUdfs.Length == 0)
                    {
                        // The table is sized only while it is still empty, so the thunk count
                        // passed on the first call fixes the number of slots for the rest of the
                        // process. Every slot starts as (-1, null), which is the free marker the
                        // slot search looks for.
                        wbkUdfs = ArrayModule.Create(thunksCount, Tuple.Create(-1, (FSharpOption<XlFunctionRegInfo>)null));
                    }

                    var activeWbk = IxteRia.Ribbon.ExcelApplication.ActiveWorkbookIndex;
                    if (activeWbk >= 0)
                    {
                        ensureRtdServerRegistered();

                        var loadedAssemblies = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookCustomizationAssemblies();
                        UdfAdapter.addCustomConvertersFromAssemblies(loadedAssemblies);

                        // Free this workbook's slots before the search below, so a reopened or
                        // reloaded workbook can take them again instead of using up new ones.
                        unRegisterEmbeddedUdfs();

                        //load udfs from custom attributes
                        var regUdfsFromAssemblies = loadedAssemblies.SelectMany(
                                            x => UdfAdapter.getFunctionRegInfos(x)
                                            ).ToArray();

                        // Labels are made unique before slots are assigned, so two assemblies
                        // exporting the same label do not collide.
                        var all = UdfAdapter.makeUniqueLabels(regUdfsFromAssemblies);

                        foreach (var f in all)
                        {
                            //take the first free slot in the thunk's table
                            var slot = Array.FindIndex(wbkUdfs, x => x.Item1 == -1 && x.Item2 == null);
                            if (slot < 0)
                            {
                                continue;
                            }

                            // The registered name comes from the slot index, so slot 3 becomes
                            // "Func3". This ties the name to the thunk entry written just below.
                            XlFunctionRegInfo xf = new XlFunctionRegInfo(f.UdfDetails, String.Format("Func{0}", slot), f.FunctionAddress);
                            XlFunctions.RegisterUdf(xf, null);
                            //update the memory position in the thunk's table
                            thunks[slot] = xf.FunctionAddress;

                            Tuple<int, FSharpOption<XlFunctionRegInfo>> ud = Tuple.Create(activeWbk, FSharpOption<XlFunctionRegInfo>.Some(xf));
                            wbkUdfs[slot] = ud;
                        }

                        // The workbook's open hooks run once its functions are in place; its
                        // close hooks run on the same assemblies when it closes.
                        UdfAdapter.runXlOpenFromAssemblies(loadedAssemblies);
                        WorkbookUdfState.workbookAssemblies[activeWbk] = loadedAssemblies;

                        // Recalculate so cells that use the newly bound functions pick them up.
                        IxteRia.Ribbon.ExcelApplication.ForceCalculateIfAutomatic();
                    }
                    return;
	        }
    }
}

namespace Bootstrap
{
    internal static class WorkbookUdfState
    {
        /// <summary>
        /// Starts empty so that autoOpenEmbedded sizes it from the thunk count on its first run.
        /// </summary>
        internal static Tuple<int, FSharpOption<IxteRia.ManagedXll.XlFunctionRegInfo>>[] workbookUdfs =
            ArrayModule.Create(0, Tuple.Create(0, (FSharpOption<IxteRia.ManagedXll.XlFunctionRegInfo>)null));

        /// <summary>The assemblies each workbook (by index) opened with.</summary>
        internal static readonly Dictionary<int, Assembly[]> workbookAssemblies = new Dictionary<int, Assembly[]>();
    }
}
