// Stand-in for Microsoft.Office.Core (Office's shared object model) as Excel hands it to an add-in:
// COM add-ins that connect by creating the registered add-in class and calling its OnConnection,
// custom XML parts kept in memory, the task pane factory and task panes, ribbon interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Win32;

namespace Microsoft.Office.Core
{
    public partial interface IRibbonControl
    {
    }

    public partial interface IRibbonUI
    {
        void Invalidate();
    }

    public partial interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public partial interface ICustomTaskPaneConsumer
    {
        void CTPFactoryAvailable(ICTPFactory CTPFactoryInst);
    }

    public partial interface ICTPFactory
    {
        CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow);
    }

    /// <summary>Creates a task pane around the control registered under a ProgId or CLSID.</summary>
    public partial class CTPFactory : ICTPFactory
    {
        public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
        {
            return new CustomTaskPane(ComClasses.Create(CTPAxID));
        }
    }

    public partial class CustomTaskPane
    {
        public CustomTaskPane(object contentControl)
        {
            ContentControl = contentControl;
        }

        public object ContentControl { get; private set; }
        public bool Visible { get; set; }

        public void Delete()
        {
            Visible = false;
            (ContentControl as IDisposable)?.Dispose();
            ContentControl = null;
        }
    }

    /// <summary>
    /// The add-ins listed under HKCU\Software\Microsoft\Office\Excel\Addins, as Excel sees them
    /// after Update.
    /// </summary>
    public partial class COMAddIns : IEnumerable<COMAddIn>
    {
        internal const string AddinsKey = @"Software\Microsoft\Office\Excel\Addins";
        private readonly object _application;
        private readonly List<COMAddIn> _items = new List<COMAddIn>();

        public COMAddIns(object application)
        {
            _application = application;
        }

        public void Update()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AddinsKey))
            {
                if (key == null) return;
                foreach (var progId in key.GetSubKeyNames())
                    if (!_items.Any(a => string.Equals(a.ProgId, progId, StringComparison.OrdinalIgnoreCase)))
                        _items.Add(new COMAddIn(_application, progId));
            }
        }

        public COMAddIn Item(ref object Index)
        {
            return Item(Index);
        }

        /// <summary>By 1-based position or by ProgId.</summary>
        public COMAddIn Item(object Index)
        {
            var found = Index is string progId
                ? _items.FirstOrDefault(a => string.Equals(a.ProgId, progId, StringComparison.OrdinalIgnoreCase))
                : _items.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
            if (found == null)
                throw new COMException("Subscript out of range: " + Index, unchecked((int)0x8002000B));
            return found;
        }

        public IEnumerator<COMAddIn> GetEnumerator() { return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class COMAddIn
    {
        private readonly object _application;

        internal COMAddIn(object application, string progId)
        {
            _application = application;
            ProgId = progId;
        }

        public string ProgId { get; }

        /// <summary>The add-in's instance while it is connected.</summary>
        public object Object { get; private set; }

        /// <summary>
        /// Setting true creates the add-in class and calls its OnConnection (then hands it the task
        /// pane factory when it consumes one); setting false calls OnDisconnection and drops it.
        /// </summary>
        public bool Connect
        {
            get { return Object != null; }
            set
            {
                Array custom = new object[0];
                if (value && Object == null)
                {
                    var addIn = (IDTExtensibility2)ComClasses.Create(ProgId);
                    Object = addIn;
                    addIn.OnConnection(_application, ext_ConnectMode.ext_cm_AfterStartup, this, ref custom);
                    (addIn as ICustomTaskPaneConsumer)?.CTPFactoryAvailable(new CTPFactory());
                }
                else if (!value && Object != null)
                {
                    var addIn = (IDTExtensibility2)Object;
                    Object = null;
                    addIn.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref custom);
                }
            }
        }
    }

    /// <summary>
    /// Plays COM activation: finds the class registered for a ProgId or CLSID in the per-user keys
    /// (HKCU\Software\Classes, InprocServer32 Assembly and Class), else a loaded type whose ProgId
    /// or full name it is (ignoring case, as COM does), and creates it.
    /// </summary>
    internal static class ComClasses
    {
        public static object Create(string progIdOrClsid)
        {
            var type = Find(progIdOrClsid);
            if (type == null)
                throw new COMException("Class not registered: " + progIdOrClsid, unchecked((int)0x80040154));
            return Activator.CreateInstance(type);
        }

        private static Type Find(string id)
        {
            var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes");
            var clsid = id.StartsWith("{") ? id : classes?.OpenSubKey(id + @"\CLSID")?.GetValue("") as string;
            var server = clsid == null ? null : classes.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32");
            var className = server?.GetValue("Class") as string ?? id;
            var type = server == null ? null : Type.GetType(className + ", " + server.GetValue("Assembly"));
            // A class loaded from bytes (a workbook's assembly) is found among the loaded ones, the
            // latest load first.
            return type ?? AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .LastOrDefault(t => string.Equals(t.FullName, className, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(((ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute)))?.Value, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public partial class CustomXMLParts : IEnumerable<CustomXMLPart>
    {
        internal readonly List<CustomXMLPart> Parts = new List<CustomXMLPart>();

        public int Count { get { return Parts.Count; } }

        /// <summary>By 1-based position.</summary>
        public CustomXMLPart this[object Index]
        {
            get { return Parts[Convert.ToInt32(Index) - 1]; }
        }

        /// <summary>Adds a part; the text must be well-formed XML, as in Office.</summary>
        public CustomXMLPart Add(string XML = "", object SchemaCollection = null)
        {
            XDocument.Parse(XML);
            var part = new CustomXMLPart(this, XML);
            Parts.Add(part);
            return part;
        }

        /// <summary>Enumerates a copy, so that a caller may delete parts while looping.</summary>
        public IEnumerator<CustomXMLPart> GetEnumerator() { return Parts.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class CustomXMLPart
    {
        private readonly CustomXMLParts _owner;

        internal CustomXMLPart(CustomXMLParts owner, string xml)
        {
            _owner = owner;
            XML = xml;
        }

        public string XML { get; }

        public void Delete()
        {
            _owner.Parts.Remove(this);
        }
    }
}
