/*
 * Builds a tree node whose header is a horizontal panel holding a 14-pixel vector icon and a text
 * label. Init creates the panel, icon and label, and the PLCTag and isItem setters write into
 * them, so those setters must run only after Init. Setting PLCTag updates the label text, and
 * setting isItem switches between a tag icon and a folder icon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WPFTools;

namespace TCPModbus.DataElements
{
    public class BrowseTreeViewItem : TreeViewItem
    {
        #region Properties
        private string _PLCTag = "";
        public string PLCTag
        {
            get { return _PLCTag; }
            set
            {
                _PLCTag = value;
                tb.Text = PLCTag;
                DisplayMemberPath = value;
            }
        }

        private string _ItemID = "";
        public string ItemID
        {
            get { return _ItemID; }
            set
            {
                _ItemID = value;
            }
        }

        private string _Branch = "";
        public string Branch
        {
            get { return _Branch; }
            set
            {
                
                _Branch = value;
            }
        }


        private bool _isItem = false;
        public bool isItem
        {
            get { return _isItem; }
            set
            {
                _isItem = value;
                // The icon's path markup is parsed again on each set: true shows the tag icon,
                // false the folder icon.
                if(_isItem) { p.Data = Geometry.Parse(WPFTools.VectorIcons.TagIcon); }
                else { p.Data = Geometry.Parse(WPFTools.VectorIcons.FolderIcon); }
            }
        }

        public string TagAddString = "";

        #endregion

        StackPanel sp;
        Path p;
        TextBlock tb;


        /// <summary>
        /// This leaves the icon empty and the label blank until PLCTag and isItem are set.
        /// </summary>
        public BrowseTreeViewItem()
        {
            Init();
        }

        public BrowseTreeViewItem(string PLCTag, bool isItem)
        {
            Init();
            this.PLCTag = PLCTag;
            this.isItem = isItem;
            // ItemID starts as the tag text but can be reassigned separately.
            this.ItemID = PLCTag;
        }

        private void Init()
        {
            sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;

            p = new Path();
            p.Fill = Brushes.Black;
            p.Width = 14;
            p.Height = 14;
            p.Stretch = Stretch.Fill;
            sp.Children.Add(p);

            tb = new TextBlock();
            tb.Margin = new Thickness(3);
            sp.Children.Add(tb);

            Header = sp;
        }
    }
}
