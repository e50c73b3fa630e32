/*
 * Provides one reusable window for browsing the tags of a Logix controller at a chosen IP address
 * and handing picked tags to other windows. Its Logix object is the data context, and a new
 * IPAddress clears the tree. The tree is filled by Logix.Browse starting at Logix.TopItem, and
 * folder nodes load their children the first time they are selected. Picked tags leave as
 * comma-separated records through ItemDoubleClick or drag-and-drop text. GetFormat turns a tag
 * path into a display format, browsing deeper into the tree as needed.
 */
#pragma warning disable IDE0060    // Remove unused parameter
namespace PLCReadLib.Controls
{
    using PLCReadLib.Data;
    using PLCReadLib.Drivers;
    using libplctag;
    using libplctag.NativeImport;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using WPFTools.Controls;
    using WPFTools.Tools;

    /// <summary>
    /// Interaction logic for LogixBrowse.xaml
    /// </summary>
    public partial class LogixBrowse : Window
    {
        public delegate void ItemDoubleClickHandler(string TagItem);
        /// <summary>
        /// Carries one record of five comma-separated fields: "Logix", an empty field, tag path, IP
        /// address and numeric data type.
        /// </summary>
        public event ItemDoubleClickHandler ItemDoubleClick;

        /// <summary>
        /// Created when the class is first used, because the explicit static constructor defers
        /// this initialiser, and every caller shares this one window.
        /// </summary>
        private static readonly LogixBrowse instance = new LogixBrowse();
        public Logix Logix { get; set; }

        private Ping ping = new Ping();

        public static LogixBrowse logixBrowse
        {
            get
            {
                return instance;
            }
        }

        static LogixBrowse()
        {
        }

        private LogixBrowse()
        {
            try
            {
                // Set before InitializeComponent and before the Logix object exists, so it is in
                // place ahead of any libplctag use in this window.
                plctag.ForceExtractLibrary = false;

                this.InitializeComponent();

                Logix = new Logix();

                // The saved address is assigned before PropertyChanged is subscribed, so loading
                // it does not run Init.
                Logix.IPAddress = RegistryTools.GetFavIP("Logix");

                this.DataContext = this.Logix;
                this.Logix.PropertyChanged += new PropertyChangedEventHandler(this.Logix_PropertyChanged);

                this.KeyDown += new System.Windows.Input.KeyEventHandler(this.LogixBrowse_KeyDown);

                this.tvBrowse.ItemDoubleClicked += new EventHandler(this.TvBrowse_ItemDoubleClicked);
                this.tvBrowse.ItemDrag += new EventHandler(this.TvBrowse_ItemDrag);
                this.tvBrowse.SelectionChanged += new EventHandler(this.TvBrowse_SelectionChanged);
            }
            catch (Exception e)
            {
                // Construction errors are shown and swallowed, so the singleton still exists but
                // may lack its Logix object or event hookups.
                if (e.StackTrace != null)
                    MessageBox.Show(e.Message + "\r\n" + e.StackTrace);
                else
                    MessageBox.Show(e.Message);
            }
        }

        private void Logix_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IPAddress":
                    // A new address makes the current tree stale, so it is cleared, and browsing
                    // again is left to the user.
                    this.Init();
                    break;
            }
        }

        public void Init()
        {
            this.tvBrowse.Clear();
        }

        private void btnPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Waits at most 120 ms. An address that cannot be resolved throws and is reported
                // in a message box instead of as a status.
                PingReply reply = this.ping.Send(this.Logix.IPAddress, 120);
                this.tbPing.Text = reply.Status.ToString();
                if (reply.Status == IPStatus.Success)
                    this.tbPing.Foreground = new SolidColorBrush(Colors.Green);
                else
                    this.tbPing.Foreground = new SolidColorBrush(Colors.Red);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ping Fail");
            }
        }

        private void LogixBrowse_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Hide();
                if (this.Owner != null)
                    this.Owner.Focus();
            }
        }

        public void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The controller is browsed only when it answers the ping. Otherwise only the red
                // status is shown and the old tree stays.
                PingReply reply = this.ping.Send(this.Logix.IPAddress, 120);
                this.tbPing.Text = reply.Status.ToString();

                if (reply.Status == IPStatus.Success)
                {
                    this.tbPing.Foreground = new SolidColorBrush(Colors.Green);
                    this.BrowseTop();
                }
                else
                    this.tbPing.Foreground = new SolidColorBrush(Colors.Red);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Browse Fail");
            }
        }

        private void TvBrowse_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                TVItem item = sender as TVItem;
                // Loads a folder's children only on its first selection. Leaf tags and folders
                // that already have children are left alone.
                if (!item.isItem && item.Items.Count == 0)
                {
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    this.Logix.Browse(item);
                    this.tvBrowse.BuildList(item);
                    item.isExpanded = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Logix Browse Error");
            }
            // Sits outside the try so the wait cursor is cleared after both success and error.
            Mouse.OverrideCursor = null;
        }

        public void BrowseTop()
        {
            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                this.Logix.Browse(this.Logix.TopItem);
                this.tvBrowse.Init(this.Logix.TopItem);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Logix Browse Error");
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Tries three lookups in order: an exact match, then a direct child of the array named
        /// before the first '[', then each dotted prefix of the path, browsing on the way. For
        /// "Arr[2].Val", ArrayName is "Arr", and the loop searches "Arr" then "Arr[2].Val".
        /// </summary>
        public enumFormat GetFormat(string Tag)
        {
            string ArrayName = "";
            if (Tag.Contains("["))
                ArrayName = Tag.Split('[')[0];

            // An empty tree is browsed first so the lookups have something to search.
            if (this.tvBrowse.AllItems.Count < 1)
                this.BrowseTop();

            TVItem item = this.tvBrowse.AllItems.FirstOrDefault(t => t.PLCTag == Tag);
            if (item != null)
                return Format.GetFormat(item.DataType);

            item = this.tvBrowse.AllItems.FirstOrDefault(t => t.PLCTag == ArrayName);
            if (item != null)
            {
                // An array node's elements are loaded only when that array is first needed here.
                if (item.Items.Count < 1)
                {
                    this.Logix.Browse(item);
                    this.tvBrowse.BuildList(item);
                }

                item = item.Items.FirstOrDefault(t => t.PLCTag == Tag);
                if (item != null)
                    return Format.GetFormat(item.DataType);
            }

            string[] tagsplit = Tag.Split('.');
            if (tagsplit.Length < 1)
                return enumFormat.Null;
            TVItem previousItem = item;
            string testTag = tagsplit[0];
            // Each pass adds one segment to testTag, so each shorter path is browsed before the
            // longer one is searched.
            for (int i = 0; i < tagsplit.Length; i++)
            {
                if (i > 0)
                    testTag += "." + tagsplit[i];

                item = this.tvBrowse.AllItems.FirstOrDefault(t => t.PLCTag == testTag);
                if (item != null)
                {
                    previousItem = item;
                    if (Tag == previousItem.PLCTag)
                        return Format.GetFormat(previousItem.DataType);

                    // Only nodes with TagInfo and no children yet are browsed, so a node is never
                    // browsed twice.
                    if (item.Items.Count < 1 && item.TagInfo != null)
                    {
                        this.Logix.Browse(item);
                        this.tvBrowse.BuildList(item);
                    }
                }
            }
            if (previousItem != null)
            {
                // A numeric last segment counts as a bit of a node found earlier. For example,
                // "Counter.5" returns Bool once any lookup above found a node.
                if (int.TryParse(tagsplit.Last(), out int value))
                    return enumFormat.Bool;
            }
            return enumFormat.Null;
        }

        private void TvBrowse_ItemDoubleClicked(object sender, EventArgs e)
        {
            TVItem item = sender as TVItem;
            if (item != null && item.isItem == true)
                this.ItemDoubleClick?.Invoke("Logix,," + item.PLCTag + "," + this.Logix.IPAddress + "," + item.DataType.ToString());
        }

        private void TvBrowse_ItemDrag(object sender, EventArgs e)
        {
            // The tree passes the selected items as the sender.
            List<TVItem> items = (sender as List<TVItem>);

            string s = "";
            foreach (TVItem item in items)
            {
                if (item.isItem)
                {
                    s += "Logix,," + item.PLCTag + "," + this.Logix.IPAddress + "," + item.DataType.ToString() + ",";
                }
                else
                {
                    // A selected folder contributes its direct leaf children only, not deeper
                    // levels.
                    foreach (TVItem subitem in item.Items.Where(t => t.isItem))
                        s += "Logix,," + subitem.PLCTag + "," + this.Logix.IPAddress + "," + subitem.DataType.ToString() + ",";
                }
            }
            // Records are joined by the same comma as their fields, so a receiver reads the drop
            // text in groups of five fields. The trailing comma is trimmed.
            DragDrop.DoDragDrop(this.tvBrowse, s.TrimEnd(','), DragDropEffects.All);
        }

        #region VALREVEX Methods

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled and the window hidden, because a closed WPF window cannot be
            // shown again and this instance is shared.
            e.Cancel = true;
            this.Hide();
            if (this.Owner != null)
                this.Owner.Focus();
            base.OnClosing(e);
        }

        #endregion VALREVEX Methods
    }
}
