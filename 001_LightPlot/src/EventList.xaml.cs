/*
 * Shows a collection view in the dgEvents grid, raises EventSelect with the row item of a newly
 * selected cell, and can size the control's width to fit its columns.
 */
using System.Windows.Controls;
using System.ComponentModel;

namespace LightPlot
{
    public partial class EventList : UserControl
    {
        public delegate void EventSelectHandler(object Item);

        public event EventSelectHandler EventSelect;

        private ICollectionView _EventView;
        public ICollectionView EventView
        {
            get => _EventView;
            set
            {
                _EventView = value;
                // Setting the property also rebinds the grid, so it is the way to load or replace
                // the rows.
                dgEvents.ItemsSource = value;
            }
        }

        public EventList()
        {
            InitializeComponent();
            dgEvents.SelectedCellsChanged += DgEvents_SelectedCellsChanged;
        }

        private void DgEvents_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            // The event also fires on deselection, when AddedCells is empty, which is skipped; on
            // multi-cell selection only the first added cell's item is reported.
            if (e.AddedCells != null && e.AddedCells.Count > 0)
            {
                EventSelect?.Invoke(e.AddedCells[0].Item);
            }
        }

        public void AutoSize()
        {
            double width = 0;
            foreach (System.Windows.Controls.DataGridColumn col in dgEvents.Columns)
            {
                // Resetting to zero before Auto forces a re-measure, and UpdateLayout makes
                // DesiredValue current; e.g. columns of 100 and 60 give 170, then 190 with the
                // margin.
                col.Width = new System.Windows.Controls.DataGridLength(0);
                col.Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Auto);
                UpdateLayout();
                width += col.Width.DesiredValue + 5;
            }

            // Add margin
            width += 20;
            this.Width = width;
        }
    }
}
