using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace LightPlot
{
    /// <summary>
    /// The pen list beside a chart: show, label, line, scale and cursor values of each pen of the
    /// plot tab. Its DataContext is the plot tab (Show All and the group choice).
    /// </summary>
    public partial class dgPlotPens : UserControl
    {
        public dgPlotPens()
        {
            InitializeComponent();
        }

        public IEnumerable ItemsSource { get { return dgPens.ItemsSource; } set { dgPens.ItemsSource = value; } }

        public bool ShowGroup { set { cbGroup.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }

        /// <summary>Shows the red (or only) value column and the blue one.</summary>
        public void ShowValues(bool isRed, bool isBlue)
        {
            colRedValue.Visibility = isRed || isBlue ? Visibility.Visible : Visibility.Collapsed;
            colRedValue.Header = isBlue ? "Red Value" : "Value";
            colBlueValue.Visibility = isBlue ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Select(PlotPenSetup Pen)
        {
            dgPens.SelectedItem = Pen;
        }

        private void dgPens_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgPens.SelectedItem is PlotPenSetup Pen)
                Pen.isSelected = true;
        }

        private void cbShow_Click(object sender, RoutedEventArgs e)
        {
            // A hidden pen passes the selection on; a shown one takes it.
            PlotPenSetup Pen = (sender as FrameworkElement).DataContext as PlotPenSetup;
            if (Pen == null) return;
            if (!Pen.isVisible) Pen.SelectNextPen();
            else Pen.isSelected = true;
        }

        private void btnAuto_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement).DataContext as PlotPenSetup)?.AutoScale(true);
        }
    }
}
