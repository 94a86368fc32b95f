using System.Runtime.InteropServices;

namespace IxteRia.UI
{
    /// <summary>
    /// The content of the "Code Editor" task pane, which Excel creates from the ProgId below.
    /// ComAddIn.switchTo adds the ElementHost that carries the editor's WPF panel.
    /// </summary>
    [ComVisible(true)]
    [ProgId("IxteRia.UI.IxteRiaEditorControl")]
    public class EditorControl : System.Windows.Forms.UserControl
    {
    }
}
