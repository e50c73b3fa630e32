namespace PLCReadLib
{
    using System.Windows;
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
