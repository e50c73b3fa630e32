/*
 * Window for browsing an OPC server's address space as a tree and handing chosen tags to other
 * windows. Only one instance exists, it uses OPCRead.opcRead as its data context, and it hides
 * instead of closing. Init connects and loads the root node, and Browse fills a folder's children
 * when that folder is selected. The Loading flag stops selection events raised during loading from
 * starting nested browses. Chosen tags leave the window as comma-separated strings, either through
 * ItemDoubleClick or as a drag-and-drop payload.
 */
using OPC.DataElements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using Path = System.Windows.Shapes.Path;

namespace OPC
{
    /// <summary>
    /// Interaction logic for OPCBrowse.xaml
    /// </summary>
    public partial class OPCBrowse : Window
    {
        /// <summary>
        /// Created once; the constructor is private, so every caller shares this window through
        /// opcBrowse.
        /// </summary>
        static readonly OPCBrowse instance = new OPCBrowse();

        /// <summary>
        /// True while Init or Browse fills the tree; TvBrowse_SelectedItemChanged ignores selection
        /// changes while it is set.
        /// </summary>
        bool Loading = false;

        private OPCBrowse()
        {
            InitializeComponent();
            this.DataContext = OPCRead.opcRead;
            OPCRead.opcRead.PropertyChanged += OPCRead_PropertyChanged;
            this.KeyDown += OPCBrowse_KeyDown;
            this.tvBrowse.tvMain.SelectedItemChanged += TvBrowse_SelectedItemChanged;
            this.tvBrowse.ItemDoubleClicked += TvBrowse_ItemDoubleClicked;
            this.tvBrowse.ItemDrag += TvBrowse_ItemDrag;
        }

        private void OPCRead_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName== "OPCServer")
            {
                // Switching servers makes the loaded nodes stale, so the tree is emptied.
                this.tvBrowse.Clear();
            }
        }

        //Singleton class
         public static OPCBrowse opcBrowse
        {
            get
            {
                return instance;
            }
        }

        private void OPCBrowse_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.Hide();
                if (this.Owner != null)
                {
                    this.Owner.Focus();
                }
            }
        }

        public delegate void ItemDoubleClickHandler(string OPCItem);
        public event ItemDoubleClickHandler ItemDoubleClick;

        public void Init()
        {
            this.Loading = true;

            OPCRead.opcRead.Connect();

            // The root node takes the current server name as its label and an empty branch, and it
            // is browsed at once so its first level of children is in place.
            WPFTools.Controls.TVItem cs = new WPFTools.Controls.TVItem(OPCRead.opcRead.OPCServer, "",false);
            cs.isItem = false;
            cs.Branch = "";

            this.tvBrowse.Init(cs);
            this.Browse(cs);

            this.Loading = false;
        }

        private void btnBrowseServers_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            this.tvBrowse.Clear();
            OPCRead.opcRead.BrowseServers();
        }
       
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            this.tvBrowse.Clear();

            if (!OPCRead.opcRead.Connected)
            {
                if (OPCRead.opcRead.Connect())
                {
                    this.Init();
                }
            }
            else 
            {
                OPCRead.opcRead.Disconnect();
            }

           
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Clones of the current nodes are kept because Init rebuilds the tree. Each old node
            // is matched to a new one by Label, and the first match wins. Where the old node had
            // isAFolder set and its new match does not, the new node is browsed again.
            List<WPFTools.Controls.TVItem> olditemsList = new List<WPFTools.Controls.TVItem>();
            foreach (WPFTools.Controls.TVItem item in this.tvBrowse.AllItems)
            {
                olditemsList.Add(item.Clone());
            }
            this.Init();
            foreach (WPFTools.Controls.TVItem item in olditemsList)
            {
                WPFTools.Controls.TVItem newItem = this.tvBrowse.AllItems.FirstOrDefault(t => t.Label == item.Label);
                if (newItem != null)
                {
                    if (!newItem.isAFolder && item.isAFolder)
                    {
                        this.Browse(newItem);
                    }
                }
            }
        }

        /// <summary>
        /// Connects first if needed and returns quietly if that fails. Otherwise OPCRead fills
        /// tvi.Items, each child goes to tvBrowse.BuildList, and the node is expanded. A null node
        /// only resets the cursor and the flag.
        /// </summary>
        public void Browse(WPFTools.Controls.TVItem tvi)
        {
            this.Loading = true;

            if (tvi != null)
            {
                if (!OPCRead.opcRead.Connected)
                {
                    if (!OPCRead.opcRead.Connect())
                    {
                        this.Loading = false;
                        return;
                    }
                }

                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    OPCRead.opcRead.BrowseItems(tvi);
                    foreach (var item in tvi.Items)
                    {
                        this.tvBrowse.BuildList(item);
                    }
                    tvi.isExpanded = true;
            }

            System.Windows.Input.Mouse.OverrideCursor = null;
            this.Loading = false;
        }

        private void TvBrowse_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (this.Loading)
            {
                return;
            }
            WPFTools.Controls.TVItem tvi = (WPFTools.Controls.TVItem)e.NewValue;
            if (tvi != null)
            {
                // Only folders with no children yet are browsed, so selecting an already loaded
                // folder again does not query the server.
                if (!tvi.isItem)
                {
                    if (tvi.Items.Count == 0)
                    {
                        this.Browse(tvi);
                    }
                }
            }
        }

        private void TvBrowse_ItemDoubleClicked(object sender, EventArgs e)
        {
            WPFTools.Controls.TVItem tvi = sender as WPFTools.Controls.TVItem;

            // Only tags raise ItemDoubleClick, wrapped in a fixed pattern: tag T1 gives
            // "OPC,,T1,,". With no subscribers nothing happens.
            if (tvi != null && tvi.isItem)
            {
                if (this.ItemDoubleClick != null)
                {
                    this.ItemDoubleClick("OPC,," + tvi.PLCTag + ",,");
                }
            }
        }

        private void TvBrowse_ItemDrag(object sender, EventArgs e)
        { 
            // A selected tag adds "OPC,,tag,,x,", and a selected folder adds the same for each
            // direct child that is a tag; deeper levels are skipped. Selecting a folder together
            // with one of its tags lists that tag twice.
            var tvi = this.tvBrowse.AllItems.Where(t => t.isSelected);
            if (tvi.Count() < 1)
            {
                return;
            }
            string Taglist = "";
            foreach (WPFTools.Controls.TVItem selitem in tvi)
            {
                if (selitem.isItem)
                {
                    Taglist += "OPC,," + selitem.PLCTag + ",,x,";
                }
                else
                {
                    var sel = selitem.Items.Where(t => t.isItem);
                    foreach (WPFTools.Controls.TVItem item in sel)
                    {
                        Taglist += "OPC,," + item.PLCTag + ",,x,";
                    }
                }
            }
            // All trailing commas are trimmed, so tags T1 and T2 give "OPC,,T1,,x,OPC,,T2,,x". A
            // selection with no tags starts a drag with an empty string.
            DragDrop.DoDragDrop(this.tvBrowse, Taglist.TrimEnd(','), DragDropEffects.All);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled and the window is only hidden, because a closed WPF window
            // cannot be shown again and this single static instance is never replaced.
            e.Cancel = true;
            this.Hide();
            if (this.Owner != null)
            {
                this.Owner.Focus();
            }
            base.OnClosing(e);
        }
    }
}
