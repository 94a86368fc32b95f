/*
 * A COM-visible ribbon that, once the custom task pane factory is available, creates a MyTaskPane
 * pane and shows it.
 */
using System.Runtime.InteropServices;
using IxteRia.ManagedXll;
using IxteRia.Ribbon;
using Microsoft.FSharp.Core;

namespace IxteRia.Demo
{
    [System.Serializable]
    [ComVisible(true)]
    public class MyFRibbon : XlRibbon
    {
        public override void OnCTPFactoryAvailable()
        {
            var ctp = CreateCustomTaskPane(typeof(MyTaskPane), "MyTaskPane");
            ctp.Visible = true;
        }
    }
}
