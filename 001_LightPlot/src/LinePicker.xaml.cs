/*
 * A single shared window that sets the colour or the width of the pen given to Init; each pick
 * applies to that pen and hides the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LightPlot
{
    /// <summary>Picks the colour and the width of a pen's line.</summary>
    public partial class LinePicker : Window
    {
        public static LinePicker linePicker { get; } = new LinePicker();

        private PlotPen Pen;

        private LinePicker()
        {
            InitializeComponent();
            // Pen must be set through Init before a swatch is clicked.
            ColorPicker.AddSwatches(ugColors, c => { Pen.Color = c; Hide(); });
            for (int w = 1; w <= 4; w++)
            {
                // A copy is made on each pass; handlers capturing w itself would all see 5 after
                // the loop.
                int width = w;
                Button b = new Button { Width = 36, Height = 20, Margin = new Thickness(2), Content = new Line { X2 = 24, Stroke = Brushes.Black, StrokeThickness = w } };
                b.Click += (s, e) => { Pen.Width = width; Hide(); };
                spWidths.Children.Add(b);
            }
        }

        public void Init(PlotPen Pen)
        {
            this.Pen = Pen;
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
