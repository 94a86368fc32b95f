/*
 * Declares the custom task pane's two event delegates, the interface that exposes them as events,
 * and a sink whose methods forward each callback to the delegate stored in its field. m_dwCookie
 * holds the connection cookie beside the delegates.
 */
using Microsoft.Office.Core;
using System.Runtime.InteropServices;

namespace IxteRia.Ribbon
{
	// The task pane's event source that _CustomTaskPaneEvents_EventProvider serves, and the sink
	// it advises on the pane's connection point.
	public delegate void CustomTaskPaneEvents_DockPositionStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);
	public delegate void CustomTaskPaneEvents_VisibleStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);

	public interface ICustomTaskPaneEvents
	{
		event CustomTaskPaneEvents_DockPositionStateChangeEventHandler DockPositionStateChange;
		event CustomTaskPaneEvents_VisibleStateChangeEventHandler VisibleStateChange;
	}

	[ClassInterface(ClassInterfaceType.None)]
	public sealed class _CustomTaskPaneEvents_SinkHelper
	{
		public int m_dwCookie;
		public CustomTaskPaneEvents_DockPositionStateChangeEventHandler m_DockPositionStateChangeDelegate;
		public CustomTaskPaneEvents_VisibleStateChangeEventHandler m_VisibleStateChangeDelegate;

		public void DockPositionStateChange(CustomTaskPane CustomTaskPaneInst)
		{
			// If no delegate is stored, the callback is dropped instead of throwing.
			m_DockPositionStateChangeDelegate?.Invoke(CustomTaskPaneInst);
		}

		public void VisibleStateChange(CustomTaskPane CustomTaskPaneInst)
		{
			m_VisibleStateChangeDelegate?.Invoke(CustomTaskPaneInst);
		}
	}
}
