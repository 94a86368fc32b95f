/*
 * Serves the ribbon XML from an embedded resource, and gives each ribbon image name a new blank 32
 * x 32 bitmap.
 */
using System.Drawing;
using System.IO;

namespace IxteRia.UI.Properties
{
    /// <summary>
    /// The add-in's resources: the ribbon XML (embedded Ribbon.xml) and the ribbon images, which
    /// here are blank placeholders of the usual sizes.
    /// </summary>
    internal static class Resources
    {
        internal static string Ribbon
        {
            get
            {
                // The stream is opened and read in full on every access. If the resource name does
                // not match, GetManifestResourceStream returns null and the StreamReader
                // constructor throws ArgumentNullException.
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("IxteRia.UI.Properties.Ribbon.xml"))
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        static Bitmap Blank(int size)
        {
            // Each call returns a new Bitmap, which the caller then owns and has to dispose.
            return new Bitmap(size, size);
        }

        internal static Bitmap Folder_tree { get { return Blank(32); } }
        internal static Bitmap Key { get { return Blank(32); } }
        internal static Bitmap Help_book { get { return Blank(32); } }
        internal static Bitmap About { get { return Blank(32); } }
        internal static Bitmap New { get { return Blank(32); } }
        internal static Bitmap Table { get { return Blank(32); } }
        internal static Bitmap Tables { get { return Blank(32); } }
        internal static Bitmap run { get { return Blank(32); } }
        internal static Bitmap run_script { get { return Blank(32); } }
        internal static Bitmap vb { get { return Blank(32); } }
        internal static Bitmap cs { get { return Blank(32); } }
        internal static Bitmap fs { get { return Blank(32); } }
        internal static Bitmap vb_doc { get { return Blank(32); } }
        internal static Bitmap cs_doc { get { return Blank(32); } }
        internal static Bitmap fs_doc { get { return Blank(32); } }
        internal static Bitmap build_32 { get { return Blank(32); } }
    }
}
