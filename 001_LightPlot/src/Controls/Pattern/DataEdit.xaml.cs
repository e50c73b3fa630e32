using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace LightPlot.Controls.Pattern
{
    /// <summary>Edits the labels and values of the saved patterns; an edited pattern is redrawn.</summary>
    public partial class DataEdit : Window
    {
        public static DataEdit dataEdit { get; } = new DataEdit();

        private DataEdit()
        {
            InitializeComponent();
        }

        public void Init(ObservableCollection<SavedPattern> SavedPatterns)
        {
            dgPatterns.ItemsSource = SavedPatterns;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }
    }
}
