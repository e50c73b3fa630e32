/*
 * Runs the automap in a window. Remap stores the Logix driver and hands the old tag list to a
 * BackgroundWorker. The worker browses the PLC tree and, for each old tag, walks down it to the
 * closest-named tag by edit distance, recording an Exact, Near or Fail ResultItem. Progress events
 * move the bar, and the completion handler binds the collected rows to the grid. Closing only
 * hides the window, so the same instance can be shown again.
 */
using PLCReadLib.Drivers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using WPFTools.Controls;

namespace PLCReadLib.Controls {
    /// <summary>
    /// Interaction logic for AutomapReport.xaml
    /// </summary>
    public partial class AutomapReport : Window, INotifyPropertyChanged {
        private string _Result = "";
        public string Result {
            get { return _Result; }
            set {
                _Result = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Result)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public BackgroundWorker bwMap = new BackgroundWorker();
        private double progress;
        Logix Logix;

        public AutomapReport() {
            InitializeComponent();

            DataContext = this;
            bwMap.DoWork += BwMap_DoWork;
            bwMap.RunWorkerCompleted += BwMap_RunWorkerCompleted;
            bwMap.ProgressChanged += BwMap_ProgressChanged;
            bwMap.WorkerReportsProgress = true;
            bwMap.WorkerSupportsCancellation = true;

            this.KeyDown += AutomapReport_KeyDown;
        }

        private void AutomapReport_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                Close();
                Owner?.Focus();
            }
        }

        /// <summary>
        /// Must run before the worker starts, because DoWork and FindBest read the Logix field
        /// rather than taking the driver as an argument.
        /// </summary>
        public void Remap(List<string> OldTags, Logix Logix) {
            this.Logix = Logix;
            bwMap.RunWorkerAsync(OldTags);
        }

        private void BwMap_DoWork(object sender, DoWorkEventArgs e) {
            Result = "Starting";

            List<string> TagList = e.Argument as List<string>;

            var resultlist = new System.Collections.ObjectModel.ObservableCollection<ResultItem>();
            try {

                // Browsing the root fills its Items; an empty root leaves nothing to match
                // against, so the run ends with no rows.
                var topItem = Logix.TopItem;
                Logix.Browse(topItem);

                if (topItem.Items.Count == 0) {
                    Result = "No items found in browse to IP: " + Logix.IPAddress;
                    return;
                }

                foreach (string Tag in TagList) {
                    if (bwMap.CancellationPending) {
                        Result = "Cancelled";
                        return;
                    }
                    var TagItem = FindBest(topItem, Tag);
                    if (TagItem != null) {
                        // The result is Exact only when the leaf found has the same name; any
                        // other leaf within the distance limit counts as Near.
                        if (Tag == TagItem.PLCTag) {
                            var result = new ResultItem {
                                OldTag = Tag,
                                NewTag = Tag,
                                Result = ResultItem.enumResult.Exact
                            };
                            resultlist.Add(result);
                        } else {
                            var result = new ResultItem {
                                OldTag = Tag,
                                NewTag = TagItem.PLCTag,
                                Result = ResultItem.enumResult.Near
                            };
                            resultlist.Add(result);
                        }
                    } else {
                        var result = new ResultItem {
                            OldTag = Tag,
                            NewTag = "N/a",
                            Result = ResultItem.enumResult.Fail
                        };
                        resultlist.Add(result);
                    }

                    // Adds 10 per tag; BwMap_ProgressChanged wraps the total, so the bar cycles
                    // rather than tracking the fraction done.
                    bwMap.ReportProgress(10);
                    // Reassigned after every tag, so a cancel or an exception still leaves the
                    // rows finished so far for the completion handler.
                    e.Result = resultlist.ToList();

                }
            } catch (Exception ex) {
                Result = ex.Message;
            }

        }

        private void BwMap_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            progress += e.ProgressPercentage;
            // Wraps totals above 100: after 11 tags the total is 110 and the bar shows 10, while
            // exactly 100 is kept.
            while (progress > 100) {
                progress -= 100;
            }
            pbProgress.Value = progress;
        }

        private void BwMap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            pbProgress.Value = 100;
            var L = e.Result as List<ResultItem>;
            if (L != null) {
                dgData.ItemsSource = L;
                // A cancelled or failed run keeps its own message.
                if (Result == "Starting") Result = "Success";
            }
        }


        /// <summary>
        /// Returns the Levenshtein edit distance between a browse node's name and the wanted tag.
        /// An empty string on either side gives the length of the other, and a tag that starts with
        /// the node name scores 0, so parent branches of the target score perfectly. For example,
        /// "Tank1" against "Tank2" gives 1, and "Tank" against "Tank1.Level" gives 0.
        /// </summary>
        private int CheckMatch(string Branch, string tag) {
            var A = Branch.Length;
            var B = tag.Length;

            if (A == 0)
                return B;

            if (B == 0)
                return A;


            var dist = new int[A + 1, B + 1];
            Branch = Branch.Replace(',', '.');

            if (tag.StartsWith(Branch))
                return 0;

            for (int i = 0; i <= A; dist[i, 0] = i++) ;
            for (int j = 0; j <= B; dist[0, j] = j++) ;

            for (int i = 1; i <= A; i++) {
                for (int j = 1; j <= B; j++) {
                    int cost = (tag[j - 1] == Branch[i - 1]) ? 0 : 1;
                    dist[i, j] = Math.Min(Math.Min(dist[i - 1, j] + 1, dist[i, j - 1] + 1), dist[i - 1, j - 1] + cost);
                }
            }
            return dist[A, B];

        }
        /// <summary>
        /// Descends one level at a time to the child with the lowest CheckMatch score, taking the
        /// first on ties and stopping early at 0. An unbrowsed branch is browsed when it is chosen,
        /// and the search recurses while the chosen node has children. Only the final leaf's score
        /// is checked against the limit of 8, so a weak match higher up still commits the search to
        /// that branch.
        /// </summary>
        private TVItem FindBest(TVItem tvi, string Tag) {

            TVItem BestMatch = null;
            var bestvalue = 9999;
            foreach (var temp in tvi.Items) {

                var match = CheckMatch(temp.PLCTag, Tag);
                if (match < bestvalue) {
                    bestvalue = match;
                    BestMatch = temp;
                    if (bestvalue == 0) break;
                }
            }

            if (!BestMatch.isItem && BestMatch.Items.Count < 1) {
                Logix.Browse(BestMatch);
            }

            if (BestMatch.Items.Count > 0) {
                return FindBest(BestMatch, Tag);
            }

            if (bestvalue > 8) return null;

            return BestMatch;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            bwMap.CancelAsync();
            Close();
        }

        /// <summary>
        /// Cancelling the close and hiding keeps the window and its worker alive for reuse; Escape
        /// and the Cancel button both call Close, which lands here.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e) {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
            Owner?.Focus();
        }

    }
}
