using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace WPFTools.Controls
{
    /// <summary>
    /// Tells the user the product is not licensed. Closing it while shown raises ShutdownEvent, on
    /// which the owner turns its extended features off; Stop takes it away without that.
    /// </summary>
    public partial class LicenseNag : Window
    {
        public event EventHandler ShutdownEvent;

        public LicenseNag()
        {
            InitializeComponent();
        }

        public void Init(string Product, ImageSource icon)
        {
            Title = Product + " License";
            Icon = icon;
            imgIcon.Source = icon;
            tbMessage.Text = Product + " is not licensed. Its extended features are turned off.";
        }

        public void Stop()
        {
            Hide();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Hidden, not closed, so it can be shown again; closing it at exit (not shown) raises nothing.
        protected override void OnClosing(CancelEventArgs e)
        {
            bool shown = IsVisible;
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
            if (shown)
                ShutdownEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}
