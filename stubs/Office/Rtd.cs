// Stand-in for Excel's real-time data interfaces (Microsoft.Office.Interop.Excel.IRtdServer and
// IRTDUpdateEvent): the server a worksheet's RTD calls reach, and the callback it signals new
// values through. The Excel C API stand-in (stubs/ExcelCApi) creates servers through ComClasses.
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ExcelCApi")]

namespace Microsoft.Office.Interop.Excel
{
    public partial interface IRTDUpdateEvent
    {
        void UpdateNotify();
    }

    public partial interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent CallbackObject);
        object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues);
        Array RefreshData(ref int TopicCount);
        void DisconnectData(int TopicID);
        int Heartbeat();
        void ServerTerminate();
    }
}
