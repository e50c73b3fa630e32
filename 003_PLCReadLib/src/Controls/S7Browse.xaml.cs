/*
 * Provides one reusable window that lists S7 variables read from an XML variables file picked by
 * the user, and hands chosen variables to other windows. Its S7Driver is the data context. When
 * VariableFile changes, Init clears the tree and BrowseTop reparses the file line by line into
 * TopItem. LoadItem pulls each node's address, name and type out of a line by splitting strings.
 * Chosen variables leave as five-field comma-separated records, with the variable's name in the
 * second field.
 */
#pragma warning disable IDE0060    // Remove unused parameter
namespace PLCReadLib.Controls
{
    using PLCReadLib.Drivers;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using WPFTools.Controls;
    using WPFTools.Tools;

    /// <summary>
    /// Interaction logic for S7Browse.xaml
    /// </summary>
    public partial class S7Browse : Window
    {
        public delegate void ItemDoubleClickHandler(string TagItem);
        public event ItemDoubleClickHandler ItemDoubleClick;

        /// <summary>
        /// Created when the class is first used, because the empty static constructor defers this
        /// initialiser, and all callers share this window.
        /// </summary>
        private static readonly S7Browse instance = new S7Browse();
        public S7Driver S7 { get; set; }

        public static S7Browse s7Browse
        {
            get
            {
                return instance;
            }
        }

        static S7Browse()
        {
        }

        private S7Browse()
        {
            InitializeComponent();

            this.S7 = new S7Driver();

            this.DataContext = this.S7;
            this.S7.PropertyChanged += new PropertyChangedEventHandler(this.S7_PropertyChanged);

            this.KeyDown += new System.Windows.Input.KeyEventHandler(this.S7Browse_KeyDown);

            this.tvBrowse.ItemDoubleClicked += new EventHandler(this.TvBrowse_ItemDoubleClicked);
            this.tvBrowse.ItemDrag += new EventHandler(this.TvBrowse_ItemDrag);
            this.tvBrowse.SelectionChanged += new EventHandler(this.TvBrowse_SelectionChanged);
        }

        private void S7_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case "VariableFile":
                    // Picking a file in btnBrowseVariableFile_Click sets VariableFile and arrives
                    // here, which clears and reloads the tree.
                    this.Init();
                    break;
            }
        }

        public void Init()
        {
            this.tvBrowse.Clear();
            this.BrowseTop();
        }

        private void S7Browse_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Hide();
                if (this.Owner != null)
                    this.Owner.Focus();
            }
        }

        private void TvBrowse_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                TVItem item = sender as TVItem;
                if (!item.isItem && item.Items.Count == 0)
                {
                    // Nothing is read from a driver here, because the whole tree comes from the
                    // file.
                    this.tvBrowse.BuildList(item);
                    item.isExpanded = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "S7 Browse Error");
            }
            Mouse.OverrideCursor = null;
        }

        public void BrowseTop()
        {
            try
            {
                // Emptied first so a reload does not add to old entries. A missing file returns
                // with TopItem empty.
                this.S7.TopItem.Items.Clear();
                if (!File.Exists(this.S7.VariableFile))
                    return;

                using (StreamReader reader = new StreamReader(File.OpenRead(this.S7.VariableFile)))
                {
                    while(!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        // A Tag element starts a new node. Each later line up to the one holding
                        // "</Tag>" also goes to LoadItem, so the last line read sets the fields. A
                        // line lacking addr=, '>' or type=, or running out of lines (line becomes
                        // null), makes LoadItem throw. Either way the load ends in the catch
                        // without rebuilding the tree.
                        if(line.Contains("<Tag "))
                        {
                            TVItem item = new TVItem();
                            this.S7.TopItem.Items.Add(item);
                            this.LoadItem(item, line);
                            while (!line.Contains("</Tag>"))
                            {
                                line = reader.ReadLine();
                                this.LoadItem(item, line);
                            }
                        }
                    }
                }

                this.tvBrowse.Init(this.S7.TopItem);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "S7 Browse Error");
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Takes the line &lt;Tag type='Bool' addr='%DB1.DBX0.0'&gt;Motor&lt;/Tag&gt;. The quoted
        /// text after addr= gives PLCTag DB1.DBX0.0 with '%' removed. The text after the first
        /// '&gt;' up to '&lt;' gives Label "Motor: DB1.DBX0.0". The quoted type Bool, compared in
        /// lower case, sets DataType 193.
        /// </summary>
        private void LoadItem(TVItem item, string line)
        {
            string[] arr = line.Split(new string[] { "addr=" }, StringSplitOptions.RemoveEmptyEntries);
            item.PLCTag = arr[1].Split('\'')[1].Replace("%", "");

            arr = line.Split(new string[] { ">" }, StringSplitOptions.RemoveEmptyEntries);
            item.Label = arr[1].Split('<')[0] + ": " + item.PLCTag;

            arr = line.Split(new string[] { "type=" }, StringSplitOptions.RemoveEmptyEntries);
            string typeStr = arr[1].Split('\'')[1];
            // Unlisted type names leave DataType unchanged, and timer and time share one code.
            if(typeStr.ToLower() == "bool")
                item.DataType = 193;
            else if (typeStr.ToLower() == "int")
                item.DataType = 195;
            else if (typeStr.ToLower() == "dint")
                item.DataType = 196;
            else if (typeStr.ToLower() == "real")
                item.DataType = 202;
            else if (typeStr.ToLower() == "timer")
                item.DataType = 117;
            else if (typeStr.ToLower() == "time")
                item.DataType = 117;
        }

        private void TvBrowse_ItemDoubleClicked(object sender, EventArgs e)
        {
            TVItem item = sender as TVItem;
            // The label's text before ':' is the variable name, so the record reads S7, name,
            // address, IP, type.
            if (item != null && item.isItem == true)
                this.ItemDoubleClick?.Invoke("S7," + item.Label.Split(new char[] { ':' })[0] + "," + item.PLCTag + "," + this.S7.IPAddress + "," + item.DataType.ToString());
        }

        private void TvBrowse_ItemDrag(object sender, EventArgs e)
        {
            System.Collections.Generic.List<TVItem> items = (sender as System.Collections.Generic.List<TVItem>);

            string s = "";
            foreach (TVItem item in items)
            {
                if (item.isItem)
                {
                    s += "S7," + item.Label.Split(new char[] { ':' })[0] + "," + item.PLCTag + "," + this.S7.IPAddress + "," + item.DataType.ToString() + ",";
                }
                else
                {
                    // A selected folder adds its direct leaf children only.
                    foreach (TVItem subitem in item.Items.Where(t => t.isItem))
                        s += "S7," + subitem.Label.Split(new char[] { ':' })[0] + "," + subitem.PLCTag + "," + this.S7.IPAddress + "," + subitem.DataType.ToString() + ",";
                }
            }
            // Fields and records share commas, so the text is read in groups of five. The trailing
            // comma is trimmed.
            DragDrop.DoDragDrop(this.tvBrowse, s.TrimEnd(','), DragDropEffects.All);
        }


        #region VALREVEX Methods

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Hidden instead of closed, so the shared instance can be shown again.
            e.Cancel = true;
            this.Hide();
            if (this.Owner != null)
                this.Owner.Focus();
            base.OnClosing(e);
        }

        #endregion VALREVEX Methods

        private void btnBrowseVariableFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openDlg = new Microsoft.Win32.OpenFileDialog()
                {
                    Title = "Open S7 Variables File",
                    Filter = "XML Open (*.xml)|*.xml",
                    AddExtension = true,
                    DefaultExt = ".xml",
                    InitialDirectory = RegistryTools.GetPath("StripchartOPC")
                };

                if (openDlg.ShowDialog(this) == true)
                    this.S7.VariableFile = openDlg.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Open Error");
            }
        }
    }
}
