/*
 * Connects managed handlers to a custom task pane's COM connection point for
 * DockPositionStateChange and VisibleStateChange. The constructor only stores the object as an
 * IConnectionPointContainer. The first handler added calls Init, which finds the connection point
 * and creates the helper list. Each added handler gets its own _CustomTaskPaneEvents_SinkHelper
 * advised on the connection point, and the returned cookie is kept on the helper so that remove
 * can unadvise it. Removing the last handler releases the connection point and drops the list, so
 * the next add starts over with Init, while Dispose or the finalizer unadvises every remaining
 * helper once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace IxteRia.Ribbon
{
	#region _CustomTaskPaneEvents_EventProvider

	public sealed class _CustomTaskPaneEvents_EventProvider: ICustomTaskPaneEvents, IDisposable
	{
		/// <summary>
		/// Makes Dispose and the finalizer run Cleanup at most once.
		/// </summary>
		private bool _disposed;
		/// <summary>
		/// Holds one sink helper per attached handler; it is null until the first add and again
		/// after the last remove.
		/// </summary>
		private System.Collections.ArrayList m_aEventSinkHelpers;
		private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
		private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
		/// <summary>
		/// constructor - takes the connection point container of the object you want to get events from
		/// </summary>
		/// <param name="obj1">connection point container (IConnectionPointContainer)</param>
		public _CustomTaskPaneEvents_EventProvider(
			System.Object obj1)
		{
			_disposed = false;

			// The cast throws InvalidCastException if obj1 does not implement
			// IConnectionPointContainer, so a wrong argument fails at construction rather than at
			// the first add.
			m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)obj1;

		}

		#region  _CustomTaskPaneEvents_EventProvider _CustomTaskPaneEvents_EventProvider Members

		event CustomTaskPaneEvents_DockPositionStateChangeEventHandler ICustomTaskPaneEvents.DockPositionStateChange
		{
			add
			{
				//only allow one thread through here at a time
				Monitor.Enter(this);
				try
				{
					// The connection point and the helper list are set and cleared together, so a
					// null connection point also means there is no list yet.
					if ((m_ConnectionPoint == null))
					{
						Init();
					}
					_CustomTaskPaneEvents_SinkHelper oSink = new _CustomTaskPaneEvents_SinkHelper();
					int cookie = 0;
					// If Advise throws, nothing is added to the list and the lock is still
					// released in finally.
					m_ConnectionPoint.Advise(oSink, out cookie);
					oSink.m_dwCookie = cookie;
					// Each helper carries a single delegate, so remove can match it to one
					// handler.
					oSink.m_DockPositionStateChangeDelegate = value;
					m_aEventSinkHelpers.Add(oSink);
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
			remove
			{
				Monitor.Enter(this);
				try
				{
					// The helper list exists only while a handler is attached.
					int count = m_aEventSinkHelpers == null ? 0 : m_aEventSinkHelpers.Count;
					if (count > 0)
					{
						int i;
						// Only the first helper whose delegate equals value is removed, and the
						// break keeps the loop from indexing past the shortened list.
						for (i = 0; (i < count); i++)
						{
							_CustomTaskPaneEvents_SinkHelper helper = (_CustomTaskPaneEvents_SinkHelper)m_aEventSinkHelpers[i];
							if (((helper.m_DockPositionStateChangeDelegate != null) 
										&& helper.m_DockPositionStateChangeDelegate.Equals(value)))
							{
								m_aEventSinkHelpers.RemoveAt(i);
								m_ConnectionPoint.Unadvise(helper.m_dwCookie);
								// When the last handler leaves, both fields are reset so the next
								// add calls Init again.
								if ((m_aEventSinkHelpers.Count == 0))
								{
									Marshal.ReleaseComObject(m_ConnectionPoint);
									this.m_ConnectionPoint = null;
									this.m_aEventSinkHelpers = null;
								}
								break;
							}
						}
					}
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
		}

		event CustomTaskPaneEvents_VisibleStateChangeEventHandler ICustomTaskPaneEvents.VisibleStateChange
		{
			add
			{
				//only allow one thread through here at a time
				Monitor.Enter(this);
				try
				{
					if ((m_ConnectionPoint == null))
					{
						Init();
					}
					_CustomTaskPaneEvents_SinkHelper oSink = new _CustomTaskPaneEvents_SinkHelper();
					int cookie = 0;
					m_ConnectionPoint.Advise(oSink, out cookie);
					oSink.m_dwCookie = cookie;
					// Same scheme as DockPositionStateChange, but the match uses the visible-state
					// delegate instead.
					oSink.m_VisibleStateChangeDelegate = value;
					m_aEventSinkHelpers.Add(oSink);
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
			remove
			{
				Monitor.Enter(this);
				try
				{
					// The helper list exists only while a handler is attached.
					int count = m_aEventSinkHelpers == null ? 0 : m_aEventSinkHelpers.Count;
					if (count > 0)
					{
						int i;
						for (i = 0; (i < count); i++)
						{
							_CustomTaskPaneEvents_SinkHelper helper = (_CustomTaskPaneEvents_SinkHelper)m_aEventSinkHelpers[i];
							if (((helper.m_VisibleStateChangeDelegate != null) 
										&& helper.m_VisibleStateChangeDelegate.Equals(value)))
							{
								m_aEventSinkHelpers.RemoveAt(i);
								m_ConnectionPoint.Unadvise(helper.m_dwCookie);
								if ((m_aEventSinkHelpers.Count == 0))
								{
									Marshal.ReleaseComObject(m_ConnectionPoint);
									this.m_ConnectionPoint = null;
									this.m_aEventSinkHelpers = null;
								}
								break;
							}
						}
					}
				}
				finally
				{
					Monitor.Exit(this); 
				}
			}
		}

		#endregion

		#region  _CustomTaskPaneEvents_EventProvider _CustomTaskPaneEvents_EventProvider Private Methods

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			// Cleanup has already run, so the finalizer no longer needs to.
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				Cleanup();
				_disposed = true;
			}
		}

		~_CustomTaskPaneEvents_EventProvider()
		{
			Dispose(false);
		}

		#endregion
		/// <summary>
		/// detaches all events when we are cleaned up by the GC,
		/// prevents rooting of our containing object
		/// </summary>
		private void Cleanup()
		{
			System.Threading.Monitor.Enter(this);
			// Any exception from Unadvise or the release is swallowed, so Dispose and the
			// finalizer do not throw.
			try
			{
				if ((m_ConnectionPoint != null))
				{
					// A non-null connection point implies the list exists, so Count is read
					// without a null check.
					int count = m_aEventSinkHelpers.Count;
					int i = 0;
					if ((0 < count))
					{
						do
						{
							_CustomTaskPaneEvents_SinkHelper helper = (_CustomTaskPaneEvents_SinkHelper)m_aEventSinkHelpers[i];
							// Each remaining helper is unadvised by its own cookie before the
							// connection point is released.
							m_ConnectionPoint.Unadvise(helper.m_dwCookie);
							i = (i + 1);
						}
						while ((i < count));
					}
					Marshal.ReleaseComObject(m_ConnectionPoint);
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				System.Threading.Monitor.Exit(this); 
			}
		}

		/// <summary>wire up all the events</summary>
		/// <exception cref="System.Runtime.InteropServices.COMException">couldn't find the given connection point in our container</exception>
		private void Init()
		{
			System.Runtime.InteropServices.ComTypes.IConnectionPoint oCP = null;
			Byte[] aCLSID = new Byte[]{0x3C, 0x03, 0x0C, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46};
			System.Guid CLSID = new System.Guid(aCLSID);
			// Looks up the event interface by the GUID built from aCLSID; if the container lacks
			// it, a COMException is thrown, as documented above.
			m_ConnectionPointContainer.FindConnectionPoint(ref CLSID, out oCP);
			m_ConnectionPoint = oCP;
			// The list is created only here, so it exists exactly while the connection point is
			// held.
			m_aEventSinkHelpers = new System.Collections.ArrayList();
		}

		#endregion

	}

	#endregion
}
