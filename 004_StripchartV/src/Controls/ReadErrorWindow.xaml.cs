/*
 * Collects read failures in a grid window and lets the user ignore them, clear them or ask the
 * owner to stop. AddItem turns a pen and its fault text into a row in the bound ReadFails
 * collection. The Stop button raises StopRequest for subscribers, then hides the window like
 * Ignore, Escape and the close button, so the same instance is reused.
 */
using StripchartV.Data;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace StripchartV.Controls
{
    /// <summary>
    /// Interaction logic for ReadErrorWindow.xaml
    /// </summary>
    public partial class ReadErrorWindow : Window
    {
        public ObservableCollection<ReadFailItem> ReadFails = new ObservableCollection<ReadFailItem>();

        public event System.EventHandler StopRequest;

        public ReadErrorWindow()
        {
            InitializeComponent();
            dgFails.ItemsSource = ReadFails;
            this.KeyDown += new KeyEventHandler(ReadErrorWindow_KeyDown);
        }

        public void AddItem(StripPen Pen, string Fault, string Details)
        {
            var x = new ReadFailItem();
            // With a null pen the row keeps the "Unknown" label and tag set by the ReadFailItem
            // constructor; only fault and details are filled.
            if(Pen is not null)
            {
                x.Label = Pen.Label;
                x.Tag = Pen.Tag;
                x.Fault = Fault;
                x.Details = Details;
            }
            else
            {
                x.Fault = Fault;
                x.Details = Details;
            }
            ReadFails.Add(x);
        }

        private void ReadErrorWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Hide();
                if (this.Owner is not null)
                    this.Owner.Focus();
            }
        }

        private void btnIgnore_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            if (this.Owner is not null)
                this.Owner.Focus();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            // The event is raised with null arguments, so handlers must not read them; with no
            // subscriber the window simply hides.
            if(StopRequest is not null)
                StopRequest(this, null);
            Hide();
            if (this.Owner is not null)
                this.Owner.Focus();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            ReadFails.Clear();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            Hide();
            // Cancelling the close keeps the window and its collected rows for later display.
            e.Cancel = true;
            if (this.Owner is not null)
                this.Owner.Focus();
            base.OnClosing(e);
        }
    }

    public class ReadFailItem
    {
        public string Label { get; set; }
        public string Tag { get; set; }
        public string Fault { get; set; }
        public string Details { get; set; }
        /// <summary>
        /// Defaults let a row show readable values when no pen is known.
        /// </summary>
        public ReadFailItem()
        {
            Label = "Unknown";
            Tag = "Unknown";
        }
    }
}
