/*
 * Serves as an Excel COM add-in base class that subclasses override to supply ribbon XML, images
 * and custom task panes. Excel calls OnConnection, which stores the application in a static field
 * shared by all instances. OnLoad captures the UI thread's synchronization context and the ribbon
 * object, and CTPFactoryAvailable hands over the task-pane factory. CreateCustomTaskPane registers
 * a UserControl type for COM just long enough for the factory to create the pane, then records the
 * pane so OnDisconnection can delete it.
 */
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace IxteRia.Ribbon
{
	[ComVisible(true)]
	public class XlRibbon : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
	{
		protected static Application applicationObject;
		protected object addInInstance;
		protected IRibbonUI ribbonUI;
		protected ICTPFactory ctpFactory;

		List<CustomTaskPane> ctps = new List<CustomTaskPane>();

		public virtual void Connect()
		{
		}
		public virtual void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
		{
			applicationObject = (Application)application;
		}

		public virtual void OnDisconnection(ext_DisconnectMode disconnectMode, ref System.Array custom)
		{
			// Panes are deleted from the last created to the first, and the list is then emptied.
			int count = ctps.Count;
			for (int k = 0; k < count; k++)
			{
				ctps[count - 1 - k].Delete();
			}
			ctps.Clear();
		}

		public virtual void OnAddInsUpdate(ref System.Array custom)
		{
		}

		public virtual void OnStartupComplete(ref System.Array custom)
		{
		}

		public virtual void OnBeginShutdown(ref System.Array custom)
		{
		}

		public virtual string GetCustomUI(string RibbonID)
		{
			// An empty string supplies no ribbon XML, so subclasses override this to add their own
			// controls.
			return string.Empty;
		}
		public virtual System.Drawing.Bitmap GetBitmap(string bitmapName)
		{
			return null;
		}
		public virtual stdole.IPictureDisp LoadImage(string imageName)
		{
			// Converts the bitmap from GetBitmap through PictureConverter, and a null bitmap
			// yields null.
			System.Drawing.Bitmap bmp = GetBitmap(imageName);
			if (bmp != null)
			{
				return PictureConverter.BitmapToPictureDisp(bmp);
			}
			return null;
		}
		public virtual void CTPFactoryAvailable(ICTPFactory CTPFactoryInst)
		{
			// Only the first factory is kept, so OnCTPFactoryAvailable runs once and later calls
			// are ignored.
			if (ctpFactory == null)
			{
				ctpFactory = CTPFactoryInst;
				OnCTPFactoryAvailable();
			}
		}
		public virtual void OnLoad(IRibbonUI ribbonUI)
		{
			uiContext = SynchronizationContext.Current;

			this.ribbonUI = ribbonUI;
		}
		public virtual void OnCTPFactoryAvailable()
		{
		}

		public virtual CustomTaskPane CreateCustomTaskPane(Type type, string title)
		{
			CustomTaskPane ctp = null;
			if (ctpFactory != null)
			{
				// A type that is not a UserControl, or a call made before the factory arrives,
				// returns null without any message.
				if (typeof(UserControl).IsAssignableFrom(type))
				{
					string clsid = null;
					// Place construction of user control and referenced objects in the try block
					// to avoid errors, e.g. "The part or assembly specified in the Module
					// section (Part Id: Excel.Host.Module.1) could not be found ("None").
					try
					{
						clsid = ComRegistration.RegisterTypeForCOM(type);
						ctp = ctpFactory.CreateCTP(clsid, title, Type.Missing);
						if (ctp != null)
						{
							if (!ctps.Contains(ctp))
							{
								ctps.Add(ctp);
							}
						}
					}
					catch (Exception ex)
					{
						MessageBox.Show("Custom Task Pane '" + type.Name + "' could not be created: " + ex.Message);
					}
					finally
					{
						// The registration is removed whether or not creation succeeded, so the
						// COM entries exist only around the CreateCTP call.
						ComRegistration.UnregisterTypeForCOM(type, clsid);
					}
				}
			}
			return ctp;
		}


		protected static SynchronizationContext uiContext = null;

	}


}
