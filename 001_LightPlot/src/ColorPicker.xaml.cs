/*
 * A single shared window of sixteen favourite-colour swatches. Init sets the target, a pen or a
 * control, and clears the other. A swatch click sets that target's colour, raises PropertyChanged
 * with "Color" and hides the window. AddSwatches also serves LinePicker with its own pick action.
 * Deactivation or closing only hides the window, so the instance can be shown again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WPFTools.Tools;

namespace LightPlot
{
    /// <summary>
    /// Picks a favourite colour for a pen's line or for a control's background. PropertyChanged
    /// ("Color") tells that a colour was set.
    /// </summary>
    public partial class ColorPicker : Window, INotifyPropertyChanged
    {
        public static ColorPicker colorPicker { get; } = new ColorPicker();

        public event PropertyChangedEventHandler PropertyChanged;

        private PlotPen Pen;
        private Control Control;

        private ColorPicker()
        {
            InitializeComponent();
            AddSwatches(ugColors, SetColor);
        }

        /// <summary>Fills a panel with one swatch for each favourite colour; a click picks it.</summary>
        internal static void AddSwatches(Panel panel, Action<Color> Pick)
        {
            for (int i = 0; i < 16; i++)
            {
                // c is declared inside the loop, so each swatch's handler keeps its own colour.
                Color c = ColorTools.FavColorDB(i);
                Rectangle r = new Rectangle { Fill = new SolidColorBrush(c), Stroke = Brushes.Gray, Width = 16, Height = 16, Margin = new Thickness(2) };
                r.MouseLeftButtonDown += (s, e) => Pick(c);
                panel.Children.Add(r);
            }
        }

        public void Init(PlotPen Pen)
        {
            this.Pen = Pen;
            Control = null;
        }

        public void Init(Control Control)
        {
            this.Control = Control;
            Pen = null;
        }

        private void SetColor(Color c)
        {
            if (Pen != null) Pen.Color = c;
            if (Control != null) Control.Background = new SolidColorBrush(c);
            // Raised even with no target; ChartColorPicker uses its own Target to tell whether the
            // pick was its own.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Color"));
            Hide();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }
    }
}
