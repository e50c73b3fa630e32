/*
 * Lets the user pick one of five cursor or zoom modes from a row of clickable paths. Each click
 * handler sets CursorMode, whose setter recolours the paths and raises PropertyChanged, and then
 * raises SelectionEvent with the new mode. Reset runs through the Horizontal handler, whether it
 * is called from code or from its button, so SelectionEvent fires before ResetEvent.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LightPlot
    {
    /// <summary>
    /// Interaction logic for CursorSelect.xaml
    /// </summary>
    public partial class CursorSelect : UserControl, INotifyPropertyChanged
        {
        /// <summary>
        /// Handlers receive the mode that has just been stored in CursorMode.
        /// </summary>
        public delegate void SelectionEventHandler(enumCursorMode Mode);
        public event SelectionEventHandler SelectionEvent;
        /// <summary>
        /// Raised last in a reset, after the mode has already returned to Horizontal.
        /// </summary>
        public event EventHandler ResetEvent;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Point shows the red cursor, Cursors the red and the blue; the other modes zoom.
        /// </summary>
        public enum enumCursorMode { Horizontal, Vertical, Rectangle, Cursors, Point };
        public dgPlotPens dgPenPlot;
        private enumCursorMode _CursorMode;
        /// <summary>
        /// Defaults to Horizontal, the first member, which matches pHor starting red in the XAML.
        /// Exactly one of the five paths is red, marking the active mode.
        /// </summary>
        public enumCursorMode CursorMode
            {
            get { return _CursorMode; }
            set
                {
                // Stored first so that PropertyChanged listeners reading CursorMode see the new
                // value.
                _CursorMode = value;
                pHor.Stroke = value == enumCursorMode.Horizontal ? Brushes.Red : Brushes.Black;
                pRect.Stroke = value == enumCursorMode.Rectangle ? Brushes.Red : Brushes.Black;
                pVert.Stroke = value == enumCursorMode.Vertical ? Brushes.Red : Brushes.Black;
                pCursors.Stroke = value == enumCursorMode.Cursors ? Brushes.Red : Brushes.Black;
                pPoint.Stroke = value == enumCursorMode.Point ? Brushes.Red : Brushes.Black;
                // Raised on every assignment, even when the mode does not change.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CursorMode"));
                }
            }
        public CursorSelect()
            {
            InitializeComponent();
            }

        private void Point_Click(object sender, RoutedEventArgs e)
            {
            CursorMode = enumCursorMode.Point;
            // Fires after the setter, and fires again when Point was already the active mode.
            SelectionEvent?.Invoke(CursorMode);
            }

        private void Cursors_Click(object sender, RoutedEventArgs e)
            {
            CursorMode = enumCursorMode.Cursors;
            SelectionEvent?.Invoke(CursorMode);
            }

        private void ZoomHor_Click(object sender, RoutedEventArgs e)
            {
            CursorMode = enumCursorMode.Horizontal;
            SelectionEvent?.Invoke(CursorMode);
            }

        private void ZoomRect_Click(object sender, RoutedEventArgs e)
            {
            CursorMode = enumCursorMode.Rectangle;
            SelectionEvent?.Invoke(CursorMode);
            }

        private void ZoomVert_Click(object sender, RoutedEventArgs e)
            {
            CursorMode = enumCursorMode.Vertical;
            SelectionEvent?.Invoke(CursorMode);
            }
        public void Reset()
            {
            // The null sender is harmless: it passes through Reset_Click to ZoomHor_Click, and
            // neither handler reads it.
            Reset_Click(null, new RoutedEventArgs());
            }
        private void Reset_Click(object sender, RoutedEventArgs e)
            {
            // Returning to Horizontal first means SelectionEvent(Horizontal) and the
            // PropertyChanged for CursorMode both reach listeners before ResetEvent.
            ZoomHor_Click(sender, e);

            ResetEvent?.Invoke(this, new EventArgs());
            }
        }
    }
