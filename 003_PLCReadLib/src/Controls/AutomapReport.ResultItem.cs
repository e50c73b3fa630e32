/*
 * Holds one row of the automap result grid: the old tag, the tag chosen to replace it, and how it
 * matched. ResultString and RowBackground are worked out from Result each time they are read, so
 * the Result setter is what raises change notifications for both.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace PLCReadLib.Controls {
    public class ResultItem : INotifyPropertyChanged {
        public enum enumResult {
            Exact,
            Near,
            Fail
        }
        private enumResult _Result = enumResult.Fail;

        public string OldTag { get; set; }
        public string ResultString {
            get {
                if (Result == enumResult.Exact) return "Exact match found";
                else if (Result == enumResult.Near) return "Near match found, Tag updated";
                else return "No match found, Pen set to inactivate";
            }
        }
        public string NewTag { get; set; }
        /// <summary>
        /// Notifies only the two computed properties; OldTag and NewTag raise no change events, and
        /// neither does Result under its own name.
        /// </summary>
        public enumResult Result {
            get { return _Result; }
            set {
                _Result = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ResultString)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBackground)));
            }
        }

        /// <summary>
        /// A new brush is built on every read, so each notification from the Result setter makes
        /// the binding fetch a fresh brush in the new colour.
        /// </summary>
        public Brush RowBackground {
            get {
                var brush = new SolidColorBrush();
                brush.Opacity = 0.4;
                if (Result == enumResult.Fail) brush.Color = Colors.Red;
                else if (Result == enumResult.Near) brush.Color = Colors.Yellow;
                else if (Result == enumResult.Exact) brush.Color = Colors.Green;
                return brush;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
