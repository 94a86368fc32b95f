using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxteRia.Demo
{
    /// <summary>The sample's task pane: a control that MyFRibbon shows in Excel.</summary>
    [ComVisible(true)]
    public class MyTaskPane : UserControl
    {
        public MyTaskPane()
        {
            Controls.Add(new Label { Text = "MyTaskPane", Dock = DockStyle.Fill });
        }
    }
}
