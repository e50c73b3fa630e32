/*
 * A single shared window that edits the three ColorSet colours and the chart font. Init copies the
 * current colours into the backgrounds of three buttons and the font into the lists and check
 * boxes while isLoading is set, so those assignments raise no FontChanged. A colour button opens
 * the shared ColorPicker over itself. The picker paints that button, and its PropertyChanged then
 * copies the button's new colour into the matching ColorSet property. Closing only hides the
 * window, so the same instance can be shown again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPFTools.Controls;

namespace LightPlot
{
    /// <summary>
    /// Sets the ColorSet colours and the chart font. FontChanged is raised with the new FontObject
    /// as sender.
    /// </summary>
    public partial class ChartColorPicker : Window
    {
        public static ChartColorPicker chartColorPicker { get; } = new ChartColorPicker();

        public event EventHandler FontChanged;

        private bool isLoading;
        private Button Target;

        private ChartColorPicker()
        {
            InitializeComponent();
            cbFont.ItemsSource = Fonts.SystemFontFamilies.OrderBy(t => t.Source);
            cbSize.ItemsSource = new double[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24 };
            // Both windows are single shared instances, so this subscription lasts as long as the
            // program and every pick made in the picker arrives here, picks for pens included.
            ColorPicker.colorPicker.PropertyChanged += ColorPicker_PropertyChanged;
        }

        public void Init(FontObject FontObject)
        {
            isLoading = true;
            btnBackColor.Background = new SolidColorBrush(ColorSet.colorSet.BackColor);
            btnPlotColor.Background = new SolidColorBrush(ColorSet.colorSet.PlotColor);
            btnForeColor.Background = new SolidColorBrush(ColorSet.colorSet.ForeColor);
            cbFont.SelectedItem = FontObject.FontFamily;
            // The sizes are boxed doubles, so a size outside the list, such as 13, leaves nothing
            // selected, and Font_Changed returns early until a size is chosen.
            cbSize.SelectedItem = FontObject.FontSize;
            cbBold.IsChecked = FontObject.FontWeight == FontWeights.Bold;
            cbItalic.IsChecked = FontObject.FontStyle == FontStyles.Italic;
            isLoading = false;
        }

        private void btnColor_Click(object sender, RoutedEventArgs e)
        {
            Target = (Button)sender;
            ColorPicker.colorPicker.Init(Target);
            Point p = Target.PointToScreen(new Point(0, 0));
            ColorPicker.colorPicker.Left = p.X / WPFTools.Tools.Misc.Wfct;
            ColorPicker.colorPicker.Top = p.Y / WPFTools.Tools.Misc.Hfct;
            ColorPicker.colorPicker.Show();
        }

        /// <summary>The picker has set the background of the button clicked: the colour set takes it.</summary>
        private void ColorPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Target is null when this window did not start the pick, so colours chosen for
            // anything else are ignored.
            if (Target == null) return;
            Color c = ((SolidColorBrush)Target.Background).Color;
            if (Target == btnBackColor) ColorSet.colorSet.BackColor = c;
            else if (Target == btnPlotColor) ColorSet.colorSet.PlotColor = c;
            else ColorSet.colorSet.ForeColor = c;
            Target = null;
        }

        private void Font_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoading || !(cbFont.SelectedItem is FontFamily family) || !(cbSize.SelectedItem is double size)) return;
            FontObject font = new FontObject(family, cbBold.IsChecked == true ? FontWeights.Bold : FontWeights.Normal,
                cbItalic.IsChecked == true ? FontStyles.Italic : FontStyles.Normal, size);
            FontChanged?.Invoke(font, EventArgs.Empty);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }
    }
}
