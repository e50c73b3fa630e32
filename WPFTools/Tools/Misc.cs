using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace WPFTools.Tools
{
    public static class Misc
    {
        /// <summary>Device pixels per WPF unit across and down; screen points are divided by these.</summary>
        public static double Wfct = 1;
        public static double Hfct = 1;

        /// <summary>
        /// The item's property shown in a column: a bound column's binding, or the Text or IsChecked
        /// binding of a template column's cell. Null for a column that shows no property,
        /// and, when Write, for one that can't be written.
        /// </summary>
        static PropertyInfo CellProperty(DataGridColumn Column, object Item, bool Write)
        {
            Binding b = (Column as DataGridBoundColumn)?.Binding as Binding;
            if (b == null && (Column as DataGridTemplateColumn)?.CellTemplate?.LoadContent() is DependencyObject d)
                b = BindingOperations.GetBinding(d, d is ToggleButton ? ToggleButton.IsCheckedProperty : TextBlock.TextProperty);
            PropertyInfo p = b?.Path == null ? null : Item.GetType().GetProperty(b.Path.Path);
            return Write && (Column.IsReadOnly || p?.CanWrite != true) ? null : p;
        }

        /// <summary>Copies the selected cells as text: a line per row, cells split by tabs.</summary>
        public static void CopyDataGrid(DataGrid dg)
        {
            dg.CommitEdit();
            StringBuilder sb = new StringBuilder();
            foreach (var row in dg.SelectedCells.Where(c => c.Item != CollectionView.NewItemPlaceholder).GroupBy(c => c.Item).OrderBy(g => dg.Items.IndexOf(g.Key)))
                sb.AppendLine(string.Join("\t", row.OrderBy(c => c.Column.DisplayIndex).Select(c => CellProperty(c.Column, c.Item, false)?.GetValue(c.Item))));
            Clipboard.SetText(sb.ToString());
        }

        /// <summary>
        /// Pastes from the first selected cell down and to the right, a clipboard line per row. When
        /// the clipboard holds data named after the rows' type (e.g. "StripPen"), one byte image per
        /// row is given to each row's MakeFromArr instead.
        /// </summary>
        public static void PasteDataGrid(DataGrid dg)
        {
            dg.CommitEdit();
            if (dg.SelectedCells.Count < 1)
                return;
            int row = dg.SelectedCells.Min(c => dg.Items.IndexOf(c.Item));
            int col = dg.SelectedCells.Min(c => c.Column.DisplayIndex);
            var columns = dg.Columns.OrderBy(c => c.DisplayIndex).ToList();
            string format = dg.Items[row].GetType().Name;
            IEnumerable lines = Clipboard.ContainsData(format) ? Clipboard.GetData(format) as IEnumerable
                : Clipboard.GetText().Replace("\r", "").TrimEnd('\n').Split('\n');
            foreach (object line in lines)
            {
                if (row >= dg.Items.Count || dg.Items[row] == CollectionView.NewItemPlaceholder)
                    break;
                object item = dg.Items[row++];
                if (!(line is string text))
                {
                    item.GetType().GetMethod("MakeFromArr").Invoke(item, new[] { line });
                    continue;
                }
                string[] cells = text.Split('\t');
                for (int i = 0; i < cells.Length && col + i < columns.Count; i++)
                {
                    PropertyInfo p = CellProperty(columns[col + i], item, true);
                    if (p == null)
                        continue;
                    try
                    {
                        p.SetValue(item, TypeDescriptor.GetConverter(p.PropertyType).ConvertFromString(cells[i]));
                    }
                    catch (Exception)
                    {
                        // A value the property can't take leaves the cell as it was.
                    }
                }
            }
        }

        /// <summary>Gives every selected cell of a column the value of its top selected cell.</summary>
        public static void MakeSameDataGrid(DataGrid dg)
        {
            dg.CommitEdit();
            foreach (var column in dg.SelectedCells.GroupBy(c => c.Column))
            {
                var cells = column.OrderBy(c => dg.Items.IndexOf(c.Item)).ToList();
                PropertyInfo p = CellProperty(column.Key, cells[0].Item, true);
                if (p == null)
                    continue;
                object value = p.GetValue(cells[0].Item);
                foreach (var cell in cells.Skip(1).Where(c => c.Item.GetType() == cells[0].Item.GetType()))
                    p.SetValue(cell.Item, value);
            }
        }
    }
}
