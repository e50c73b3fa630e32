/*
 * One row of the automap result grid: the old tag, the tag it maps to, and an outcome of Exact,
 * Near or Fail. The outcome drives both the row's text and its background colour. Setting Result
 * raises change notification for ResultString and RowBackground, the two properties derived from
 * it. OldTag and NewTag raise none. A new item starts as Fail.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace OPC
{
    public class ResultItem : INotifyPropertyChanged
    {
        public string OldTag { get; set; }

        public string ResultString
        {
            get
            {
                if (Result == enumResult.Exact)
                {
                    return "Exact match found";
                }
                else if (Result == enumResult.Near)
                {
                    return "Near match found, Tag updated";
                }
                else
                {
                    // Any value other than Exact or Near gets the Fail text.
                    return "No match found, Pen set to inactivate";
                }
            }
        }

        public string NewTag { get; set; }

        public enumResult Result
        {
            get => _Result;
            set
            {
                _Result = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ResultString"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RowBackground"));
            }
        }

        private enumResult _Result = enumResult.Fail;

        public Brush RowBackground
        {
            get
            {
                // A new brush is built on each read. Its 0.4 opacity mutes the red, yellow or
                // green.
                SolidColorBrush col = new SolidColorBrush();

                col.Opacity = 0.4;

                if (Result == enumResult.Fail)
                {
                    col.Color = Colors.Red;
                }
                else if (Result == enumResult.Near)
                {
                    col.Color = Colors.Yellow;
                }
                else if (Result == enumResult.Exact)
                {
                    col.Color = Colors.Green;
                }

                return col;
            }
        }

      

        public enum enumResult
        {
            Exact,
            Near,
            Fail
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
