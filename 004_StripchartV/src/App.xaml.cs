using Arction.Wpf.Charting;
using System.Windows;

namespace StripchartV
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The static constructor runs before any App instance exists, so charts are created after
        /// the key is set.
        /// </summary>
        static App()
        {

            LightningChart.SetDeploymentKey("YOUR_LIGHTNINGCHART_DEPLOYMENT_KEY");
        }
    }
}
