// Stand-in for the Extensibility interop assembly (IDTExtensibility2, the interface a COM add-in
// implements so that its host can connect it). Only the members the code calls.
using System;

namespace Extensibility
{
    public enum ext_ConnectMode
    {
        ext_cm_AfterStartup = 0,
    }

    public enum ext_DisconnectMode
    {
        ext_dm_UserClosed = 1,
    }

    public partial interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}
