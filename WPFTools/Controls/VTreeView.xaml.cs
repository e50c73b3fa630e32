using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace WPFTools.Controls
{
    /// <summary>
    /// Shows a tree of TVItems. A click selects one item, Ctrl+click adds or removes an item from
    /// the selection (isSelected), and dragging raises ItemDrag.
    /// </summary>
    public partial class VTreeView : UserControl
    {
        /// <summary>Every item in the tree, flattened.</summary>
        public List<TVItem> AllItems { get; } = new List<TVItem>();

        /// <summary>Sender is the item.</summary>
        public event EventHandler ItemDoubleClicked;
        /// <summary>Sender is a List&lt;TVItem&gt; of the selected items.</summary>
        public event EventHandler ItemDrag;
        /// <summary>Sender is the newly selected item.</summary>
        public event EventHandler SelectionChanged;

        Point? dragStart;

        public VTreeView()
        {
            InitializeComponent();
        }

        public void Init(TVItem root)
        {
            Clear();
            BuildList(root);
            root.isExpanded = true;
            tvMain.ItemsSource = new[] { root };
        }

        public void Clear()
        {
            tvMain.ItemsSource = null;
            AllItems.Clear();
        }

        /// <summary>Adds the item and all items below it to AllItems.</summary>
        public void BuildList(TVItem item)
        {
            if (!AllItems.Contains(item))
                AllItems.Add(item);
            foreach (TVItem t in item.Items)
                BuildList(t);
        }

        static TVItem ItemAt(object source)
        {
            return (source as TextBlock)?.DataContext as TVItem;
        }

        void Select(TVItem item)
        {
            foreach (TVItem t in AllItems.Where(t => t.isSelected && t != item))
                t.isSelected = false;
            item.isSelected = true;
        }

        private void TreeViewItem_Loaded(object sender, RoutedEventArgs e)
        {
            // Drivers may fill an item's children on a worker thread (automap) while the tree shows them.
            if ((sender as TreeViewItem)?.DataContext is TVItem item)
                BindingOperations.EnableCollectionSynchronization(item.Items, item.Items);
        }

        private void tvMain_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TVItem item = e.NewValue as TVItem;
            if (item == null)
                return;
            if (!item.isSelected)
                Select(item);
            SelectionChanged?.Invoke(item, EventArgs.Empty);
        }

        private void tvMain_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TVItem item = ItemAt(e.OriginalSource);
            dragStart = item == null ? (Point?)null : e.GetPosition(tvMain);
            if (item == null)
                return;
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                item.isSelected = !item.isSelected;
                e.Handled = true;
            }
            else if (!item.isSelected)
                Select(item);
        }

        private void tvMain_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click without a drag on an item of a multiple selection leaves that item alone selected.
            TVItem item = ItemAt(e.OriginalSource);
            if (dragStart != null && item != null && Keyboard.Modifiers != ModifierKeys.Control)
                Select(item);
            dragStart = null;
        }

        private void tvMain_MouseMove(object sender, MouseEventArgs e)
        {
            if (dragStart == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            Vector v = e.GetPosition(tvMain) - dragStart.Value;
            if (Math.Abs(v.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(v.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            dragStart = null;
            List<TVItem> selected = AllItems.Where(t => t.isSelected).ToList();
            if (selected.Count > 0)
                ItemDrag?.Invoke(selected, EventArgs.Empty);
        }

        private void tvMain_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TVItem item = ItemAt(e.OriginalSource);
            if (item != null)
                ItemDoubleClicked?.Invoke(item, EventArgs.Empty);
        }
    }
}
