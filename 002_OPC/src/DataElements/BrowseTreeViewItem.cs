/*
 * Tree-view node for an OPC browse tree, with a header that shows a 14-pixel icon beside the tag
 * text. Init builds the header panel. The PLCTag setter writes into the panel's text block, and
 * the isItem setter switches the icon between a tag shape and a folder shape, so both setters need
 * Init to have run first.
 */
namespace OPC.DataElements
{
    public class BrowseTreeViewItem : System.Windows.Controls.TreeViewItem
    {
        System.Windows.Controls.StackPanel sp;
        System.Windows.Shapes.Path p;
        System.Windows.Controls.TextBlock tb;
        /// <summary>
        /// Setting the tag also updates the visible text and DisplayMemberPath, and it uses tb, so
        /// it must come after Init.
        /// </summary>
        public string PLCTag { get { return _PLCTag; } set { this._PLCTag = value; this.tb.Text = PLCTag; this.DisplayMemberPath = value; } }
        public string ItemID { get { return _ItemID; } set { this._ItemID = value; } }
        public string Branch { get { return _Branch; } set { this._Branch = value; } }

        string _PLCTag = "";
        string _ItemID = "";
        string _Branch = "";

        private bool _isItem = false;

        public string TagAddString = "";

        /// <summary>
        /// The icon has no geometry until isItem is assigned, since only that setter sets p.Data.
        /// </summary>
        public BrowseTreeViewItem()
        {
            this.Init();
        }
        public BrowseTreeViewItem(string PLCTag, bool isItem) 
        {
            this.Init();
            this.PLCTag = PLCTag;
            this.isItem = isItem;
        }

        void Init() 
        {
            this.sp = new System.Windows.Controls.StackPanel();
            this.sp.Orientation = System.Windows.Controls.Orientation.Horizontal;
            this.p = new System.Windows.Shapes.Path();
            this.p.Fill = System.Windows.Media.Brushes.Black;
            this.p.Width = 14;
            this.p.Height = 14;
            this.p.Stretch = System.Windows.Media.Stretch.Fill;
            this.sp.Children.Add(this.p);

            this.tb = new System.Windows.Controls.TextBlock();
            this.tb.Margin = new System.Windows.Thickness(3);

            this.sp.Children.Add(this.tb);

            // The whole panel becomes the header, so the icon and the text are shown together.
            this.Header = this.sp;
        }

        public bool isItem
        {
            get { return this._isItem; }
            set 
            {
                this._isItem = value;
                if (this._isItem)
                {
                    this.p.Data = System.Windows.Media.Geometry.Parse(WPFTools.VectorIcons.TagIcon);
                }
                else
                {
                    this.p.Data = System.Windows.Media.Geometry.Parse(WPFTools.VectorIcons.FolderIcon);
                }
            }
        }
    }
}
