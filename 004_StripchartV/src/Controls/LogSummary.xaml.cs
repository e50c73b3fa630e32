/*
 * Hosts a window that lists saved file names and lets the user open any listed file by
 * double-clicking it, or open the folder held in Folder. Callers fill the list through AddFile and
 * empty it through ClearFiles; the items live in an observable collection bound to the list
 * control, so the view updates as it changes. Closing or pressing Escape only hides the window and
 * returns focus to the owner, so the same instance and its list can be shown again.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace StripchartV.Controls
{
    /// <summary>
    /// Interaction logic for LogSummary.xaml
    /// </summary>
    public partial class LogSummary : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public String Folder
        {
            get
            {
                return _Folder;
            }
            set
            {
                // The change notification is raised on every assignment, even when the new path
                // equals the old one.
                _Folder = value;
                if (PropertyChanged is not null)
                    PropertyChanged(this, 
                        new System.ComponentModel.PropertyChangedEventArgs("Folder"));
            }
        }
        /// <summary>
        /// Starts at the user's personal documents folder until a caller sets another path.
        /// </summary>
        private string _Folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        private ObservableCollection<ListBoxItem> FileItems = new ObservableCollection<ListBoxItem>();

        public LogSummary()
        {
            InitializeComponent();
            // Bindings in the window's markup resolve against this instance, for example against
            // Folder.
            this.DataContext = this;
            cbFiles.ItemsSource = FileItems;
            this.KeyDown += new KeyEventHandler(LogSummary_KeyDown);
        }

        private void LogSummary_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Hide();
                if (this.Owner is not null)
                    this.Owner.Focus();
            }
        }

        /// <summary>
        /// Each file name becomes a list item whose content is the name itself; the double-click
        /// handler later reads that content back as the path to open.
        /// </summary>
        public void AddFile(string FileName)
        {
            try
            {
                ListBoxItem lbi = new ListBoxItem();
                lbi.Content = FileName;
                lbi.MouseDoubleClick += Cbi_MouseDoubleClick;
                FileItems.Add(lbi);
            }
            catch (Exception ex)
            {
                // A failure is reported in a message box instead of being thrown back to the
                // caller.
                MessageBox.Show(ex.Message, "Trigger File Save Error");
            }
        }

        public void ClearFiles()
        {
            // The handler is unhooked from every item before the list is emptied, so removed items
            // keep no link to this window.
            foreach (var x in FileItems)
            {
                x.MouseDoubleClick-=Cbi_MouseDoubleClick;
            }
            FileItems.Clear();
        }
        private void Cbi_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var Fname = ((ListBoxItem)sender).Content.ToString();
                // If the listed path no longer exists, a double-click does nothing and shows no
                // message.
                if (System.IO.File.Exists(Fname))
                {
                        var psi = new ProcessStartInfo(Fname)
                        {
                            WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                        };
                        Process.Start(psi);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Trigger File Open Error");
            }
        }
        private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(Folder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Open Folder Error");
            }
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding instead keeps the window alive for reuse; base
            // handlers still run but see Cancel already set.
            e.Cancel = true;
            Hide();
            if (this.Owner is not null)
                this.Owner.Focus();
            base.OnClosing(e);
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
