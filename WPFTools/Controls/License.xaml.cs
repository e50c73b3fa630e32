using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using WPFTools.Tools;

namespace WPFTools.Controls
{
    /// <summary>
    /// Shows whether the product passes the licence check; Check License hides the window and
    /// raises LicenseChange so that the owner checks again.
    /// </summary>
    public partial class License : Window
    {
        public event EventHandler LicenseChange;

        public License()
        {
            InitializeComponent();
        }

        public void Init(string Product, ImageSource icon)
        {
            Title = Product + " License";
            Icon = icon;
            imgIcon.Source = icon;
            tbProduct.Text = Product;
            tbStatus.Text = Licensing.CheckInstall(Product) ? "Licensed" : "Not licensed";
        }

        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            LicenseChange?.Invoke(this, EventArgs.Empty);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            Owner?.Focus();
            base.OnClosing(e);
        }
    }
}
