/*
 * Provides one reusable window that lists a Micro800 controller's tags and hands picked tags to
 * other windows. The tags are read in a single pass from the controller's @tags listing. A Logix
 * object set to the Micro800 PLC type is the data context, and a new IPAddress clears the tree.
 * The browse button clears, pings, then rebuilds the tree. Browse builds every tag and the
 * elements of each array's first dimension up front. GetFormat accepts only an exact path match.
 */
#pragma warning disable IDE0060    // Remove unused parameter
namespace PLCReadLib.Controls
{
    using PLCReadLib.Data;
    using PLCReadLib.Drivers;
    using libplctag;
    using libplctag.DataTypes;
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
    /// Interaction logic for Micro8xxBrowse.xaml
    /// </summary>
    public partial class Micro8xxBrowse : Window
    {
        public delegate void ItemDoubleClickHandler(string TagItem);
        public event ItemDoubleClickHandler ItemDoubleClick;

        /// <summary>
        /// Created when the class is first used, because the empty static constructor defers this
        /// initialiser, and all callers share this window.
        /// </summary>
        private static readonly Micro8xxBrowse instance = new Micro8xxBrowse();
        public Logix Micro8xx { get; set; }

        private Ping ping = new Ping();

        public static Micro8xxBrowse micro8xxBrowse
        {
            get
            {
                return instance;
            }
        }

        static Micro8xxBrowse()
        {
        }

        private Micro8xxBrowse()
        {
            this.InitializeComponent();

            this.Micro8xx = new Logix();
            this.Micro8xx.PlcType = PlcType.Micro800;

            this.DataContext = this.Micro8xx;
            // Subscribed before IPAddress is assigned, so loading the saved address already runs
            // Init on the newly built tree.
            this.Micro8xx.PropertyChanged += new PropertyChangedEventHandler(this.Micro8xx_PropertyChanged);
            this.Micro8xx.IPAddress = RegistryTools.GetFavIP("Micro8xx");
            // Browse builds its own libplctag tag from IPAddress alone and does not read this
            // path.
            this.Micro8xx.RoutePath = null;

            this.KeyDown += new System.Windows.Input.KeyEventHandler(this.Micro8xxBrowse_KeyDown);

            this.tvBrowse.ItemDoubleClicked += new EventHandler(this.TvBrowse_ItemDoubleClicked);
            this.tvBrowse.ItemDrag += new EventHandler(this.TvBrowse_ItemDrag);
        }

        private void Micro8xx_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IPAddress":
                    // A new address makes the tree stale, so it is cleared.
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
                PingReply reply = this.ping.Send(this.Micro8xx.IPAddress, 120);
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

        private void Micro8xxBrowse_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Hide();
                if (this.Owner != null)
                    this.Owner.Focus();
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears first, so a failed ping leaves an empty tree rather than the previous
                // controller's tags.
                this.Init();
                PingReply reply = this.ping.Send(this.Micro8xx.IPAddress, 120);
                this.tbPing.Text = reply.Status.ToString();

                if (reply.Status == IPStatus.Success)
                {
                    this.tbPing.Foreground = new SolidColorBrush(Colors.Green);
                    this.Browse();
                }
                else
                    this.tbPing.Foreground = new SolidColorBrush(Colors.Red);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Browse Fail");
            }
        }

        public void Browse()
        {
            try
            {
                // Root node labelled with the address, and every listed tag is attached to it
                // before the tree gets it.
                TVItem topItem = new TVItem(this.Micro8xx.IPAddress, "", false);
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                // Reads the controller's @tags listing as TagInfo records. The using declaration
                // disposes the tag when the try block ends.
                using var Tags = new libplctag.Tag <TagInfoPlcMapper, TagInfo[]>
                {
                    Name = "@tags",
                    Gateway = this.Micro8xx.IPAddress,
                    PlcType = PlcType.Micro800,
                    Protocol = Protocol.ab_eip
                };

                Tags.Read();

                // Names containing ".__" or starting with "_" are dropped, and the rest are sorted
                // by name.
                foreach (TagInfo tagInfo in Tags.Value
                .Where(t => t.Name.Contains(".__") == false)
                .Where(t => t.Name.StartsWith("_") == false)
                .OrderBy(t => t.Name)
                .ToList())
                {
                    TVItem item = new TVItem(tagInfo.Name);
                    item.DataType = tagInfo.Type;

                    // Only the first dimension is expanded, one child per index. With
                    // Dimensions[0] = 3, the children are Name[0], Name[1] and Name[2].
                    if (tagInfo.Dimensions.Length != 0)
                    {
                        for (int index = 0; index < tagInfo.Dimensions[0]; index++)
                        {
                            TVItem subItem = new TVItem(tagInfo.Name + "[" + index.ToString() + "]");
                            // Four array type codes are mapped to their element codes. Elements of
                            // any other array type get no DataType here.
                            if (item.DataType == 0x20C3)
                                subItem.DataType = 0x00C3;
                            else if (item.DataType == 0x20C4)
                                subItem.DataType = 0x00C4;
                            else if (item.DataType == 0x20CA)
                                subItem.DataType = 0x00CA;
                            else if (item.DataType == 0x20C1)
                                subItem.DataType = 0x00C1;

                            item.Items.Add(subItem);
                        }
                    }
                    topItem.Items.Add(item);
                }
                // The tree is replaced only after all tags are built, so an exception leaves it as
                // it was.
                this.tvBrowse.Init(topItem);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Micro8xx Browse Error");
            }
            Mouse.OverrideCursor = null;
        }

        public enumFormat GetFormat(string Tag)
        {
            // An empty tree is read from the controller first. If that read fails, a message is
            // shown and the lookup finds nothing.
            if (this.tvBrowse.AllItems.Count < 1)
                this.Browse();

            // Matches only listed names and the array elements built in Browse.
            TVItem item = this.tvBrowse.AllItems.FirstOrDefault(t => t.PLCTag == Tag);
            if (item != null)
                return Format.GetFormat(item.DataType);

            return enumFormat.Null;
        }

        private void TvBrowse_ItemDoubleClicked(object sender, EventArgs e)
        {
            TVItem item = sender as TVItem;
            if (item != null && item.isItem == true)
                this.ItemDoubleClick?.Invoke("Micro8xx,," + item.PLCTag + "," + this.Micro8xx.IPAddress + "," + item.DataType.ToString());
        }

        private void TvBrowse_ItemDrag(object sender, EventArgs e)
        {
            List<TVItem> items = (sender as List<TVItem>);

            string s = "";
            foreach (TVItem item in items)
            {
                if (item.isItem)
                {
                    s += "Micro8xx,," + item.PLCTag + "," + this.Micro8xx.IPAddress + "," + item.DataType.ToString() + ",";
                }
                else
                {
                    // A selected folder adds its direct leaf children only.
                    foreach (TVItem subitem in item.Items.Where(t => t.isItem))
                        s += "Micro8xx,," + subitem.PLCTag + "," + this.Micro8xx.IPAddress + "," + subitem.DataType.ToString() + ",";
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
    }
}
