/*
 * A tree node whose Label, isExpanded and isSelected raise PropertyChanged, so a bound tree
 * follows them; the other properties are plain and raise nothing. Children live in Items, and a
 * node counts as a folder only while Items holds any. Clone gives a copy that can be changed apart
 * from the original.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WPFTools.Controls
{
    /// <summary>
    /// One node of a VTreeView. It holds no WPF type, so drivers can build trees off the UI.
    /// </summary>
    public class TVItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _Label = "";
        public string Label
        {
            get { return _Label; }
            set { _Label = value; OnPropertyChanged(nameof(Label)); }
        }

        private bool _isExpanded;
        public bool isExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; OnPropertyChanged(nameof(isExpanded)); }
        }

        private bool _isSelected;
        public bool isSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged(nameof(isSelected)); }
        }

        public string PLCTag { get; set; } = "";
        public string ItemID { get; set; } = "";
        public string Branch { get; set; } = "";
        public bool isItem { get; set; } = true;
        public ushort DataType { get; set; }
        public object TagInfo { get; set; }
        public ObservableCollection<TVItem> Items { get; private set; } = new ObservableCollection<TVItem>();

        /// <summary>True once the node has children loaded.</summary>
        public bool isAFolder
        {
            get { return Items.Count > 0; }
        }

        public TVItem()
        {
        }

        /// <summary>
        /// The label serves as both Label and PLCTag, and the node counts as an item.
        /// </summary>
        public TVItem(string label) : this(label, label, true)
        {
        }

        public TVItem(string label, string tag, bool isItem)
        {
            // Writes the field, so construction raises no change notice.
            _Label = label;
            PLCTag = tag;
            this.isItem = isItem;
        }

        /// <summary>A copy of the node that shares its children.</summary>
        public TVItem Clone()
        {
            // MemberwiseClone copies every field, so TagInfo and the other reference values still
            // point at the same objects.
            TVItem t = (TVItem)MemberwiseClone();
            // Drops the copied listeners, so handlers of the original are not called when the copy
            // changes.
            t.PropertyChanged = null;
            // A new list of the same child nodes: adding or removing children on one node leaves
            // the other's list alone, but a change to a shared child shows in both.
            t.Items = new ObservableCollection<TVItem>(Items);
            return t;
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
