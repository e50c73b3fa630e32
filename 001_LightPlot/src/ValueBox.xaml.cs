using System.Windows.Controls;
using System.Windows.Media;

namespace LightPlot
{
    /// <summary>The box that shows the label, X and Y of the point under the mouse.</summary>
    public partial class ValueBox : UserControl
    {
        public ValueBox()
        {
            InitializeComponent();
        }

        public void Init(string Label, Color Color, string X, string Y)
        {
            tbLabel.Text = Label;
            tbLabel.Foreground = new SolidColorBrush(Color);
            tbX.Text = "X: " + X;
            tbY.Text = "Y: " + Y;
        }
    }
}
