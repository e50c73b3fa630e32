/*
 * A window with one progress bar that SetValue moves; showing and closing it is left to its user.
 */
using System.Windows;

namespace WPFTools.Controls
{
    public partial class VProgressBar : Window
    {
        public VProgressBar()
        {
            InitializeComponent();
        }

        /// <summary>Shows the percentage done (0 to 100).</summary>
        public void SetValue(double Percent)
        {
            pbProgress.Value = Percent;
        }
    }
}
