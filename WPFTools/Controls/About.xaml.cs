using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace WPFTools.Controls
{
    public partial class About : Window
    {
        private static readonly About instance = new About();

        public static About about
        {
            get { return instance; }
        }

        private About()
        {
            InitializeComponent();
        }

        public void Init(string Product, string Company, string Version, string Year, ImageSource icon)
        {
            Title = "About " + Product;
            Icon = icon;
            imgIcon.Source = icon;
            tbProduct.Text = Product;
            tbVersion.Text = Version;
            tbCopyright.Text = "Copyright \u00A9 " + Year + " " + Company;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        // The single window is hidden rather than closed, so it can be shown again.
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            // Hands focus back to the owning window, if one was set, once this one is hidden.
            Owner?.Focus();
            base.OnClosing(e);
        }
    }
}
