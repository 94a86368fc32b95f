// Stand-in for stdole's IPictureDisp (the OLE picture a ribbon image callback returns).
// Its COM identity is kept so that an OLE picture object casts to it where OLE exists.
using System.Runtime.InteropServices;

namespace stdole
{
    [ComImport, Guid("7BF80981-BF32-101A-8BBB-00AA00300CAB"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public partial interface IPictureDisp
    {
    }
}
