using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LightPlot
    {
    /// <summary>
    /// Interaction logic for XYCursorSelect.xaml
    /// </summary>
    public partial class XYCursorSelect : UserControl
        {
        public delegate void SelectionEventHandler(enumCursorMode Mode);
        public event SelectionEventHandler SelectionEvent;
        public event EventHandler ResetEvent;
        /// <summary>
        /// Cursors has no button here; the toolbar selects only the three zoom modes.
        /// </summary>
        public enum enumCursorMode { Horizontal, Vertical, Rectangle, Cursors };
        public CursorVal CursorVal;
        public dgPlotPens dgPenPlot;
        /// <summary>
        /// Defaults to Horizontal, the first member, which matches pHor starting red in the XAML.
        /// </summary>
        public enumCursorMode CursorMode;
        public XYCursorSelect()
            {
            InitializeComponent();
            CursorVal = new CursorVal();
            }

        private void ZoomHor_Click(object sender, RoutedEventArgs e)
            {
            // Exactly one of the three paths is red, marking the active mode; the other handlers
            // follow the same pattern.
            CursorMode = enumCursorMode.Horizontal;
            pHor.Stroke = Brushes.Red;
            pRect.Stroke = Brushes.Black;
            pVert.Stroke = Brushes.Black;
            SelectionEvent?.Invoke(CursorMode);
            }

        private void ZoomRect_Click(object sender, RoutedEventArgs e)
            {
            CursorMode = enumCursorMode.Rectangle;
            pHor.Stroke = Brushes.Black;
            pRect.Stroke = Brushes.Red;
            pVert.Stroke = Brushes.Black;
            SelectionEvent?.Invoke(CursorMode);
            }

        private void ZoomVert_Click(object sender, RoutedEventArgs e)
            {
            CursorMode = enumCursorMode.Vertical;
            pHor.Stroke = Brushes.Black;
            pRect.Stroke = Brushes.Black;
            pVert.Stroke = Brushes.Red;
            SelectionEvent?.Invoke(CursorMode);
            }
        public void Reset()
            {
            // The null sender is only passed on to ZoomHor_Click, which does not read it.
            Reset_Click(null, new RoutedEventArgs());
            }
        private void Reset_Click(object sender, RoutedEventArgs e)
            {
            // Reset also returns to horizontal zoom, and listeners get SelectionEvent before
            // ResetEvent.
            ZoomHor_Click(sender, e);

            ResetEvent?.Invoke(this, new EventArgs());
            }
        }
    }
