/*
 * Builds a fixed, non-resizable dialog centred on the screen, with a label filling it that shows
 * the version of the assembly and an OK button docked at the bottom.
 */
using System.Windows.Forms;

namespace IxteRia.UI
{
    /// <summary>The About box: product name and the add-in's version.</summary>
    public class About : Form
    {
        public About()
        {
            Text = "About IxteRia";
            Width = 320;
            Height = 150;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            // The button's DialogResult closes the modal form without a Click handler;
            // AcceptButton lets Enter do the same.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(new Label
            {
                Text = "IxteRia " + typeof(About).Assembly.GetName().Version,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            });
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
