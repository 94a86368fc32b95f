/*
 * A dialog that edits the IxteRia custom XML part of one workbook. Setting ActiveWorkbook fills
 * the key box and the two lists from that part, and stores each assembly's bytes in _files under
 * its file name; Add reads more files into the same store. OK calls SaveParts, which deletes the
 * workbook's existing part and writes a new one built from the controls, taking each listed name's
 * bytes from _files. NewWorkbook uses the same dialog but writes into a workbook it adds on OK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace IxteRia.UI
{
    /// <summary>
    /// Edits what a workbook carries for IxteRia, kept in one custom XML part:
    /// &lt;IxteRiaFiles&gt; with the runtime licence key (IxteRiaRuntimeLicenseKey), the reference
    /// assemblies (IxteRiaRefs) and the customization assemblies (IxteRiaCustomizationFiles), each
    /// assembly an &lt;Item FileName="..."&gt; holding its bytes in base64. These are the forms that
    /// IxteRia.Ribbon.ExcelApplication reads back; ComAddIn.IsIxteRiaEnabled looks for the root.
    /// </summary>
    public class WorkbookCustomization : Form
    {
        /// <summary>
        /// The root name is also the text FindPart searches for in each part's XML.
        /// </summary>
        const string Root = "IxteRiaFiles";
        const string KeyName = "IxteRiaRuntimeLicenseKey";
        const string RefsName = "IxteRiaRefs";
        const string CustomizationName = "IxteRiaCustomizationFiles";

        internal readonly TextBox LicenseKey = new TextBox { Dock = DockStyle.Top };
        internal readonly ListBox References = new ListBox { Dock = DockStyle.Fill };
        internal readonly ListBox Customizations = new ListBox { Dock = DockStyle.Fill };
        /// <summary>
        /// Holds the bytes of each assembly, keyed by file name alone and shared by both lists, so
        /// a name in both lists has one set of bytes. Removing a name from a list leaves its entry
        /// here, but Items writes only names still listed.
        /// </summary>
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        Workbook _workbook;

        public WorkbookCustomization()
        {
            Text = "IxteRia Workbook Customization";
            Width = 560;
            Height = 420;
            StartPosition = FormStartPosition.CenterScreen;
            var lists = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 2 };
            lists.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            lists.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            lists.Controls.Add(Group("Reference assemblies", References), 0, 0);
            lists.Controls.Add(ListButtons(References), 1, 0);
            lists.Controls.Add(Group("Customization assemblies", Customizations), 0, 1);
            lists.Controls.Add(ListButtons(Customizations), 1, 1);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // The part is written only on OK; Cancel closes the dialog and leaves the workbook
            // unchanged.
            ok.Click += (s, e) => SaveParts();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            // Docked controls are laid out from the last added back to the first. The button row
            // takes the bottom, then the label and the key box below it take the top, and the
            // lists, added first, fill what is left.
            Controls.Add(lists);
            Controls.Add(LicenseKey);
            Controls.Add(new Label { Text = "Runtime license key", Dock = DockStyle.Top });
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        static Control Group(string title, Control content)
        {
            var box = new GroupBox { Text = title, Dock = DockStyle.Fill };
            box.Controls.Add(content);
            return box;
        }

        Control ListButtons(ListBox list)
        {
            var add = new Button { Text = "Add..." };
            var remove = new Button { Text = "Remove" };
            add.Click += (s, e) =>
            {
                using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "Assemblies (*.dll)|*.dll|All files (*.*)|*.*" })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        foreach (var file in dialog.FileNames)
                            AddFile(list, file);
            };
            remove.Click += (s, e) =>
            {
                if (list.SelectedIndex >= 0)
                    list.Items.RemoveAt(list.SelectedIndex);
            };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.AddRange(new Control[] { add, remove });
            return panel;
        }

        /// <summary>The workbook edited; setting it shows what the workbook already holds.</summary>
        public Workbook ActiveWorkbook
        {
            get { return _workbook; }
            set
            {
                _workbook = value;
                // Clearing first means a null workbook, or one without the part, shows empty
                // fields.
                LicenseKey.Text = "";
                References.Items.Clear();
                Customizations.Items.Clear();
                var part = FindPart(value);
                if (part == null)
                    return;
                var root = XDocument.Parse(part.XML).Root;
                // A missing key element casts to null and is shown as an empty box.
                LicenseKey.Text = (string)root.Element(KeyName) ?? "";
                ReadItems(root.Element(RefsName), References);
                ReadItems(root.Element(CustomizationName), Customizations);
            }
        }

        /// <summary>
        /// A missing list element adds nothing. Each Item's text is base64; text that is not valid
        /// base64 makes Convert.FromBase64String throw, and the items read before it stay listed.
        /// </summary>
        void ReadItems(XElement list, ListBox box)
        {
            if (list == null)
                return;
            foreach (var item in list.Elements("Item"))
            {
                string name = (string)item.Attribute("FileName");
                _files[name] = Convert.FromBase64String(item.Value);
                box.Items.Add(name);
            }
        }

        /// <summary>
        /// Only the file name is kept. Adding C:\a\X.dll and then D:\b\X.dll lists X.dll once, with
        /// the bytes read from D:\b.
        /// </summary>
        internal void AddFile(ListBox list, string path)
        {
            string name = Path.GetFileName(path);
            _files[name] = File.ReadAllBytes(path);
            if (!list.Items.Contains(name))
                list.Items.Add(name);
        }

        static CustomXMLPart FindPart(Workbook workbook)
        {
            if (workbook == null)
                return null;
            // Matches by substring, so the first part whose XML contains "<IxteRiaFiles" anywhere
            // is taken.
            foreach (CustomXMLPart part in workbook.CustomXMLParts)
                if (part.XML.Contains("<" + Root))
                    return part;
            return null;
        }

        XElement Items(string name, ListBox box)
        {
            // Items keep the list's order. Every listed name has bytes in _files because ReadItems
            // and AddFile store the bytes before they list the name.
            return new XElement(name, box.Items.Cast<string>().Select(n =>
                new XElement("Item", new XAttribute("FileName", n), Convert.ToBase64String(_files[n]))));
        }

        /// <summary>Replaces the workbook's IxteRia part with the dialog's content.</summary>
        internal virtual void SaveParts()
        {
            // With no workbook set, WriteParts returns and nothing is written.
            WriteParts(_workbook);
        }

        protected void WriteParts(Workbook workbook)
        {
            if (workbook == null)
                return;
            // The part that FindPart returns is deleted before the new one is added, so saving
            // replaces that part rather than adding a second one beside it.
            var old = FindPart(workbook);
            if (old != null)
                old.Delete();
            // For key "K" and one reference A.dll holding bytes 1, 2, 3, this builds IxteRiaFiles
            // containing IxteRiaRuntimeLicenseKey "K", IxteRiaRefs with one Item FileName="A.dll"
            // whose text is "AQID", and an empty IxteRiaCustomizationFiles element.
            var doc = new XDocument(new XElement(Root,
                new XElement(KeyName, LicenseKey.Text),
                Items(RefsName, References),
                Items(CustomizationName, Customizations)));
            workbook.CustomXMLParts.Add(doc.ToString());
        }
    }

    /// <summary>
    /// Starts a new workbook set up for IxteRia: the same choices as WorkbookCustomization,
    /// written into a workbook that OK adds to the running Excel.
    /// </summary>
    public class NewWorkbook : WorkbookCustomization
    {
        public NewWorkbook()
        {
            Text = "IxteRia New Workbook";
        }

        internal override void SaveParts()
        {
            // Whatever ActiveWorkbook holds only fills in the fields. Each OK adds a new workbook
            // to the running Excel and writes the part into it, and Cancel adds no workbook.
            WriteParts(IxteRia.Ribbon.ExcelApplication.Current.Workbooks.Add());
        }
    }
}
