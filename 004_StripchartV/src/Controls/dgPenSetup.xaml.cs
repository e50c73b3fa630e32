/*
 * Edits the chart's pen list held in clsSetup.Setup.Pens, with one grid row per pen and the grid's
 * selection driving every command. Pens enter the list by dropping comma-separated tag records
 * onto a row, or by browsing, pasting, inserting or appending blank pens. Pens sharing a Group can
 * be collapsed behind one row through ExpString. Cut, Delete and Clear act on a collapsed row's
 * whole group. Find and Replace run through one reusable FindandReplace window, and the
 * LastCellIndex and Found fields carry the last match from one Find call to the next Find or
 * Replace call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using WPFTools.Tools;
using StripchartV.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LightPlot;
using static PLCReadLib.Controls.LogixBrowse;
using System.Windows;
using System.Windows.Media;
using PLCReadLib.Data;

namespace StripchartV.Controls
{
    public partial class dgPenSetup : DataGrid, INotifyPropertyChanged
    {
        /// <summary>
        /// Handler signature for BrowseEvent; it receives the pen of the clicked row, or a pen
        /// newly appended when the click came from the empty new-item row.
        /// </summary>
        public delegate void BrowseEventHandler(StripPen StripPen);
        public ChartControl ChartControl;
        public XYChartControl XYChartControl;
        /// <summary>
        /// Created once in the constructor and reused; its Find and FindReplace methods do the text
        /// matching for the Find and Replace methods below.
        /// </summary>
        private WPFTools.Controls.FindandReplace FindandReplace;
        /// <summary>
        /// Position in SelectedCells of the last match; the next Find starts at the cell after it
        /// and wraps to the start.
        /// </summary>
        private int LastCellIndex;
        /// <summary>
        /// Set by a successful Find and cleared after each Replace, so a Replace acts on the cell
        /// the previous Find made current.
        /// </summary>
        private bool Found;
        /// <summary>
        /// Draws an index from 0 to 99 that ColorTools.FavColorDB turns into the colour of each
        /// blank pen made by Paste, PasteInsert, Insert and Append.
        /// </summary>
        private Random rndcolor = new Random();

        /// <summary>
        /// Bound to the header toggle. Setting it copies the same string into every pen's
        /// ExpString, then raises PropertyChanged so the bound tbExpand text follows.
        /// </summary>
        public string ExpAllString
        {
            get { return _ExpAllString; }
            set
            {
                _ExpAllString = value;
                foreach (StripPen pen in clsSetup.Setup.Pens)
                    pen.ExpString = ExpAllString;
                NotifyPropertyChanged("ExpAllString");
            }
        }
        /// <summary>
        /// Starts as "-", the same value FindEvent writes to every pen to expand all groups.
        /// </summary>
        string _ExpAllString = "-";

        /// <summary>
        /// tbExpand and cmMain get this control as DataContext so their bindings reach ExpAllString
        /// and the other members here. The find window's three events are wired once here and stay
        /// wired for the control's lifetime.
        /// </summary>
        public dgPenSetup()
        {
            InitializeComponent();
            AllowDrop = true;
            tbExpand.DataContext = this;
            cmMain.DataContext = this;
            DragOver += DgPenSetup_DragOver;
            Drop += DgPenSetup_Drop;
            FindandReplace = new WPFTools.Controls.FindandReplace();
            FindandReplace.FindEvent += FindandReplace_FindEvent;
            FindandReplace.ReplaceEvent += FindandReplace_ReplaceEvent;
            FindandReplace.ReplaceAllEvent += FindandReplace_ReplaceAllEvent;
        }

        /// <summary>
        /// A drop is offered as Copy only over a cell. The hit element is either a Border whose
        /// templated parent is a DataGridCell, or a TextBlock whose logical parent is one. Anywhere
        /// else the effect stays None. Marking the event handled keeps the grid's default drag
        /// handling from overriding the effect.
        /// </summary>
        private void DgPenSetup_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            var dc = e.OriginalSource as Border;
            var tb = e.OriginalSource as TextBlock;
            DataGridCell cell = null;
            if (dc != null)
                cell = dc.TemplatedParent as DataGridCell;
            else if (tb != null)
                cell = tb.Parent as DataGridCell;
            if (cell != null)
                e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        /// <summary>
        /// The logical tree is walked up from the hit element to the enclosing DataGridCell, and
        /// that cell's DataContext is the pen the drop starts on. The empty new-item row has no
        /// StripPen, so a new pen is appended for it.
        /// </summary>
        private void DgPenSetup_Drop(object sender, DragEventArgs e)
        {
            try
            {
                DataGridCell ctrl = null;
                var target = e.OriginalSource as DependencyObject;
                while (target != null)
                {
                    target = LogicalTreeHelper.GetParent(target);
                    if (target is DataGridCell)
                    {
                        ctrl = target as DataGridCell;
                        break;
                    }
                }
                if (ctrl == null)
                    return;
                var pen = ctrl.DataContext as StripPen;
                if (pen == null)
                {
                    pen = new StripPen();
                    clsSetup.Setup.Pens.Add(pen);
                }
                var p = e.GetPosition(ctrl);
                // A drop in the lower half of an active pen starts at the next pen, so the dropped
                // items land after it rather than before it.
                bool top = p.Y < ctrl.ActualHeight / 2;
                e.Handled = true;
                if (!top && pen.Active)
                    pen = GetNextPen(pen);
                string[] tags;

                // The payload is one string of five comma-separated fields per pen. SetPen reads
                // the source kind at offset 0 and the tag, address and format at offsets 2, 3 and
                // 4; the S7 kind also reads a label at offset 1.
                var s = e.Data.GetData(typeof(string)) as string;
                if (s == null)
                    return;
                tags = s.Split(new Char[] { ',' });
                UnselectAll();
                UnselectAllCells();
                // Ten fields such as "OPC,...,Logix,..." give two passes, with t = 0 and t = 5.
                for (var t = 0; t < tags.Length; t += 5)  // one item/pen per loop
                {
                    // Each record is inserted as a new pen at the active pen's current index,
                    // which pushes the active pen down. The pen variable is left unchanged, so
                    // later records go in just ahead of it and keep their drop order.
                    if (pen.Active)  // Insert new item/pen
                    {
                        var pen1 = new StripPen();  // add new pen at index
                        SetPen(pen1, t, tags);
                        pen1.Group = pen.Group;  // use sender's group
                        clsSetup.Setup.Pens.Insert(clsSetup.Setup.Pens.IndexOf(pen), pen1);
                        continue;
                    }

                    // update sender item/pen
                    SetPen(pen, t, tags);
                    if ((t + 5) < tags.Length)  // another item/pen waiting
                        pen = GetNextPen(pen);

                }
            }
            catch (Exception ex)  // item not dropped
            {
                // A short record (index out of range) or a format field that is not a ushort ends
                // the drop here. Pens filled before the failure keep their new values.
                MessageBox.Show(ex.Message, "Drop Error");
            }
        }

        /// <summary>
        /// Fills one pen from the five-field record starting at index i. The kind at tags[i]
        /// decides which fields are read. An unrecognised kind changes no field, but the pen is
        /// still activated and selected.
        /// </summary>
        private void SetPen(StripPen pen, int i, string[] tags)
        {
            var tag = tags[i];
            switch (tag)
            {
                case "OPC":
                    pen.DataType = enumDataType.OPC;
                    pen.SetTag(tags[i + 2]);
                    break;

                case "Logix":
                    pen.DataType = enumDataType.Logix;
                    pen.SetTag(tags[i + 2]);
                    // The address and route path come from the shared logixBrowse.Logix browser
                    // state, not from the record, so they match whatever controller that browser
                    // last used.
                    pen.IPAddress = logixBrowse.Logix.IPAddress;  // save from logix browser
                    pen.RoutePath = logixBrowse.Logix.RoutePath;
                    // The format field is parsed as a ushort and mapped to a format object by
                    // Format.GetFormat; a non-numeric field throws, and the Drop handler reports
                    // it.
                    var format = ushort.Parse(tags[i + 4]);
                    pen.Format = Format.GetFormat(format);
                    break;

                // L5X does not set DataType. It keeps the pen's existing type and prefixes
                // "[Topic]" only when that type is OPC.
                case "L5X":
                    pen.SetTag(tags[i + 2]);
                    if (pen.DataType == enumDataType.OPC)
                        pen.Tag = "[Topic]" + pen.Tag;
                    pen.IPAddress = tags[i + 3];
                    format = ushort.Parse(tags[i + 4]);
                    pen.Format = Format.GetFormat(format);
                    break;

                // Micro8xx and S7 match by prefix, so kind strings carrying a suffix still select
                // these branches.
                case string s when s.StartsWith("Micro8xx"):
                    pen.DataType = enumDataType.Micro8xx;
                    pen.SetTag(tags[i + 2]);
                    pen.IPAddress = tags[i + 3];
                    format = ushort.Parse(tags[i + 4]);
                    pen.Format = Format.GetFormat(format);
                    break;

                case string s when s.StartsWith("S7"):
                    pen.DataType = enumDataType.S7;
                    // Only this branch takes the record's label, and it assigns Tag directly
                    // instead of going through SetTag.
                    pen.Label = tags[i + 1];
                    pen.Tag = tags[i + 2];
                    pen.IPAddress = tags[i + 3];
                    format = ushort.Parse(tags[i + 4]);
                    pen.Format = Format.GetFormat(format);
                    break;

                // The four Modbus kinds set only the data type and the tag; address and format
                // keep the pen's previous values.
                case "MODDI":
                    pen.DataType = enumDataType.DiscInput;
                    pen.SetTag(tags[i + 2]);
                    break;

                case "MODC":
                    pen.DataType = enumDataType.Coil;
                    pen.SetTag(tags[i + 2]);
                    break;

                case "MODIR":
                    pen.DataType = enumDataType.InputReg;
                    pen.SetTag(tags[i + 2]);
                    break;

                case "MODHR":
                    pen.DataType = enumDataType.HoldReg;
                    pen.SetTag(tags[i + 2]);
                    break;

            }
            // Every processed record leaves its pen active and selected, so the Drop loop treats
            // it as occupied.
            pen.Active = true;
            SelectedItem = pen;
        }

        /// <summary>
        /// Returns the pen after p. When p is the last pen, a new pen is appended that takes p's
        /// Group and a colour from FavColorDB using p's index.
        /// </summary>
        private StripPen GetNextPen(StripPen p)
        {
            var i = clsSetup.Setup.Pens.IndexOf(p);
            if (i < clsSetup.Setup.Pens.Count - 1)
                return clsSetup.Setup.Pens[i + 1];
            var pen = new StripPen();
            pen.Color = ColorTools.FavColorDB(i);
            pen.Group = p.Group;
            clsSetup.Setup.Pens.Add(pen);
            return pen;
        }

        /// <summary>
        /// Clicking a row's toggle flips that pen's ExpString between "+" and "-" and copies the
        /// new value to every pen in the same Group. A pen with an empty ExpString shows no toggle,
        /// and the click is ignored.
        /// </summary>
        private void PenExpand_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var pen = (sender as FrameworkElement).DataContext as StripPen;
            if (pen.ExpString == "")
                return;
            if (pen.ExpString == "+")
                pen.ExpString = "-";
            else
                pen.ExpString = "+";
            foreach (StripPen pen1 in clsSetup.Setup.Pens.Where(t => t.Group == pen.Group))
                pen1.ExpString = pen.ExpString;
        }
        /// <summary>
        /// Only flips the value; the ExpAllString setter pushes it to all pens.
        /// </summary>
        private void AllExpand_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ExpAllString == "+")
                ExpAllString = "-";
            else
                ExpAllString = "+";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event BrowseEventHandler BrowseEvent;
        /// <summary>
        /// CommitEdit runs first so a pending cell edit reaches the pen before a browser reads it.
        /// A pen made for the new-item row gets colour index Count + 1 from the count before it is
        /// added. The event fires only if a handler is attached.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            CommitEdit();
            var pen = ((FrameworkElement)sender).DataContext as StripPen;
            if (pen == null)
            {
                pen = new StripPen();
                pen.Color = ColorTools.FavColorDB(clsSetup.Setup.Pens.Count + 1);
                clsSetup.Setup.Pens.Add(pen);
            }
            BrowseEvent?.Invoke(pen);
        }

        /// <summary>
        /// Acts only when the clicked pen shows "+", so ticking the collapsed row's box sets Active
        /// on every pen in its group; the clicked pen matches its own group as well.
        /// </summary>
        private void cbActive_Click(object sender, RoutedEventArgs e)
        {
            StripPen pen = ((FrameworkElement)sender).DataContext as StripPen;
            if (pen == null || pen.ExpString != "+")
                return;
            foreach (StripPen p in clsSetup.Setup.Pens)
                if (pen.Group == p.Group)
                    p.Active = pen.Active;
        }
        private void GridLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The row's DataContext here is a LightPlot PlotPen, not a StripPen; other rows return
            // without opening the picker.
            PlotPen pen = ((FrameworkElement)sender).DataContext as PlotPen;
            if (pen == null)
                return;
            // The shared line picker opens 20 units right of and 40 above the click. Screen pixels
            // are divided by the Wfct and Hfct factors to give window coordinates.
            var pnt = PointToScreen(e.GetPosition(this));
            LinePicker.linePicker.Init(pen);
            LinePicker.linePicker.Left = (pnt.X + 20) / WPFTools.Tools.Misc.Wfct;
            LinePicker.linePicker.Top = (pnt.Y - 40) / WPFTools.Tools.Misc.Hfct;
            var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)pnt.X, (int)pnt.Y));  // point in WPF coordinates
            // Top is clamped so the picker's bottom edge stays within the working-area height of
            // the screen holding the click point.
            LinePicker.linePicker.Top = Math.Min(LinePicker.linePicker.Top, screen.WorkingArea.Height - LinePicker.linePicker.Height);
            LinePicker.linePicker.Show();
        }

        #region Clip Board and Sub Menu Functions

        /// <summary>
        /// Cut needs whole rows selected through the row header; a selection of single cells leaves
        /// it disabled.
        /// </summary>
        private void CommandBinding_CanExecuteCut(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (SelectedItems.Count > 0);
            e.Handled = true;
        }

        public void Cut()                                                              // called from main menu Edit, Cut (MainWindow.Cut_Executed)
        {
            if (SelectedItems.Count > 0) Cut_Executed(this, null); // will call Cut_Executed
        }

        /// <summary>
        /// Pens are visited in list order. A selected pen showing "+" sets group, so later pens
        /// with that Group go with it even when they are not selected. The pens are serialised with
        /// CopyToArr under the "StripPen" clipboard format, then removed in a second loop, because
        /// removing inside the first foreach would invalidate the enumerator.
        /// </summary>
        private void Cut_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var deletedata = new List<StripPen>();
            var data = new List<byte[]>();
            string group = null;
            foreach (var pen in clsSetup.Setup.Pens)
            {
                if (SelectedItems.Contains(pen) || pen.Group == group)
                {
                    data.Add(pen.CopyToArr());
                    deletedata.Add(pen);
                    if (pen.ExpString == "+")
                        group = pen.Group;
                }
            }
            Clipboard.SetData("StripPen", data);

            foreach (var pen in deletedata)
                clsSetup.Setup.Pens.Remove(pen);
        }
        private void CommandBinding_CanExecuteCopy(object sender, CanExecuteRoutedEventArgs e)
        {                                                                        // Enable Copy cmd only when data grid has at least one row and a cell selected
            // Copy works with either row or cell selection because Misc.CopyDataGrid handles both.
            e.CanExecute = (SelectedItems.Count > 0) || (SelectedCells.Count > 0);
            e.Handled = true;
        }
        public void Copy()                      // called from main menu Edit, Copy (MainWindow.Copy_Executed)
        {
            Copy_Executed(this, null);         // will call Copy_Executed
        }
        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Misc.CopyDataGrid(this);
        }

        private void CommandBinding_CanExecutePaste(object sender, CanExecuteRoutedEventArgs e)
        {                                                               // only enable Paste  command when there is text in the Clip Board
            // Enabled for plain text or for pens placed on the clipboard by Cut.
            e.CanExecute = Clipboard.ContainsText() | (Clipboard.ContainsData("StripPen"));
            e.Handled = true;
        }
        public void Paste()                      // called from main menu Edit, Paste (MainWindow.Paste_Executed)
        {
            Paste_Executed(this, null);
        }
        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // When the selected row is the empty new-item row, a blank pen is appended and
            // selected so the paste has a real row to fill. With 4 pens the new one is labelled
            // "New Pen 5".
            if (SelectedItems.Count > 0 && SelectedItems[0].GetType() != typeof(StripPen))
            {   // append new items and paste
                var items = ItemsSource as ObservableCollection<StripPen>;
                var pen = new StripPen();
                pen.Label = "New Pen " + (items.Count + 1).ToString();
                pen.Color = ColorTools.FavColorDB(rndcolor.Next(100));
                items.Add(pen);

                UnselectAll();
                SelectedItems.Add(pen);
            }
            Misc.PasteDataGrid(this);
        }

        /// <summary>
        /// Inserts as many blank pens as there are selected rows, at the smallest selected index,
        /// then pastes into them. Selecting rows at indices 2 and 3 inserts two pens at 2 and 3 and
        /// shifts the old ones to 4 and 5.
        /// </summary>
        private void PasteInsert_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItems.Count < 1)
            {
                MessageBox.Show("Select rows using the row header");
                return;
            }
            if (SelectedItems != null)
            {
                // The row count is kept because UnselectAll empties SelectedItems before the new
                // pens are reselected.
                var RowCount = SelectedItems.Count;
                var items = ItemsSource as ObservableCollection<StripPen>;
                // The search starts at the end of the list, where the new-item row stands. It is
                // replaced by the smallest index among the selected pens.
                var index = items.Count;
                foreach (var item in SelectedItems)
                    if (item is StripPen && items.IndexOf((StripPen)item) < index)
                        index = items.IndexOf((StripPen)item);
                for (var j = 0; j < SelectedItems.Count; j++)
                {   //insert new items for pasting
                    var pen = new StripPen();
                    pen.Label = "New Pen " + (j + 1).ToString();
                    pen.Color = ColorTools.FavColorDB(rndcolor.Next(100));
                    items.Insert(index + j, pen);
                }
                UnselectAll();
                for (var i = index; i < index + RowCount; i++)
                    SelectedItems.Add(items[i]);
            }
            Misc.PasteDataGrid(this);
        }

        public void Delete()
        {
            Delete_Executed(this, null);
        }

        /// <summary>
        /// Uses the same group expansion as Cut: a selected pen showing "+" also deletes the later
        /// pens of its Group. Matching pens are gathered first and removed afterwards, since the
        /// list cannot change during the foreach.
        /// </summary>
        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (SelectedItems.Count > 0)
                {
                    var deletedata = new List<StripPen>();
                    string group = null;
                    foreach (StripPen pen in clsSetup.Setup.Pens)
                    {
                        if (SelectedItems.Contains(pen) || pen.Group == group)
                        {
                            deletedata.Add(pen);
                            if (pen.ExpString == "+")
                                group = pen.Group;
                        }
                    }
                    foreach (StripPen pen in deletedata)
                        clsSetup.Setup.Pens.Remove(pen);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Delete Pen Error");
            }
        }

        /// <summary>
        /// Adds one blank pen per selected row just before the selection. The label number comes
        /// from the loop index, not from the pen count.
        /// </summary>
        private void Insert_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItems.Count < 1)
            {
                MessageBox.Show("Select rows using the row header");
                return;
            }
            var pen = SelectedItems[0] as StripPen;
            // Uses the earlier of the first and last selected rows. Selecting rows 3 to 5 gives min
            // = 2, and three new pens are inserted at 3, 4 and 5, ahead of the old row 3.
            var min = clsSetup.Setup.Pens.IndexOf(pen) - 1;
            pen = SelectedItems[SelectedItems.Count - 1] as StripPen;
            var max = clsSetup.Setup.Pens.IndexOf(pen) - 1;
            if (max < min)
                min = max;
            for (var j = min; j < min + SelectedItems.Count; j++)
            {
                var pen1 = new StripPen();
                pen1.Label = "New Pen " + (j + 1).ToString();
                pen1.Color = ColorTools.FavColorDB(rndcolor.Next(100));
                clsSetup.Setup.Pens.Insert(j + 1, pen1);
            }
        }
        /// <summary>
        /// Adds one blank pen per selected row just after the later of the first and last selected
        /// rows. Selecting indices 2 to 4 gives min = 4, and the new pens go to 5, 6 and 7.
        /// </summary>
        private void Append_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItems.Count < 1)
            {
                MessageBox.Show("Select rows using the row header");
                return;
            }
            var pen = SelectedItems[0] as StripPen;
            var min = clsSetup.Setup.Pens.IndexOf(pen);
            pen = SelectedItems[SelectedItems.Count - 1] as StripPen;
            var max = clsSetup.Setup.Pens.IndexOf(pen);
            if (max > min)
                min = max;
            for (var j = min; j < min + SelectedItems.Count; j++)
            {
                var pen1 = new StripPen();
                pen1.Label = "New Pen " + (j + 1).ToString();
                pen1.Color = ColorTools.FavColorDB(rndcolor.Next(100));
                clsSetup.Setup.Pens.Insert(j + 1, pen1);
            }
        }

        /// <summary>
        /// Resets the selected pens, plus the later pens of any selected collapsed group, through
        /// pen.New(), while keeping their places in the list.
        /// </summary>
        private void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SelectedItems.Count > 0)
            {
                string group = null;
                foreach (StripPen pen in clsSetup.Setup.Pens)
                {
                    if (SelectedItems.Contains(pen) || pen.Group == group)
                    {
                        pen.New();
                        if (pen.ExpString == "+")
                            group = pen.Group;
                    }
                }
            }
        }

        private void MakeSame_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Delegated to the shared grid helper in WPFTools.
            Misc.MakeSameDataGrid(this);
        }

        #endregion

        #region FindandReplace
        /// <summary>performs the "Find and Replace" command</summary>  

        public void FindReplace_Click(object sender, RoutedEventArgs e)
        { // establish the search parameters and perform the "find" & "Replace/Set" either on current cell or all selected cells    

            // Shows the reusable window on top and places it at the mouse position inside the
            // grid's window. The visual tree is walked up to that Window, so the grid must be
            // hosted in one.
            FindandReplace.Show();
            FindandReplace.WindowState = WindowState.Normal;
            FindandReplace.Topmost = true;
            var target = VisualTreeHelper.GetParent(this);
            while (!(target is Window))
                target = VisualTreeHelper.GetParent(target);
            var parentWindow = target as Window;
            FindandReplace.Left = parentWindow.Left + Mouse.GetPosition(parentWindow).X;
            FindandReplace.Top = parentWindow.Top + Mouse.GetPosition(parentWindow).Y;
        }
        private void FindandReplace_FindEvent(string FindText)                                                               // called from Find and Replace
        {                                                                                                                                                  // use SelectedCells as the scope for the search
            // With nothing selected, every group is expanded first so pens hidden behind a
            // collapsed row also have cells, and then all cells become the search scope.
            if (SelectedCells == null || SelectedCells.Count < 1)                                                                              // if none selected then make the whole spreadsheet the "selected cells"
            {
                if (tbExpand.Text == "+")       //Need to expand and have everythind selected
                {
                    foreach (StripPen pen in clsSetup.Setup.Pens)      //ALL ARE EXPANDED
                        pen.ExpString = "-";
                }
                SelectAllCells();
            }

            //loop through the selected cells, find cells that contain the find string and make them the current cell
            Found = false;
            var j = LastCellIndex;
            // The loop visits each selected cell at most once. Reaching i == Count means a full
            // pass without a match. With 10 cells and LastCellIndex 9, j becomes 10 and wraps to
            // 0.
            for (var i = 0; i <= SelectedCells.Count; i++)
            {
                if (i == SelectedCells.Count)
                {//none found
                    MessageBox.Show(FindandReplace, "'" + FindText + "' Not Found in Selected Cells", "Find and Replace");
                    return;
                }
                j++;
                if (j > SelectedCells.Count - 1)
                    j = 0;
                var cell = SelectedCells[j];
                if (cell.Column.IsReadOnly)
                    continue; // don't search in readonly columns

                var pen = cell.Item as StripPen;
                // A match becomes the current cell, scrolls into view and opens for editing;
                // LastCellIndex keeps its position for the next search.
                if (pen != null && Find(cell))
                {
                    LastCellIndex = j; Found = true;
                    CurrentCell = cell;
                    ScrollIntoView(pen);
                    BeginEdit();
                    return;
                }
            }
        }
        private void FindandReplace_ReplaceEvent(string FindText, string ReplaceText)                                  // called from Find and Replace
        {   // a find event when SelectedCells is not empty sets currentcell, so another find will advance the current cell, so theirs no worry about icremental replacments rather use handshake
            // After a successful Find the current cell is replaced directly; otherwise a Find runs
            // first. The new text comes from FindandReplace.FindReplace in Replace.
            if (Found)
                Replace(CurrentCell);
            else
            {
                FindandReplace_FindEvent(FindText);
                if (Found)
                    Replace(CurrentCell);
            }
            // Clearing Found makes the next Replace find the following match before it replaces
            // anything.
            Found = false;
        }

        private void FindandReplace_ReplaceAllEvent(string FindText, string ReplaceText)
        {                                                                                                                                                  // use SelectedCells as the scope for the search
            // Same scope rule as FindEvent: with nothing selected, all groups are expanded and all
            // cells selected.
            if (SelectedCells == null || SelectedCells.Count == 0)                                                                              // if none selected then make the whole spreadsheet the "selected cells"
            {
                if (tbExpand.Text == "+")       //Need to expand and have everythind selected
                {
                    foreach (StripPen pen in clsSetup.Setup.Pens)      //ALL ARE EXPANDED
                        pen.ExpString = "-";
                }
                SelectAllCells();
            }

            foreach (var cell in SelectedCells)
            {
                if (cell.Column.IsReadOnly)
                    continue; // don't search in readonly columns
                var pen = cell.Item as StripPen;
                if (pen != null)
                    Replace(cell);   // replace does its own find
            }
        }

        /// <summary>
        /// Maps the cell's column to the matching pen property and passes its text to the find
        /// window. Numeric columns are compared as their ToString text. Columns not listed return
        /// false and are never matched.
        /// </summary>
        private bool Find(DataGridCellInfo cif)
        {
            var pen = cif.Item as StripPen;                   // determine if this cell is under the search filter or not
            var col = cif.Column;
            if (col == colLabel)
                return FindandReplace.Find(pen.Label);
            if (col == colGroup)
                return FindandReplace.Find(pen.Group);
            if (col == colTag)
                return FindandReplace.Find(pen.Tag);
            if (col == colIPAddress)
                return FindandReplace.Find(pen.IPAddress);
            if (col == colDataLo)
            {
                string d1 = pen.DataLo.ToString();
                return FindandReplace.Find(d1);
            }
            if (col == colDataHi)
            {
                string d1 = pen.DataHi.ToString();
                return FindandReplace.Find(d1);
            }
            if (col == colEULo)
            {
                string d1 = pen.EULo.ToString();
                return FindandReplace.Find(d1);
            }
            if (col == colEUHi)
            {
                string d1 = pen.EUHi.ToString();
                return FindandReplace.Find(d1);
            }
            return false;
        }
        /// <summary>
        /// Text columns take the replaced string directly. Numeric columns are turned into text,
        /// replaced, and parsed back. If FindReplace turns "100" into "1x0", TryParse fails and the
        /// value stays 100.
        /// </summary>
        private void Replace(DataGridCellInfo cif)
        { // replace the found text with the replacement text
            StripPen Pen = cif.Item as StripPen;
            var col = cif.Column;
            if (col == colLabel)
                Pen.Label = FindandReplace.FindReplace(Pen.Label);
            else if (col == colGroup)
                Pen.Group = FindandReplace.FindReplace(Pen.Group);
            else if (col == colTag)
                Pen.Tag = FindandReplace.FindReplace(Pen.Tag);
            else if (col == colIPAddress)
                Pen.IPAddress = FindandReplace.FindReplace(Pen.IPAddress);
            else if (col == colDataLo)
            {
                string d1 = Pen.DataLo.ToString();
                d1 = FindandReplace.FindReplace(d1);
                double d2;
                if (double.TryParse(d1, out d2))
                    Pen.DataLo = d2;
            }
            else if (col == colDataHi)
            {
                string d1 = Pen.DataHi.ToString();
                d1 = FindandReplace.FindReplace(d1);
                double d2;
                if (double.TryParse(d1, out d2))
                    Pen.DataHi = d2;
            }
            else if (col == colEULo)
            {
                string d1 = Pen.EULo.ToString();
                d1 = FindandReplace.FindReplace(d1);
                double d2;
                if (double.TryParse(d1, out d2))
                    Pen.EULo = d2;
            }
            else if (col == colEUHi)
            {
                string d1 = Pen.EUHi.ToString();
                d1 = FindandReplace.FindReplace(d1);
                double d2;
                if (double.TryParse(d1, out d2))
                    Pen.EUHi = d2;
            }
        }
        #endregion FindandReplace
        #region event notification

        /// <summary>
        /// CallerMemberName fills in the name when this is called from a property; the ExpAllString
        /// setter passes its name explicitly.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
