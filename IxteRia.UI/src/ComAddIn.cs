/*
 * Hosts an Excel COM add-in that does four things: it stores per-language source code inside
 * workbook custom XML parts, shows a WPF code editor in a custom task pane, compiles that code to
 * a library stored back into the workbook, and connects ribbons found in user assemblies. Excel
 * drives it through three routes: the IDTExtensibility2 callbacks (OnConnection wires workbook,
 * AppDomain and licence-folder events), the ribbon callbacks (OnLoad captures the UI
 * SynchronizationContext and ribbon handle; the public ribbon methods handle buttons and control
 * states) and the task-pane factory callback. Work triggered by file watchers is posted to the
 * captured UI context and is skipped while that context is null. The _isSDI flag picks between one
 * shared pane and editor, or one pane and editor per workbook. lastLang is shared by both modes
 * and selects which stored source saveLast and loadLast read and write.
 */
using System;
using Extensibility;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System.Reflection;
using System.Windows.Forms.Integration;
using Microsoft.Win32;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO.Packaging;
using System.Windows;
using System.Xml.Linq;
using Garviro.IDE.REPL;
using static Garviro.Utilities.Utilities;
using static Garviro.IDE.UI.Model;
using System.Threading;
using IxteRia.ManagedXll;
using System.Diagnostics;
using System.Reflection.Emit;
using IxteRia.Ribbon;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace IxteRia.UI
{
    /// <summary>The object for implementing an Add-in.</summary>
    /// <seealso class='IDTExtensibility2' />
    [ComVisible(true)]
    public class ComAddIn : Extensibility.IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
    {
        /// <summary>
        /// Static so the Excel instance stays reachable from the static ReloadXll; OnConnection
        /// sets it.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Application applicationObject;
        /// <summary>
        /// Excel's COM add-in collection, kept from OnConnection. LoadRibbons refreshes it and
        /// looks up each temporarily registered ribbon by ProgID to connect it.
        /// </summary>
        private static COMAddIns comAddins;
        /// <summary>
        /// Chooses between two editor models: when true there is one task pane and one editor per
        /// workbook (_ctps, _codeEditors); when false there is a single shared pane and editor
        /// (ctp, codeEditor). OnConnection sets it from Excel's version.
        /// </summary>
        private static bool _isSDI;
        /// <summary>
        /// COM add-ins that LoadRibbons connected. UnloadRibbons disconnects each one and empties
        /// the list, so every LoadRibbons call starts with no ribbon add-ins connected.
        /// </summary>
        List<COMAddIn> _ribbonAddIns = new List<COMAddIn>();

        /// <summary>
        /// Panes for per-workbook mode. switchTo fills this, and WorkbookBeforeClose removes a
        /// workbook's entry.
        /// </summary>
        Dictionary<Workbook, CustomTaskPane> _ctps = new Dictionary<Workbook, CustomTaskPane>();
        /// <summary>
        /// Editors for per-workbook mode. An entry exists only after switchTo built the editor
        /// without an exception, which is what HasValidLicenseAndRuntimeEditor tests.
        /// </summary>
        Dictionary<Workbook, CodeEditor> _codeEditors = new Dictionary<Workbook, CodeEditor>();
        /// <summary>
        /// Set from SynchronizationContext.Current in OnLoad and CTPFactoryAvailable, and only
        /// replaced by a non-null value. Until then, every Post in this class is skipped because of
        /// its null check.
        /// </summary>
        static SynchronizationContext _uiContext = null;
        /// <summary>
        /// Folder of this assembly, set in OnConnection. TryResolve compares a probe folder to it
        /// by plain string equality to choose between loading from the path and loading from bytes.
        /// </summary>
        private static string _appFolder = "";
        object addInInstance;
        /// <summary>
        /// Ribbon handle from OnLoad. Invalidate on it makes Excel call the ribbon get-callbacks,
        /// such as HasValidLicense and GetImage, again. It is null until OnLoad, and each use
        /// checks for that.
        /// </summary>
        IRibbonUI _ribbonUI = null;
        /// <summary>
        /// Held in a field so the watcher created in OnConnection stays alive and keeps raising
        /// events for the licence folder.
        /// </summary>
        FileSystemWatcher _licenseWatcher;

        /// <summary>
        /// The licence watcher's Changed, Created, Deleted and Renamed handlers all only refresh
        /// the ribbon.
        /// </summary>
        void licenseWatcher_Changed(object s, FileSystemEventArgs e)
        {
            RefreshRibbon();
        }

        void licenseWatcher_Created(object s, FileSystemEventArgs e)
        {
            RefreshRibbon();
        }

        void licenseWatcher_Deleted(object s, FileSystemEventArgs e)
        {
            RefreshRibbon();
        }

        void licenseWatcher_Renamed(object s, RenamedEventArgs e)
        {
            RefreshRibbon();
        }


        /// <summary>
        /// Factory handed over in CTPFactoryAvailable. Per-workbook mode uses it later in switchTo
        /// to create one pane per workbook.
        /// </summary>
        ICTPFactory _ctpFactory;
        /// <summary>
        /// Shared-mode pane. It is non-null only when CTPFactoryAvailable created it in shared
        /// mode, so switchTo and CompileEditor use ctp != null to pick their shared-mode branch.
        /// </summary>
        CustomTaskPane ctp = null;
        /// <summary>
        /// The shared editor. The first switchTo in shared mode builds it, and it is set back to
        /// null if building throws.
        /// </summary>
        CodeEditor codeEditor = null;
        /// <summary>
        /// Language whose stored source the editors show. It is one value for every editor, and
        /// saveLast, loadLast and CompileEditor use it as the storage key. It is F# until the first
        /// switchTo.
        /// </summary>
        Language lastLang = Language.FS;

        /// <summary>
        /// Maps the add-in's language value to the editor model's language. Any value other than
        /// the three listed throws.
        /// </summary>
        Garviro.IDE.UI.Model.Language getEditorLanguage(Language lang)
        {
            switch (lang)
            {
                case Language.CS: return Garviro.IDE.UI.Model.Language.CSharp;
                case Language.VB: return Garviro.IDE.UI.Model.Language.VB;
                case Language.FS: return Garviro.IDE.UI.Model.Language.FSharp;
                default: throw new InvalidOperationException("Should not happen");
            }
        }

        /// <summary>
        /// Key for a language's source part: it is both the substring searched for in existing
        /// parts and the root element name that save writes. Each language has its own key.
        /// </summary>
        string getGuid(Language lang)
        {
            switch (lang)
            {
                case Language.VB: return "vb143f8f041b6a47c29a5125021e36daf5";
                case Language.CS: return "csd571f522217a4bae9adf9d0d6088ecb9";
                case Language.FS: return "fs6eca39a65c5e4607af67854a4dafd4c7";
                default: throw new InvalidOperationException("Should not happen");
            }
        }

        /// <summary>
        /// Key for a language's compiled library part, used by saveDll in the same two ways. It
        /// differs from the source key of the same language.
        /// </summary>
        string getGuidDll(Language lang)
        {
            switch (lang)
            {
                case Language.VB: return "vbdll143f8f041b6a47c29a5125021e36daf5";
                case Language.CS: return "csdlld571f522217a4bae9adf9d0d6088ecb9";
                case Language.FS: return "fsdll6eca39a65c5e4607af67854a4dafd4c7";
                default: throw new InvalidOperationException("Should not happen");
            }
        }

        /// <summary>
        /// Returns the stored source for a language from the workbook's custom XML parts, or ""
        /// when the workbook is null or has no matching part. The part's inner text is base64 of
        /// the UTF-8 source. Matching is by substring on the whole XML, so the first part whose
        /// text contains the key wins. That can be the compiled-library part, whose element name
        /// contains the source key; the library bytes would then be decoded as text.
        /// </summary>
        string load(Language lang, Workbook wb)
        {
            var key = getGuid(lang);
            if (wb != null)
            {
                foreach (CustomXMLPart x in wb.CustomXMLParts)
                {
                    if (x.XML.Contains(key))
                    {
                        // The whole part is parsed and its InnerText decoded, so for a part
                        // "<key>YQ==</key>" the result is "a". Text that is not valid base64 makes
                        // FromBase64String throw to the caller.
                        var d = new System.Xml.XmlDocument();
                        d.LoadXml(x.XML);
                        return Encoding.UTF8.GetString(Convert.FromBase64String(d.InnerText));
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Stores compiled library bytes in the workbook under the language's library key. A null
        /// workbook means nothing is written.
        /// </summary>
        void saveDll(Language lang, byte[] data, Workbook wb)
        {
            var key = getGuidDll(lang);
            if (wb != null)
            {
                // Every existing part whose XML contains the key is deleted first, so repeated
                // compiles replace the stored library instead of adding a second one.
                foreach (CustomXMLPart x in wb.CustomXMLParts)
                {
                    if (x.XML.Contains(key))
                    {
                        x.Delete();
                    }
                }
                // The new part is an XML declaration followed by one element named after the key,
                // whose text is the base64 of the bytes. For the bytes 1, 2, 3 the element is
                // <key>AQID</key>.
                StringBuilder b = new StringBuilder();
                b.AppendLine(@"<?xml version=""1.0""?>");
                b.Append("<");
                b.Append(key);
                b.Append(">");
                b.Append(Convert.ToBase64String(data));
                b.Append("</");
                b.Append(key);
                b.Append(">");
                wb.CustomXMLParts.Add(b.ToString());
            }
        }

        /// <summary>
        /// Uses the same delete-then-add scheme as saveDll, but encodes the text as UTF-8 first.
        /// "a" is stored as "YQ==", which load turns back into "a".
        /// </summary>
        void save(Language lang, string text, Workbook wb)
        {
            var key = getGuid(lang);
            if (wb != null)
            {
                foreach (CustomXMLPart x in wb.CustomXMLParts)
                {
                    if (x.XML.Contains(key))
                    {
                        x.Delete();
                    }
                }
                StringBuilder b = new StringBuilder();
                b.AppendLine(@"<?xml version=""1.0""?>");
                b.Append("<");
                b.Append(key);
                b.Append(">");
                b.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
                b.Append("</");
                b.Append(key);
                b.Append(">");
                wb.CustomXMLParts.Add(b.ToString());
            }
        }

        /// <summary>
        /// Runs after CompileEditor has stored a new library in the workbook. It calls
        /// ExcelApplication.RegisterXLL first, then Initializer.reloadEmbeddedRibbons.
        /// </summary>
        void reload()
        {
            ExcelApplication.RegisterXLL();
            Initializer.reloadEmbeddedRibbons();
        }

        /// <summary>Implements the constructor for the Add-in object.</summary>
        public ComAddIn()
        {
        }

        public void Connect()
        {
        }

        void applicationObject_WorkbookBeforeClose(Workbook Wb, ref bool Cancel)
        {
            // Per-workbook mode removes the closing workbook's pane from Excel and from _ctps, so
            // a later switchTo on a reopened workbook creates a new pane.
            if (_isSDI)
            {
                if (_ctps.ContainsKey(Wb))
                {
                    var pane = _ctps[Wb];
                    if (pane != null)
                        pane.Delete();
                    _ctps.Remove(Wb);

                }
            }
            else
            {
                try
                {
                    // The closing workbook still counts here, so Count == 1 means it is the last
                    // one and the shared pane is hidden. Any exception, including a null ctp when
                    // the pane was never created, is swallowed so the close goes on.
                    if (applicationObject.Workbooks.Count == 1)
                        ctp.Visible = false;
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// In shared mode the one editor holds the active workbook's code, so only that workbook
        /// takes it; another workbook saved with it (save all, closing Excel) keeps its own.
        /// </summary>
        void applicationObject_WorkbookBeforeSave(Workbook wb, bool SaveAsUI, ref bool Cancel)
        {
            // Example: in shared mode with A active and B open, saving only B writes nothing,
            // while saving A writes the editor text into A under lastLang.
            if (_isSDI || wb == applicationObject.ActiveWorkbook)
                saveLast(wb);
        }

        /// <summary>
        /// Writes the editor text back into the workbook being left before any later loadLast can
        /// replace the shared editor's content, then invalidates the ribbon so control states
        /// follow the next active workbook.
        /// </summary>
        void applicationObject_WorkbookDeactivate(Workbook wbk)
        {
            saveLast(wbk);
            if (_ribbonUI != null)
            {
                _ribbonUI.Invalidate();
            }
        }

        /// <summary>
        /// The order matters: the new workbook's source is loaded first, then its embedded
        /// reference assemblies are pushed into the editor. Each assembly is also loaded into the
        /// AppDomain from its bytes so the editor and compiled code can resolve it. In shared mode
        /// this happens only when the workbook carries IxteRia data.
        /// </summary>
        void applicationObject_WorkbookActivate(Workbook wbk)
        {
            // Per-workbook mode reloads this workbook's own editor from its stored part for
            // lastLang; shared mode replaces the one editor's text with this workbook's source.
            loadLast(wbk);
            if (_isSDI)
            {
                if (_codeEditors.ContainsKey(wbk))
                {
                    var editor = _codeEditors[wbk];
                    if (editor != null)
                    {
                        // GetReferences reads the same virtual assemblies for their names, so the
                        // reference list set below includes every file added here.
                        var files = ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                        var refs = GetReferences();
                        foreach (var file in files)
                        {
                            editor.AddFile(file.Item1, file.Item2);
                            Assembly.Load(file.Item2);
                        }
                        editor.References = refs;
                    }
                }
            }
            else
            {
                // Activating a workbook without IxteRia data leaves the shared editor's files and
                // references as they were.
                if (codeEditor != null && IsIxteRiaEnabled())
                {
                    var files = ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                    var refs = GetReferences();
                    foreach (var file in files)
                    {
                        codeEditor.AddFile(file.Item1, file.Item2);
                        Assembly.Load(file.Item2);
                    }
                    codeEditor.References = refs;
                }

            }
            if (_ribbonUI != null)
            {
                _ribbonUI.Invalidate();
            }
        }

        /// <summary>
        /// The licence watcher calls this on a thread-pool thread, so it checks the licence there
        /// but does all Excel and ribbon work through posts to the UI context. A valid licence
        /// queues ReloadXll, then LoadRibbons, then an Invalidate; an invalid one queues only the
        /// Invalidate, so controls bound to HasValidLicense are re-queried. Nothing runs before
        /// OnLoad has stored the ribbon.
        /// </summary>
        private void RefreshRibbon()
        {
            if (_ribbonUI != null)
            {
                IxteRia.Registration.LicenseChecker.VerifyLicense();
                if (IxteRia.Registration.LicenseChecker.HasValidLicense && _uiContext != null)
                {
                    _uiContext.Post((o) => { ReloadXll(); }, null);
                    _uiContext.Post((o) => { LoadRibbons(); }, null);
                }
                if (_uiContext != null)
                {
                    _uiContext.Post((o) => { _ribbonUI.Invalidate(); }, null);
                }
            }
        }

        /// <summary>
        /// Re-registers IxteRia.xll from the add-in folder. Nothing happens if the folder is unknown,
        /// the file is missing, or there is no UI context. This method is itself posted, so from
        /// RefreshRibbon the registration runs two posts later.
        /// </summary>
        public static void ReloadXll()
        {
            // _appFolder is set in OnConnection. Before that, or when GetAppFolder gave an empty
            // name, nothing is registered.
            if (!String.IsNullOrEmpty(_appFolder))
            {
                string xllPath = Path.Combine(_appFolder, "IxteRia.xll");
                if (applicationObject != null && File.Exists(xllPath) && _uiContext != null)
                {
                    // The registration itself is posted, so a caller on a background thread never
                    // touches the Excel object directly.
                    _uiContext.Post((o) =>
                        {
                            applicationObject.RegisterXLL(xllPath);
                        }, null);

                }
            }
        }

        /// <summary>
        /// Disconnects every ribbon add-in that the last LoadRibbons connected. A failure on one is
        /// ignored so the rest still disconnect. With no Excel object the list is left untouched.
        /// </summary>
        void UnloadRibbons()
        {
            if (applicationObject != null)
            {
                foreach (var com in _ribbonAddIns)
                {
                    try
                    {
                        com.Connect = false;
                    }
                    catch (Exception)
                    {
                    }
                }
                _ribbonAddIns.Clear();
            }
        }

        /// <summary>
        /// Reconnects all ribbons found in the UDF assemblies. Each adapter type is registered for
        /// COM and listed under Excel's current-user Addins key only long enough to connect it;
        /// both registrations are then removed, while the connected COMAddIn stays in
        /// _ribbonAddIns. Each call first disconnects the previous set.
        /// </summary>
        public void LoadRibbons()
        {
            UnloadRibbons();
            var assemblies = UdfAdapter.getAssemblies();
            var ribbonAdapters = UdfAdapter.getXlRibbonsFromAssemblies(assemblies);
            // The current-user hive is opened in the registry view matching this process's
            // bitness, which is the process Excel and this add-in share.
            RegistryKey hkcu;
            if (Environment.Is64BitProcess)
            {
                hkcu = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                hkcu = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32);
            }
            if (applicationObject != null)
            {
                // Adapters are handled one at a time. A connection error is shown for that ribbon,
                // and the loop goes on with the next adapter.
                for (int i = 0; i < ribbonAdapters.Length; i++)
                {
                    var adapter = ribbonAdapters[i];
                    string prog = IxteRia.Ribbon.ComRegistration.GetProgId(adapter);
                    // The returned guid is what UnregisterTypeForCOM needs in the finally block,
                    // so it is obtained before the try.
                    var guid = IxteRia.Ribbon.ComRegistration.RegisterTypeForCOM(adapter, "");
                    var subkey = hkcu.CreateSubKey(@"Software\Microsoft\Office\Excel\Addins\" + prog);
                    // LoadBehavior 0 lists the add-in without loading it at startup; Connect =
                    // true below connects it now.
                    subkey.SetValue("LoadBehavior", 0, RegistryValueKind.DWord);
                    subkey.SetValue("FriendlyName", prog, RegistryValueKind.String);
                    subkey.SetValue("Description", prog, RegistryValueKind.String);
                    subkey.Close();
                    try
                    {
                        // A lookup that fails because Excel does not list the key is reported like
                        // a failed connection, so the finally below still cleans up.
                        comAddins.Update();
                        // Update makes Excel re-read the add-in list, so Item(prog) can find the
                        // entry just written to the registry.
                        var comAddin = comAddins.Item(prog);
                        comAddin.Connect = true;
                        _ribbonAddIns.Add(comAddin);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Custom Ribbon '" + prog + "' could not be connected: " + ex.Message);
                    }
                    finally
                    {
                        // Runs whether or not connecting worked, so no Addins key or COM
                        // registration from this loop remains afterwards.
                        hkcu.DeleteSubKeyTree(@"Software\Microsoft\Office\Excel\Addins\" + prog);
                        IxteRia.Ribbon.ComRegistration.UnregisterTypeForCOM(adapter, guid);
                    }
                }
            }
        }

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface.
        /// Receives notification that the Add-in is being loaded: keeps Excel, attaches the
        /// workbook and AppDomain handlers, verifies the licence and watches its folder.</summary>
        public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
        {
            applicationObject = (Microsoft.Office.Interop.Excel.Application)application;
            ExcelApplication.Current = applicationObject;
            comAddins = applicationObject.COMAddIns;
            addInInstance = addInInst;
            _appFolder = GetAppFolder();
            // Excel 2013 (15.0) and later show each workbook in its own window.
            _isSDI = double.Parse(applicationObject.Version, System.Globalization.CultureInfo.InvariantCulture) >= 15;
            applicationObject.WorkbookBeforeClose += applicationObject_WorkbookBeforeClose;
            applicationObject.WorkbookBeforeSave += applicationObject_WorkbookBeforeSave;
            applicationObject.WorkbookDeactivate += applicationObject_WorkbookDeactivate;
            applicationObject.WorkbookActivate += applicationObject_WorkbookActivate;
            // Hooked here so that later loads of UDF and IxteRia assemblies can have their
            // dependencies found by currentDomain_AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += currentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.UnhandledException += currentDomain_UnhandledException;

            // The licence is checked once here. After that, only changes in the licence folder
            // trigger a new check, through RefreshRibbon.
            IxteRia.Registration.LicenseChecker.VerifyLicense();
            string licenseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bravevex", "IxteRia", "Licenses");
            // CreateDirectory does nothing when the folder exists. It runs before the watcher is
            // built because FileSystemWatcher's constructor throws for a folder that does not
            // exist.
            Directory.CreateDirectory(licenseFolder);
            _licenseWatcher = new FileSystemWatcher(licenseFolder);
            _licenseWatcher.Changed += licenseWatcher_Changed;
            _licenseWatcher.Created += licenseWatcher_Created;
            _licenseWatcher.Deleted += licenseWatcher_Deleted;
            _licenseWatcher.Renamed += licenseWatcher_Renamed;
            // Events start only once this is set, after all four handlers are attached.
            _licenseWatcher.EnableRaisingEvents = true;
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface.
        /// Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
        {
            // The watcher outlives the add-in; OnLoad attaches the handler again on reconnection.
            UdfSourceWatcher.Instance.Changed -= watcher_Changed;
            // FinalReleaseComObject drops all runtime references to the Excel object at once,
            // rather than one per call.
            if (applicationObject != null)
                Marshal.FinalReleaseComObject(applicationObject);
        }

        void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject.ToString() for an exception includes its type, message and stack
            // trace, all shown in one message box.
            MessageBox.Show(e.ExceptionObject.ToString());
        }

        /// <summary>
        /// Probing order: the add-in folder, then the folder of each configured UDF file, then each
        /// configured UDF folder that exists; the first match wins. Returning null lets the runtime
        /// report the load failure.
        /// </summary>
        private Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (!String.IsNullOrEmpty(_appFolder))
            {
                var res = TryResolve(args.Name, _appFolder);
                if (res != null)
                    return res;
            }

            // These folders are not checked for existence; the File.Exists checks inside
            // TryResolve cover a file that is gone.
            foreach (var path in IxteRiaUserSettings.Instance.UdfFileSourceArray)
            {
                string folder = Path.GetDirectoryName(path);
                var res = TryResolve(args.Name, folder);
                if (res != null)
                    return res;
            }

            foreach (var folder in IxteRiaUserSettings.Instance.UdfFolderSourceArray)
            {
                if (Directory.Exists(folder))
                {
                    var res = TryResolve(args.Name, folder);
                    if (res != null)
                        return res;
                }

            }

            return null;
        }

        /// <summary>
        /// Builds the reference list for the editor from three sources: every dll in the UDF
        /// folders, the workbook's virtual reference assembly names, and fixed framework and IxteRia
        /// assemblies. Duplicates are not removed. A configured folder that no longer exists is
        /// skipped, as in currentDomain_AssemblyResolve.
        /// </summary>
        private string[] GetReferences()
        {
            // Example: a UDF folder holding A.dll and B.dll, plus one workbook reference named C,
            // gives folder\A.dll, folder\B.dll and C, followed by the eleven framework paths and
            // the six add-in folder paths.
            List<String> res = new List<string>();
            foreach (var folder in IxteRiaUserSettings.Instance.UdfFolderSourceArray)
            {
                if (Directory.Exists(folder))
                    res.AddRange(Directory.GetFiles(folder, "*.dll"));
            }
            {
                // The braces open a plain block. refs and inAssembly are scoped to it, and the
                // method returns from inside it.
                var refs = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                foreach (var item in refs)
                {
                    res.Add(item.Item1);
                }
                // Each framework assembly is loaded by its strong name to get its file location,
                // so a framework assembly that cannot be found makes this throw. The IxteRia paths
                // are combined without a check, so an empty _appFolder yields bare file names.
                var inAssembly = new string[]{
                 Assembly.Load("System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").Location,
                 Assembly.Load("System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").Location,
                 Assembly.Load("System.Numerics, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").Location,
                 Assembly.Load("System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a").Location,
                 Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").Location,
                 Assembly.Load("System.ServiceModel, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").Location,
                 Assembly.Load("System.ServiceModel.Channels, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35").Location,
                  Assembly.Load("System.Net.Http, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a").Location,
                  Assembly.Load("System.Xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").Location,
                  Assembly.Load("System.Xml.Linq, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").Location,
                  Assembly.Load("System.Runtime.Serialization, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").Location,
                  Path.Combine(_appFolder,"IxteRia.Ribbon.dll"),
                   Path.Combine(_appFolder,"IxteRia.ManagedXll.dll"),
                  Path.Combine(_appFolder,"IxteRia.XlProvider.XlInterop.dll"),
                  Path.Combine(_appFolder,"IxteRia.XlProvider.dll"),
                  Path.Combine(_appFolder,"IxteRia.Packaging.dll"),
                  Path.Combine(_appFolder,"FSharp.Data.TypeProviders.dll")
                };
                // Concat keeps the order: folder dlls, workbook reference names, then the fixed
                // list.
                return res.Concat(inAssembly).ToArray();
            }
        }

        /// <summary>
        /// Probes for "&lt;simple name&gt;.dll" and then "&lt;simple name&gt;.exe" in folder, the
        /// simple name being the requested name without its version, culture and key. The add-in
        /// folder is loaded from its path.
        /// Other folders are read into memory, so the file is not locked and can be rebuilt while
        /// Excel runs. A candidate is returned only when its full name matches the requested one;
        /// the dll check ignores case and the exe check does not. Load errors count as no match.
        /// </summary>
        private Assembly TryResolve(string assemblyName, string folder)
        {
            string tentativeName = new AssemblyName(assemblyName).Name + ".dll";
            string tentativePath = Path.Combine(folder, tentativeName);
            if (File.Exists(tentativePath))
            {
                try
                {
                    Assembly assembly;
                    // The folder must equal _appFolder exactly, so the add-in folder reached
                    // through a different spelling is read as bytes instead.
                    if (folder == _appFolder)
                    {
                        assembly = Assembly.LoadFrom(tentativePath);
                    }
                    else
                    {
                        // An assembly loaded from bytes has an empty Location, and each resolve
                        // that gets here loads a new copy of it.
                        byte[] dllData = File.ReadAllBytes(tentativePath);
                        assembly = Assembly.Load(dllData);
                    }
                    // A file whose version, culture or key differs from the request is loaded but
                    // not returned; probing goes on with the .exe and then the next folder.
                    if (assembly.FullName.ToUpper() == assemblyName.ToUpper())
                        return assembly;
                }
                catch (Exception)
                {
                }
            }

            // The .exe probe also runs when a .dll of that name existed but did not match.
            string tentativeExeName = new AssemblyName(assemblyName).Name + ".exe";
            tentativePath = Path.Combine(folder, tentativeExeName);
            if (File.Exists(tentativePath))
            {
                try
                {
                    Assembly assembly;
                    if (folder == _appFolder)
                    {
                        assembly = Assembly.LoadFrom(tentativePath);
                    }
                    else
                    {
                        byte[] exeData = File.ReadAllBytes(tentativePath);
                        assembly = Assembly.Load(exeData);
                    }
                    if (assembly.FullName == assemblyName)
                        return assembly;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        #region IDTExtensibility2 Members

        /// <summary>
        /// Excel calls this when the ribbon loads, on the thread whose SynchronizationContext is
        /// stored here for all later posts.
        /// </summary>
        public void OnLoad(IRibbonUI ribbonUI)
        {
            var context = SynchronizationContext.Current;
            if (context != null)
            {
                _uiContext = context;
            }
            _ribbonUI = ribbonUI;
            // With a valid licence the XLL and ribbons are reloaded in one posted step after
            // OnLoad returns. ReloadXll posts the registration again inside that step, so
            // LoadRibbons runs before the XLL registration does.
            if (IxteRia.Registration.LicenseChecker.HasValidLicense && _uiContext != null)
            {
                _uiContext.Post((o) =>
                {
                    ReloadXll();
                    LoadRibbons();

                    // Recalculates only when a workbook is open and calculation is automatic; a
                    // failing Calculate is ignored.
                    if (applicationObject.ActiveWorkbook != null
                        && applicationObject.Calculation == Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic)
                    {
                        try { applicationObject.Calculate(); }
                        catch { }
                    }
                }, null);
            }
            // Monitor changes in the udf folders
            var watcher = UdfSourceWatcher.Instance;
            // The paths are set before the handler is attached; OnDisconnection detaches the same
            // handler.
            watcher.WatcherPaths = IxteRiaUserSettings.Instance.UdfFileSourceArray;
            watcher.Changed += new EventHandler(watcher_Changed);
        }

        /// <summary>
        /// Raised when a watched UDF source changes. It does the same reload as OnLoad, then always
        /// queues a ribbon Invalidate so control states follow the licence.
        /// </summary>
        void watcher_Changed(object sender, EventArgs e)
        {
            if (IxteRia.Registration.LicenseChecker.HasValidLicense && _uiContext != null)
            {
                _uiContext.Post((o) =>
                {
                    ReloadXll();
                    LoadRibbons();

                    if (applicationObject.ActiveWorkbook != null
                        && applicationObject.Calculation == Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic)
                    {
                        try { applicationObject.Calculate(); }
                        catch { }
                    }
                }, null);
            }
            if (_uiContext != null)
            {
                _uiContext.Post((o) => { _ribbonUI.Invalidate(); }, null);
            }
        }

        /// <summary>
        /// The same ribbon markup from resources is returned whatever RibbonID Excel asks for.
        /// </summary>
        string IRibbonExtensibility.GetCustomUI(string RibbonID)
        {
            return Properties.Resources.Ribbon;
        }

        #endregion

        #region ICustomTaskPaneConsumer Members

        void ICustomTaskPaneConsumer.CTPFactoryAvailable(ICTPFactory CTPFactoryInst)
        {
            try
            {
                _ctpFactory = CTPFactoryInst;

                // Shared mode creates one hidden pane now, which switchTo then reuses for every
                // workbook.
                if (!_isSDI)
                {
                    ctp = CTPFactoryInst.CreateCTP("IxteRia.UI.IxteRiaEditorControl", "Code Editor", Missing.Value);
                    ctp.Visible = false;
                }
                else
                {
                    // Per-workbook mode creates a pane and deletes it at once; only the factory is
                    // kept, and switchTo creates a pane for each workbook when asked.
                    var pane = CTPFactoryInst.CreateCTP("IxteRia.UI.IxteRiaEditorControl", "Code Editor", Missing.Value);
                    pane.Delete();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + " " + ex.StackTrace);
            }
            // Captured here as well as in OnLoad, and also after a failed pane creation; a null
            // context never replaces a stored one.
            var context = SynchronizationContext.Current;
            if (context != null)
            {
                _uiContext = context;
            }
        }

        #endregion

        /// <summary>
        /// Writes editor text into wb's source part for lastLang. Per-workbook mode uses wb's own
        /// editor and writes nothing when wb has none; shared mode writes the one editor's text
        /// into wb.
        /// </summary>
        private void saveLast(Workbook wb)
        {
            if (_isSDI)
            {
                if (_codeEditors.ContainsKey(wb))
                {
                    var editor = _codeEditors[wb];
                    if (editor != null)
                    {
                        save(lastLang, editor.Text, wb);
                    }
                }
            }
            else
            {
                if (codeEditor != null)
                {
                    save(lastLang, codeEditor.Text, wb);
                }
            }
        }

        /// <summary>
        /// Reads wb's part for lastLang into the editor through SlowText. The text becomes "" when
        /// the workbook has no such part.
        /// </summary>
        private void loadLast(Workbook wb)
        {
            if (_isSDI)
            {
                if (_codeEditors.ContainsKey(wb))
                {
                    var editor = _codeEditors[wb];
                    if (editor != null)
                    {
                        editor.SlowText = load(lastLang, wb);
                    }
                }
            }
            else
            {
                if (codeEditor != null)
                {
                    codeEditor.SlowText = load(lastLang, wb);
                }
            }
        }

        /// <summary>
        /// Opens the editor for lang on the active workbook. On first use it builds the pane
        /// content; on a language change it saves the current text and loads the other language;
        /// with the same language it only shows the pane. ctp != null marks shared mode.
        /// </summary>
        void switchTo(Language lang)
        {
            if (ctp != null)
            {
                var wb = applicationObject.ActiveWorkbook;
                if (wb != null)
                {
                    // A WPF Application is created before any WPF element is built when none
                    // exists yet; creating it sets Application.Current, so later calls skip this.
                    if (System.Windows.Application.Current == null)
                        new System.Windows.Application();

                    var control = ctp.ContentControl as EditorControl;
                    if (control != null)
                    {
                        if (codeEditor != null)
                        {
                            // saveLast must run while lastLang is still the old language, so the
                            // text goes under the old key. Example: from C# to VB, the text is
                            // saved as C#, then the VB part, or "", is shown.
                            if (lastLang != lang)
                            {
                                saveLast(wb);
                                lastLang = lang;
                                loadLast(wb);
                                codeEditor.Language = getEditorLanguage(lang);
                            }
                        }
                        else
                        {
                            // The WPF editor sits in an ElementHost that fills the pane's WinForms
                            // control.
                            var host = new ElementHost();
                            host.Dock = System.Windows.Forms.DockStyle.Fill;

                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                            try
                            {
                                var refs = GetReferences();
                                codeEditor = new CodeEditor(new string[0], new string[0], true);
                                var files = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                                foreach (var file in files)
                                {
                                    codeEditor.AddFile(file.Item1, file.Item2);
                                    Assembly.Load(file.Item2);
                                }
                                codeEditor.References = refs;
                                codeEditor.ResetFSI();
                                control.Controls.Add(host);

                                // Row 0 is 22 device-independent pixels for the menu, and row 1
                                // takes the rest for the editor. The menu has no row set, so it
                                // sits in row 0.
                                var grid = new System.Windows.Controls.Grid();
                                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(22) });
                                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                                Grid.SetRow(codeEditor.ui, 1);
                                grid.Children.Add(codeEditor.ui);

                                grid.Children.Add(codeEditor.Menu);

                                // Leaving the editor area saves its text into the active workbook
                                // when it changed, then clears the flag so an unchanged editor
                                // does not write again on the next focus loss.
                                grid.LostFocus += (x, y) =>
                                {
                                    if (codeEditor.IsModified)
                                    {
                                        saveLast(applicationObject.ActiveWorkbook);
                                        codeEditor.IsModified = false;
                                    }
                                };

                                host.HostContainer.Children.Add(grid);
                                // lastLang and the editor language are set before the text is
                                // loaded, so the part read is the one for lang.
                                lastLang = lang;
                                codeEditor.Language = getEditorLanguage(lang);
                                codeEditor.SlowText = load(lang, wb);
                            }
                            catch (Exception ex)
                            {
                                // A half-built editor is dropped, so the next call builds it again.
                                codeEditor = null;
                                MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            finally
                            {
                                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                            }
                            if (_ribbonUI != null)
                            {
                                _ribbonUI.Invalidate();
                            }



                        }
                    }
                    // The pane is shown even when building the editor failed or its content is not
                    // an EditorControl.
                    ctp.Visible = true;
                }
                else
                {
                    MessageBox.Show("Open a workbook before starting");
                }
            }
            else
            {
                // Per-workbook mode. The ctp and codeEditor declared in this branch are locals
                // that hide the fields of the same names, so the shared-mode fields stay null.
                var wb = applicationObject.ActiveWorkbook;
                if (wb != null)
                {
                    // A pane is created the first time a workbook asks, then reused until the
                    // workbook closes.
                    if (!_ctps.ContainsKey(wb))
                    {
                        var pane = _ctpFactory.CreateCTP("IxteRia.UI.IxteRiaEditorControl", "Code Editor", Missing.Value);
                        _ctps.Add(wb, pane);
                    }
                    var ctp = _ctps[wb];
                    if (System.Windows.Application.Current == null)
                        new System.Windows.Application();

                    var control = ctp.ContentControl as EditorControl;
                    if (control != null)
                    {

                        if (_codeEditors.ContainsKey(wb))
                        {
                            var codeEditor = _codeEditors[wb];
                            if (lastLang != lang)
                            {
                                saveLast(wb);
                                lastLang = lang;
                                loadLast(wb);
                                codeEditor.Language = getEditorLanguage(lang);
                            }
                        }
                        else
                        {
                            var host = new ElementHost();
                            host.Dock = System.Windows.Forms.DockStyle.Fill;

                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                            try
                            {
                                var refs = GetReferences();
                                // This local editor is captured by the LostFocus handler below, so
                                // each workbook's handler checks its own editor's IsModified.
                                var codeEditor = new CodeEditor(new string[0], new string[0], true);
                                var files = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                                foreach (var file in files)
                                {
                                    codeEditor.AddFile(file.Item1, file.Item2);
                                    Assembly.Load(file.Item2);
                                }
                                codeEditor.References = refs;
                                codeEditor.ResetFSI();
                                control.Controls.Add(host);

                                var grid = new System.Windows.Controls.Grid();
                                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(22) });
                                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                                Grid.SetRow(codeEditor.ui, 1);
                                grid.Children.Add(codeEditor.ui);

                                grid.Children.Add(codeEditor.Menu);

                                grid.LostFocus += (x, y) =>
                                {
                                    if (codeEditor.IsModified)
                                    {
                                        saveLast(applicationObject.ActiveWorkbook);
                                        codeEditor.IsModified = false;
                                    }
                                };

                                host.HostContainer.Children.Add(grid);
                                lastLang = lang;
                                codeEditor.Language = getEditorLanguage(lang);
                                codeEditor.SlowText = load(lang, wb);
                                // The editor is recorded only after every step above succeeded, so
                                // a failure leaves no entry and the next call tries again in the
                                // same pane.
                                _codeEditors.Add(wb, codeEditor);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            finally
                            {
                                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                            }
                            if (_ribbonUI != null)
                            {
                                _ribbonUI.Invalidate();
                            }


                        }
                    }
                    ctp.Visible = true;
                }
            }
        }

        #region RibbonMethods
        /// <summary>
        /// Ribbon buttons that each open the editor in, or switch it to, one language.
        /// </summary>
        public void CSEditor(IRibbonControl control)
        {
            switchTo(Language.CS);
        }

        public void VBEditor(IRibbonControl control)
        {
            switchTo(Language.VB);
        }

        public void FSEditor(IRibbonControl control)
        {
            switchTo(Language.FS);
        }

        /// <summary>
        /// Compiles the active workbook's editor to a library. On errors each message is shown on
        /// its own line and nothing is stored; on success the bytes are stored under lastLang with
        /// saveDll, then reload runs. Shared mode uses the fields; per-workbook mode looks up the
        /// pane and editor for the active workbook.
        /// </summary>
        public void CompileEditor(IRibbonControl control)
        {
            if (ctp != null)
            {
                var wb = applicationObject.ActiveWorkbook;
                if (wb != null)
                {
                    var editorControl = ctp.ContentControl as EditorControl;
                    if (editorControl != null)
                    {
                        if (codeEditor != null)
                        {
                            var result = codeEditor.compile(CompileTarget.DLL);
                            // Either's Left holds error messages and Right holds the library
                            // bytes; IsLeft decides which of the casts below applies.
                            if (result.IsLeft)
                            {
                                var errors = ((Either<string[], byte[]>.Left)result).Item;
                                var erstring = new StringBuilder();
                                foreach (var error in errors)
                                {
                                    erstring.Append(error);
                                    erstring.Append("\n");
                                }
                                MessageBox.Show("Compilation failed:\n " + erstring.ToString());

                                return;
                            }

                            var data = ((Either<string[], byte[]>.Right)result).Item;
                            saveDll(lastLang, data, wb);
                            reload();


                        }
                    }
                }
                else
                {
                    MessageBox.Show("Open a workbook before starting");
                }
            }
            else
            {
                var wb = applicationObject.ActiveWorkbook;

                CustomTaskPane ctp = null;
                if (wb != null)
                {
                    if (_ctps.ContainsKey(wb))
                        ctp = _ctps[wb];
                    // This message appears when switchTo has not yet opened a pane for this
                    // workbook.
                    if (ctp == null)
                    {
                        MessageBox.Show("No CTP found");
                        return;
                    }

                    var editorControl = ctp.ContentControl as EditorControl;
                    if (editorControl != null)
                    {
                        CodeEditor codeEditor = null;
                        if (_codeEditors.ContainsKey(wb))
                            codeEditor = _codeEditors[wb];
                        if (codeEditor != null)
                        {
                            var result = codeEditor.compile(CompileTarget.DLL);
                            if (result.IsLeft)
                            {
                                var errors = ((Either<string[], byte[]>.Left)result).Item;
                                var erstring = new StringBuilder();
                                foreach (var error in errors)
                                {
                                    erstring.Append(error);
                                    erstring.Append("\n");
                                }
                                MessageBox.Show("Compilation failed:\n " + erstring.ToString());

                                return;
                            }

                            var data = ((Either<string[], byte[]>.Right)result).Item;
                            saveDll(lastLang, data, wb);
                            reload();


                        }
                    }
                }
                else
                {
                    MessageBox.Show("Open a workbook before starting");
                }
            }
        }

        /// <summary>
        /// Unlike EditWorkbookAssemblies and EditSearchFolders, this does not refresh the editor
        /// after the dialog closes.
        /// </summary>
        public void EditExcelAssemblies(IRibbonControl control)
        {
            var dialog = new IxteRiaOptions();
            dialog.ShowDialog();
        }

        public void NewWorkbookAssemblies(IRibbonControl control)
        {
            var dialog = new NewWorkbook();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Once the modal dialog closes, the workbook's editor is given its virtual reference files
        /// and a new reference list, the same refresh WorkbookActivate does.
        /// </summary>
        public void EditWorkbookAssemblies(IRibbonControl control)
        {
            var wb = applicationObject.ActiveWorkbook;
            new WorkbookCustomization { ActiveWorkbook = wb }.ShowDialog();
            if (_isSDI)
            {
                CodeEditor editor = null;
                if (_codeEditors.ContainsKey(wb))
                    editor = _codeEditors[wb];
                if (editor != null)
                {
                    var refs = GetReferences();
                    var files = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                    foreach (var file in files)
                    {
                        editor.AddFile(file.Item1, file.Item2);
                        Assembly.Load(file.Item2);
                    }
                    editor.References = refs;
                }
            }
            else
            {
                if (codeEditor != null)
                {
                    var refs = GetReferences();
                    var files = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                    foreach (var file in files)
                    {
                        codeEditor.AddFile(file.Item1, file.Item2);
                        Assembly.Load(file.Item2);
                    }
                    codeEditor.References = refs;
                }
            }
        }

        public void ShowLicense(IRibbonControl control)
        {
            var form = new IxteRia.Registration.Registration();
            form.ShowDialog();
        }

        /// <summary>
        /// The help file is looked up next to this assembly and opened through Process.Start, which
        /// hands the file name to the shell.
        /// </summary>
        public void ShowDoc(IRibbonControl control)
        {
            var helpFile = Path.Combine(GetAppFolder(), "IxteRiaDoc.chm");
            System.Diagnostics.Process.Start(helpFile);
        }

        public void ShowAbout(IRibbonControl control)
        {
            var about = new IxteRia.UI.About();
            about.ShowDialog();
        }

        /// <summary>
        /// Invalidates the type provider first, then refreshes the editor's files and references as
        /// WorkbookActivate does. It also calls ResetFSI, which the other refresh paths in this
        /// class do not.
        /// </summary>
        public void RefreshXlProvider(IRibbonControl control)
        {
            IxteRia.XlProvider.XlInterop.ExcelWrap.InvalidateTypeProvider();
            var wb = applicationObject.ActiveWorkbook;
            if (_isSDI)
            {
                CodeEditor editor = null;
                if (_codeEditors.ContainsKey(wb))
                    editor = _codeEditors[wb];
                if (editor != null)
                {
                    var files = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                    var refs = GetReferences();
                    foreach (var file in files)
                    {
                        editor.AddFile(file.Item1, file.Item2);
                        Assembly.Load(file.Item2);
                    }
                    editor.References = refs;
                    editor.ResetFSI();

                }
            }
            else
            {
                if (codeEditor != null)
                {
                    var files = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                    var refs = GetReferences();
                    foreach (var file in files)
                    {
                        codeEditor.AddFile(file.Item1, file.Item2);
                        Assembly.Load(file.Item2);
                    }
                    codeEditor.References = refs;
                    codeEditor.ResetFSI();
                }

            }
        }

        /// <summary>
        /// GetReferences reads IxteRiaUserSettings again after the dialog closes, so the editor's
        /// list reflects the folders as they stand then.
        /// </summary>
        public void EditSearchFolders(IRibbonControl control)
        {
            var diag = new SearchFolders();
            diag.ShowDialog();

            var wb = applicationObject.ActiveWorkbook;
            if (_isSDI)
            {
                CodeEditor editor = null;
                if (_codeEditors.ContainsKey(wb))
                    editor = _codeEditors[wb];
                if (editor != null)
                {
                    var refs = GetReferences();
                    var files = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                    foreach (var file in files)
                    {
                        editor.AddFile(file.Item1, file.Item2);
                        Assembly.Load(file.Item2);
                    }
                    editor.References = refs;

                }
            }
            else
            {
                if (codeEditor != null)
                {
                    var refs = GetReferences();

                    var files = IxteRia.Ribbon.ExcelApplication.GetActiveWorkbookVirtualRefAssemblies();
                    foreach (var file in files)
                    {
                        codeEditor.AddFile(file.Item1, file.Item2);
                        Assembly.Load(file.Item2);
                    }
                    codeEditor.References = refs;

                }
            }
        }

        /// <summary>
        /// Ribbon callbacks returning a control state. Excel calls them again after each Invalidate
        /// on _ribbonUI.
        /// </summary>
        public bool HasValidLicense(IRibbonControl control)
        {
            return IxteRia.Registration.LicenseChecker.HasValidLicense;
        }
        /// <summary>
        /// Also requires the active workbook to carry IxteRia data, as tested by IsIxteRiaEnabled.
        /// </summary>
        public bool HasValidLicenseAndRuntime(IRibbonControl control)
        {
            return IxteRia.Registration.LicenseChecker.HasValidLicense && IsIxteRiaEnabled();
        }

        /// <summary>
        /// True only when the license is valid, the workbook carries IxteRia data, and an editor
        /// exists: in per-workbook mode for the active workbook, in shared mode anywhere.
        /// </summary>
        public bool HasValidLicenseAndRuntimeEditor(IRibbonControl control)
        {
            var wb = applicationObject.ActiveWorkbook;
            bool cond = false;
            if (_isSDI)
            {
                cond = _codeEditors.ContainsKey(wb);
            }
            else
            {
                cond = (codeEditor != null);
            }
            if (IxteRia.Registration.LicenseChecker.HasValidLicense && IsIxteRiaEnabled())
            {

                return cond;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A workbook counts as enabled when any of its custom XML parts contains the text
        /// "IxteRiaFiles". It is false when no workbook is active.
        /// </summary>
        private bool IsIxteRiaEnabled()
        {
            var wb = applicationObject.ActiveWorkbook;
            bool cond = false;
            if (wb != null)
            {
                var customParts = wb.CustomXMLParts;
                foreach (CustomXMLPart customXmlPart in customParts)
                {
                    string partXml = customXmlPart.XML;
                    if (partXml.Contains("IxteRiaFiles"))
                    {
                        cond = true;
                        break;
                    }
                }
            }
            return cond;
        }

        /// <summary>
        /// Returns the picture for a ribbon image name. Names match case-sensitively, and an
        /// unknown name returns null.
        /// </summary>
        public stdole.IPictureDisp GetImage(string imageName)
        {
            switch (imageName)
            {
                case "SearchFolders": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.Folder_tree);
                case "License": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.Key);
                case "Help": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.Help_book);
                case "About": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.About);
                case "New": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.New);
                case "Table": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.Table);
                case "Tables": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.Tables);
                case "run": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.run);
                case "run_script": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.run_script);
                case "vb": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.vb);
                case "cs": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.cs);
                case "fs": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.fs);
                case "vb_doc": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.vb_doc);
                case "cs_doc": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.cs_doc);
                case "fs_doc": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.fs_doc);
                case "build": return PictureConverter.BitmapToPictureDisp(IxteRia.UI.Properties.Resources.build_32);
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Directory of the file this assembly was loaded from; it feeds _appFolder and the help
        /// file path.
        /// </summary>
        private static string GetAppFolder()
        {
            var assembly = Assembly.GetExecutingAssembly();
            return Path.GetDirectoryName(assembly.Location);
        }

        /// <summary>
        /// The remaining IDTExtensibility2 callbacks; each does nothing.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
            ;
        }

        public void OnBeginShutdown(ref Array custom)
        {
            ;
        }
    }
}
