using System.ComponentModel;
using System.Windows.Media;

namespace LightPlot
{
    /// <summary>
    /// The chart colours shared by every plot: BackColor around the charts, PlotColor of the graph
    /// areas and ForeColor of axes, labels and titles. Each change is raised under its own name.
    /// </summary>
    public sealed class ColorSet : INotifyPropertyChanged
    {
        public static ColorSet colorSet { get; } = new ColorSet();

        private ColorSet() { }

        public event PropertyChangedEventHandler PropertyChanged;

        private Color _BackColor = Colors.Black;
        public Color BackColor { get { return _BackColor; } set { _BackColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BackColor")); } }

        private Color _PlotColor = Colors.Black;
        public Color PlotColor { get { return _PlotColor; } set { _PlotColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PlotColor")); } }

        private Color _ForeColor = Colors.WhiteSmoke;
        public Color ForeColor { get { return _ForeColor; } set { _ForeColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ForeColor")); } }
    }
}
