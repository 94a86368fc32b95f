/*
 * Shows a list of paths with buttons to add through a file or folder picker, remove the selected
 * entry, confirm or cancel. Confirming passes the list's current strings to the save delegate;
 * Cancel writes nothing. Each subclass loads its list from IxteRiaUserSettings.Instance and saves
 * by setting the matching array property and then calling Save.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using IxteRia.ManagedXll;

namespace IxteRia.UI
{
    /// <summary>
    /// A list of paths with Add, Remove, OK and Cancel. OK hands the list to the save action.
    /// Base of the two dialogs below, which edit the user's UDF files and UDF folders.
    /// </summary>
    public class SourceListDialog : Form
    {
        internal readonly ListBox List = new ListBox { Dock = DockStyle.Fill };
        readonly Button Ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        readonly bool _folders;
        readonly Action<string[]> _save;

        /// <summary>
        /// folders decides whether Add opens a folder picker (one path) or a multi-select file
        /// picker.
        /// </summary>
        internal SourceListDialog(string title, bool folders, string[] items, Action<string[]> save)
        {
            _folders = folders;
            _save = save;
            Text = title;
            Width = 520;
            Height = 320;
            StartPosition = FormStartPosition.CenterScreen;
            List.Items.AddRange(items);
            var add = new Button { Text = "Add..." };
            var remove = new Button { Text = "Remove" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            add.Click += (s, e) => AddItems();
            remove.Click += (s, e) =>
            {
                // With nothing selected the index is -1, and the click does nothing.
                if (List.SelectedIndex >= 0)
                    List.Items.RemoveAt(List.SelectedIndex);
            };
            // The save runs in the Click handler, while the button's DialogResult closes the form.
            Ok.Click += (s, e) => SaveList();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            // RightToLeft flow places the first control at the right edge, so the row reads Add,
            // Remove, OK, Cancel from left to right.
            buttons.Controls.AddRange(new Control[] { cancel, Ok, remove, add });
            Controls.Add(List);
            Controls.Add(buttons);
            AcceptButton = Ok;
            CancelButton = cancel;
        }

        internal void SaveList()
        {
            // Only strings are ever added, so the cast holds for every item.
            _save(List.Items.Cast<string>().ToArray());
        }

        void AddItems()
        {
            // Neither branch checks for duplicates, so the same path can appear twice.
            if (_folders)
            {
                using (var dialog = new FolderBrowserDialog())
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        List.Items.Add(dialog.SelectedPath);
            }
            else
            {
                using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "Assemblies (*.dll;*.exe)|*.dll;*.exe|All files (*.*)|*.*" })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        List.Items.AddRange(dialog.FileNames);
            }
        }

        /// <summary>
        /// Changes the shared settings instance through the callback, then saves it.
        /// </summary>
        internal static void SaveSettings(Action<IxteRiaUserSettings> set)
        {
            var settings = IxteRiaUserSettings.Instance;
            set(settings);
            settings.Save();
        }
    }

    /// <summary>The user's UDF files (IxteRiaUserSettings.UdfFileSources).</summary>
    public class IxteRiaOptions : SourceListDialog
    {
        public IxteRiaOptions()
            : base("IxteRia Options: UDF files", false, IxteRiaUserSettings.Instance.UdfFileSourceArray,
                   items => SaveSettings(s => s.UdfFileSourceArray = items))
        {
        }
    }

    /// <summary>The folders searched for UDF assemblies (IxteRiaUserSettings.UdfFolderSources).</summary>
    public class SearchFolders : SourceListDialog
    {
        public SearchFolders()
            : base("IxteRia Search Folders", true, IxteRiaUserSettings.Instance.UdfFolderSourceArray,
                   items => SaveSettings(s => s.UdfFolderSourceArray = items))
        {
        }
    }
}
