// Stand-in members for the add-in of IxteRia.UI: Excel's workbook events (activate, deactivate, save,
// close) raised as Excel raises them, Excel's version, and the ribbon Excel hands to onLoad.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_WorkbookDeactivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public partial class Application
    {
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        /// <summary>
        /// What the event handlers threw: as a COM event source, Excel carries on when one fails.
        /// </summary>
        public List<Exception> HandlerErrors { get; } = new List<Exception>();

        private void Raise<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null)
                return;
            foreach (T handler in handlers.GetInvocationList())
            {
                try { call(handler); }
                catch (Exception e) { HandlerErrors.Add(e); }
            }
        }

        /// <summary>Excel 2016 and later.</summary>
        public string Version { get { return "16.0"; } }

        internal void Save(Workbook wb)
        {
            bool cancel = false;
            Raise(WorkbookBeforeSave, h => h(wb, false, ref cancel));
        }

        internal void Close(Workbook wb)
        {
            bool cancel = false;
            Raise(WorkbookBeforeClose, h => h(wb, ref cancel));
            if (cancel)
                return;
            if (ActiveWorkbook == wb)
            {
                Raise(WorkbookDeactivate, h => h(wb));
                ActiveWorkbook = null;
            }
            Workbooks.Remove(wb);
            if (ActiveWorkbook == null && Workbooks.Count > 0)
                Workbooks.Last().Activate();
        }
    }

    public partial class Workbooks
    {
        internal void Remove(Workbook wb)
        {
            _items.Remove(wb);
        }
    }

    public partial class Workbook
    {
        /// <summary>Raises WorkbookBeforeSave; the workbook stays in memory.</summary>
        public void Save()
        {
            Application.Save(this);
        }

        /// <summary>Raises WorkbookBeforeClose and, unless cancelled, closes the workbook.</summary>
        public void Close(object SaveChanges = null)
        {
            Application.Close(this);
        }
    }
}

namespace Microsoft.Office.Core
{
    /// <summary>The ribbon Excel hands to an add-in's onLoad callback; counts its redraw requests.</summary>
    public partial class RibbonUI : IRibbonUI
    {
        private int _invalidated;

        public int InvalidateCount { get { return Volatile.Read(ref _invalidated); } }

        public void Invalidate()
        {
            Interlocked.Increment(ref _invalidated);
        }
    }
}
