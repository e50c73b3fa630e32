using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;

namespace WPFTools.Controls
{
    /// <summary>
    /// Asks for the find and replace texts and raises the events; the owner walks its own cells
    /// and tests or changes each text with Find and FindReplace.
    /// </summary>
    public partial class FindandReplace : Window
    {
        public delegate void FindEventHandler(string FindText);
        public delegate void ReplaceEventHandler(string FindText, string ReplaceText);
        public event FindEventHandler FindEvent;
        public event ReplaceEventHandler ReplaceEvent;
        public event ReplaceEventHandler ReplaceAllEvent;

        public FindandReplace()
        {
            InitializeComponent();
        }

        Regex FindRegex
        {
            get { return new Regex(Regex.Escape(tbFind.Text), cbMatchCase.IsChecked == true ? RegexOptions.None : RegexOptions.IgnoreCase); }
        }

        /// <summary>True when Text holds the find text.</summary>
        public bool Find(string Text)
        {
            return !string.IsNullOrEmpty(Text) && tbFind.Text.Length > 0 && FindRegex.IsMatch(Text);
        }

        /// <summary>Text with every occurrence of the find text replaced.</summary>
        public string FindReplace(string Text)
        {
            if (!Find(Text))
                return Text;
            string replace = tbReplace.Text;
            return FindRegex.Replace(Text, m => replace);
        }

        private void btnFind_Click(object sender, RoutedEventArgs e)
        {
            FindEvent?.Invoke(tbFind.Text);
        }

        private void btnReplace_Click(object sender, RoutedEventArgs e)
        {
            ReplaceEvent?.Invoke(tbFind.Text, tbReplace.Text);
        }

        private void btnReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            ReplaceAllEvent?.Invoke(tbFind.Text, tbReplace.Text);
        }

        // The window is reused, so closing only hides it.
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }
    }
}
