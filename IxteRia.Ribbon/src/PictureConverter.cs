using System.Drawing;
using System.Windows.Forms;

namespace IxteRia.Ribbon
{
	/// <summary>
	/// Turns a bitmap into the OLE picture a ribbon image callback returns, through AxHost's
	/// protected converter.
	/// </summary>
	public class PictureConverter : AxHost
	{
		private PictureConverter() : base(string.Empty)
		{
		}

		public static stdole.IPictureDisp BitmapToPictureDisp(Bitmap bitmap)
		{
			return (stdole.IPictureDisp)GetIPictureDispFromPicture(bitmap);
		}
	}
}
