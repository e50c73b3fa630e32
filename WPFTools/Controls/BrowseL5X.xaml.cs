/*
 * Builds a browse tree from a Logix L5X export picked through an open dialog, then passes tag
 * records to subscribers of ItemDoubleClick or to a drop target. Init loads the file and calls
 * AddTags for each tag list; AddTags hands decorated data to AddData, which recurses through
 * structures and arrays, and every node is created by AddItem with its type code. Record turns a
 * leaf node into the text sent out. The chosen file path is kept in the text box, while the last
 * folder and the Logix address come from RegistryTools.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using WPFTools.Tools;

namespace WPFTools.Controls
{
    /// <summary>
    /// Lists the controller and program tags of a Logix L5X export. A double-click or drag sends
    /// "L5X,,tag,ip,type code" records; the ip is the last Logix address used.
    /// </summary>
    public partial class BrowseL5X : Window
    {
        public delegate void ItemDoubleClickHandler(string AddTagString);
        public event ItemDoubleClickHandler ItemDoubleClick;

        public BrowseL5X()
        {
            InitializeComponent();
            KeyDown += BrowseL5X_KeyDown;
            tvBrowse.ItemDoubleClicked += TvBrowse_ItemDoubleClicked;
            tvBrowse.ItemDrag += TvBrowse_ItemDrag;
        }

        /// <summary>Reloads the tree from the chosen file, if there is one.</summary>
        public void Init()
        {
            tvBrowse.Clear();
            // A missing or empty path leaves the tree empty and shows no message.
            if (!File.Exists(tbFile.Text))
                return;
            try
            {
                // The wait cursor is cleared at the end in both cases: after a successful load and
                // after the catch has shown its message.
                Mouse.OverrideCursor = Cursors.Wait;
                // A file with no Controller element makes the next line throw, and the catch below
                // reports it.
                XElement controller = XDocument.Load(tbFile.Text).Root.Element("Controller");
                // Folder nodes are created with isItem false, so they cannot be sent by a
                // double-click.
                TVItem top = new TVItem((string)controller.Attribute("Name"), "", false);
                TVItem tags = new TVItem("Controller Tags", "", false);
                top.Items.Add(tags);
                AddTags(tags, controller.Element("Tags"), "");
                foreach (XElement program in controller.Elements("Programs").Elements("Program"))
                {
                    // Program tags are addressed with the program scope: program "Main" with tag
                    // "Speed" gives "Program:Main.Speed", while controller tags get no prefix.
                    string name = "Program:" + (string)program.Attribute("Name");
                    TVItem item = new TVItem(name, name, false);
                    top.Items.Add(item);
                    AddTags(item, program.Element("Tags"), name + ".");
                }
                tvBrowse.Init(top);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "L5X Browse Error");
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// A tag's decorated data gives its structure members and array elements with their types;
        /// a tag without it (an alias) is listed by its own DataType.
        /// </summary>
        static void AddTags(TVItem parent, XElement tags, string prefix)
        {
            if (tags == null)
                return;
            foreach (XElement tag in tags.Elements("Tag"))
            {
                string name = (string)tag.Attribute("Name");
                // Takes the first child of the Data element whose Format is Decorated; when no
                // such Data exists, the null-conditional makes data null.
                XElement data = tag.Elements("Data").FirstOrDefault(d => (string)d.Attribute("Format") == "Decorated")?.Elements().FirstOrDefault();
                // Without decorated data, the label shows DataType, or TagType when DataType is
                // absent; the code comes from DataType only, so a null type falls to the default
                // 0.
                if (data != null)
                    AddData(parent, prefix + name, name, data);
                else
                    AddItem(parent, prefix + name, name, tag.Attribute("DataType") != null ? (string)tag.Attribute("DataType") : (string)tag.Attribute("TagType"), TypeCode((string)tag.Attribute("DataType")));
            }
        }

        static void AddData(TVItem parent, string tag, string label, XElement data)
        {
            string type = (string)data.Attribute("DataType");
            // Dispatches on the element's local name, so the same recursion handles top-level data
            // and nested members.
            switch (data.Name.LocalName)
            {
                case "Structure":
                case "StructureMember":
                    // Structures and arrays become folder nodes with code 0, and each member's
                    // path is extended as tag.member.
                    TVItem structure = AddItem(parent, tag, label, type, 0, false);
                    foreach (XElement member in data.Elements())
                        AddData(structure, tag + "." + (string)member.Attribute("Name"), (string)member.Attribute("Name"), member);
                    break;
                case "Array":
                case "ArrayMember":
                    // The label shows the dimensions, for example "DINT[10]".
                    TVItem array = AddItem(parent, tag, label, type + "[" + (string)data.Attribute("Dimensions") + "]", 0, false);
                    foreach (XElement element in data.Elements("Element"))
                    {
                        // Index already carries its brackets, for example "[3]", so appending it
                        // gives "Tag[3]".
                        string index = (string)element.Attribute("Index");
                        // An element of a multi-dimensional array ("[0,1]") would split its record.
                        if (index.Contains(","))
                            continue;
                        // An element that has a child (a structure element) recurses; a bare
                        // element is a leaf that uses the array's type.
                        XElement inner = element.Elements().FirstOrDefault();
                        if (inner != null)
                            AddData(array, tag + index, label + index, inner);
                        else
                            // Elements of a BOOL array are bits of its 32-bit words.
                            AddItem(array, tag + index, label + index, type, type == "BOOL" ? (ushort)0x20D3 : TypeCode(type));
                    }
                    break;
                default:
                    // Any other element is a leaf listed with its own DataType.
                    AddItem(parent, tag, label, type, TypeCode(type));
                    break;
            }
        }

        static TVItem AddItem(TVItem parent, string tag, string label, string type, ushort code, bool isItem = true)
        {
            // The node text is "label (type)", PLCTag holds the full tag path, and DataType holds
            // the code that Record sends.
            TVItem item = new TVItem(label + " (" + type + ")", tag, isItem) { DataType = code };
            parent.Items.Add(item);
            return item;
        }

        /// <summary>The PLCReadLib format code of a type; 0 for any other type.</summary>
        static ushort TypeCode(string DataType)
        {
            switch (DataType)
            {
                case "BOOL": return 0xC1;
                case "INT": return 0xC3;
                case "DINT": return 0xC4;
                case "REAL": return 0xCA;
                default: return 0;
            }
        }

        static string Record(TVItem item)
        {
            // The address is read each time a record is built, so records follow whatever Logix
            // address was stored last.
            return "L5X,," + item.PLCTag + "," + RegistryTools.GetFavIP("Logix") + "," + item.DataType.ToString();
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open L5X",
                Filter = "Logix Export (*.L5X)|*.L5X",
                InitialDirectory = RegistryTools.GetPath("L5X")
            };
            // ShowDialog returns a nullable bool; a cancel or null result changes nothing.
            if (dlg.ShowDialog(this) == true)
            {
                // The path is stored under the "L5X" key that GetPath reads above, so the next
                // dialog opens in the same place.
                RegistryTools.SetPath(dlg.FileName, "L5X");
                tbFile.Text = dlg.FileName;
                Init();
            }
        }

        private void TvBrowse_ItemDoubleClicked(object sender, EventArgs e)
        {
            // The sender is the clicked node; folders are ignored.
            TVItem item = sender as TVItem;
            if (item != null && item.isItem)
                ItemDoubleClick?.Invoke(Record(item));
        }

        private void TvBrowse_ItemDrag(object sender, EventArgs e)
        {
            // A dragged folder adds its direct child items.
            List<TVItem> items = sender as List<TVItem>;
            // Records are joined with commas into one flat string of five-field records, and a
            // selection without leaves produces an empty string.
            string s = string.Join(",", items.SelectMany(t => t.isItem ? new[] { t } : t.Items.Where(c => c.isItem)).Select(Record));
            // With nothing to send, no drag is started.
            if (s.Length > 0)
                DragDrop.DoDragDrop(tvBrowse, s, DragDropEffects.All);
        }

        private void BrowseL5X_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps the window and its loaded tree for the next Show.
            e.Cancel = true;
            Hide();
            Owner?.Focus();
            base.OnClosing(e);
        }
    }
}
