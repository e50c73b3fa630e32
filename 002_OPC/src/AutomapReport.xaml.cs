/*
 * Maps a list of old tag names onto items found by browsing the connected OPC server, and shows
 * each outcome in a grid. Remap resets the progress bar and the grid, then hands the tags to a
 * background worker. The worker connects through the shared OPCRead instance and browses the top
 * of the tree. For each tag it walks the tree with FindBest, which descends branch by branch and
 * scores names with CheckMatch, an edit distance that gives 0 for a prefix match. The results come
 * back as the worker's result and are bound to the grid on completion, while the Result text
 * reports status through change notification. The level field is state shared between the tag loop
 * and FindBest's recursion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using WPFTools.Controls;

namespace OPC
{
    /// <summary>
    /// Interaction logic for AutomapReport.xaml
    /// </summary>
    public partial class AutomapReport : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Status text, bound through DataContext. It is set from the worker thread while mapping
        /// and from the UI thread on completion.
        /// </summary>
        public string Result
        {
            get => _Result;
            set
            {
                _Result = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Result"));
            }
        }

        private string _Result = "";

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// The tag loop and FindBest poll cancellation on this worker, so a cancel stops the search
        /// part way through a tag.
        /// </summary>
        public BackgroundWorker bwMap = new BackgroundWorker();

        /// <summary>
        /// Bar value that grows by 10 per mapped tag and wraps above 100. After 10 tags it shows
        /// 100, and after 11 tags it shows 10.
        /// </summary>
        private double progress = 0;

        public AutomapReport()
        {
            InitializeComponent();

            // Binding to this window lets the XAML show Result.
            DataContext = this;

            bwMap.DoWork += BwMap_DoWork;
            bwMap.RunWorkerCompleted += BwMap_RunWorkerCompleted;
            bwMap.ProgressChanged += BwMap_ProgressChanged;
            bwMap.WorkerReportsProgress = true;
            bwMap.WorkerSupportsCancellation = true;

            KeyDown += AutomapReport_KeyDown;
        }

        private void AutomapReport_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                Owner?.Focus();
            }
        }

        /// <summary>
        /// The grid and bar are cleared before the worker starts. RunWorkerAsync throws
        /// InvalidOperationException if a previous mapping is still running.
        /// </summary>
        public void Remap(List<string> OldTags)
        {
            progress = 0;
            pbProgress.Value = 0;
            dgData.ItemsSource = null;

            bwMap.RunWorkerAsync(OldTags);
        }

        private void BwMap_DoWork(object sender, DoWorkEventArgs e)
        {
            List<string> OldTags = e.Argument as List<string>;

            Result = "Starting";

            ObservableCollection<ResultItem> ris = new ObservableCollection<ResultItem>();

            try
            {
                TVItem Root = new TVItem();

                TVItem Best = null;

                // Each early return leaves e.Result unset, so the completion handler keeps the
                // failure message and leaves the grid empty.
                if (!OPCRead.opcRead.Connect())
                {
                    Result = "Fail to connect to OPC server: " + OPCRead.opcRead.OPCServer;
                    return;
                }

                Root = new TVItem();
                Root.isItem = false;
                BrowseItem(Root);

                if (Root == null || Root.Items.Count == 0)
                {
                    Result = "No items found in OPC browse to server: " + OPCRead.opcRead.OPCServer;
                    return;
                }

                foreach (string s in OldTags)
                {
                    if (bwMap.CancellationPending)
                    {
                        Result = "Cancelled";
                        return;
                    }

                    Result = "Mapping Tag: " + s;

                    // Resetting level makes FindBest compare the tag's first dot segment with the
                    // top-level branches.
                    level = 0;
                    Best = FindBest(Root, s);

                    ResultItem ri = new ResultItem();

                    ri.OldTag = s;
                    // The row is added before its fields are set. ResultItem starts as Fail, so
                    // that is its outcome until a match is applied.
                    ris.Add(ri);

                    if (Best != null)
                    {
                        ri.NewTag = Best.PLCTag;

                        // Exact needs the whole item id to equal the old tag. A leaf found by a
                        // close name, or by the same last segment under other branches, counts as
                        // Near.
                        if (Best.PLCTag == s)
                        {
                            ri.Result = ResultItem.enumResult.Exact;
                        }
                        else
                        {
                            ri.Result = ResultItem.enumResult.Near;
                        }
                    }
                    else
                    {
                        ri.NewTag = "N/a";
                        ri.Result = ResultItem.enumResult.Fail;
                    }

                    // Feeds the wrapping progress value in BwMap_ProgressChanged.
                    bwMap.ReportProgress(10);
                }

                // The result is copied into a List because the completion handler only accepts
                // that type.
                e.Result = ris.ToList();
            }
            catch (Exception ex)
            { 
                // An exception ends mapping with its message as status and no grid rows.
                Result = ex.Message;
            }
        }

        private void BwMap_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progress += e.ProgressPercentage;

            while (progress > 100)
            {
                progress -= 100;
            }

            pbProgress.Value = progress;
        }

        private void BwMap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only a full result list replaces the status with "Success". A cancel or failure
            // keeps its own message.
            pbProgress.Value = 100;

            List<ResultItem> ris = e.Result as List<ResultItem>;

            if (ris != null)
            {
                dgData.ItemsSource = ris;
                Result = "Success";
            }

        }

        /// <summary>
        /// Returns the leaf under tvi that best matches tag, or null. Children are browsed on
        /// demand. Leaves are scored against the tag's last segment, and branches against the
        /// segment at the current level. The best child must score below half its segment's length,
        /// using integer division. A branch that passes is searched with level + 1. If none passes,
        /// the branches two levels down are pooled and searched again at the same level. A pending
        /// cancel yields null.
        /// </summary>
        TVItem FindBest(TVItem tvi, string tag)
        {
            if (bwMap.CancellationPending)
            {
                return null;
            }

            BrowseItem(tvi);

            // The start score of 999 is beaten by any real distance. Best begins as tvi itself, so
            // a node with no children falls through to the branch path.
            double score = 999;
            TVItem Best = tvi;

            // Below the tag's last segment, branches are compared with that last segment.
            string Tlevel = tag.Split('.')[Math.Min(level, tag.Split('.').Length - 1)];
            // For tag "Line1.Pump.Speed" at level 1, Tlevel is "Pump" and Tlast is "Speed". At
            // level 5, Tlevel is clamped to "Speed".
            string Tlast = tag.Split('.').Last();

            foreach (TVItem t in tvi.Items)
            {
                if (bwMap.CancellationPending)
                {
                    break;
                }

                int sc;

                if (t.isItem)
                {
                    string TI = t.PLCTag.Split('.').Last();

                    // A leaf whose last segment equals the tag's last segment ends the scan at
                    // once.
                    if (TI == Tlast)
                    {
                        score = 0;
                        Best = t;
                        break;
                    }

                    // With this argument order, a leaf named "Spe" scores 0 against "Speed",
                    // because the tag segment starts with it.
                    sc = CheckMatch(TI, Tlast);
                }
                else
                {
                    if (t.PLCTag == Tlevel)
                    {
                        score = 0;
                        Best = t;
                        break;
                    }
                    sc = CheckMatch(t.PLCTag, Tlevel);
                }

                // The comparison is strict, so on a tie the earlier child keeps the place.
                if (sc < score)
                {
                    score = sc;
                    Best = t;

                    if (score == 0)
                    {
                        break;
                    }
                }

            }
            // The acceptance threshold is the length of the segment the best child was compared with.
            int tflen = Best.isItem ? Tlast.Length : Tlevel.Length;
            // Example: Tlevel "Pump" has length 4, so tflen / 2 is 2 and a branch scoring 0 or 1
            // is accepted. For a 3-letter segment only 0 passes.
            if (!Best.isItem)
            {
                if (score < tflen / 2)
                {
                    level++;
                    return FindBest(Best, tag);
                }
                else
                {
                    // Fallback: branches one level deeper are gathered into an unnamed node
                    // without raising level, so the same tag segment is tried against them. Leaves
                    // at that depth are left out.
                    TVItem t = new TVItem();
                    foreach (TVItem tt in tvi.Items.Where(i => !i.isItem))
                    {
                        BrowseItem(tt);

                        foreach (TVItem ttt in tt.Items.Where(i => !i.isItem))
                        {
                            t.Items.Add(ttt);
                        }
                    }
                    // With no branch left below, the tag has no match.
                    if (t.Items.Count == 0)
                    {
                        return null;
                    }
                    return FindBest(t, tag);
                }
            }
            else
            {
                // Leaves use the same threshold. A leaf that fails it makes the whole search
                // return null rather than trying other leaves.
                if (score < tflen / 2)
                {
                    return Best;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Only branches with no children yet are browsed. A branch that is empty on the server is
        /// browsed again on every call.
        /// </summary>
        private void BrowseItem(TVItem tvi)
        {
            if (!tvi.isItem && tvi.Items.Count == 0)
            {
                OPCRead.opcRead.BrowseItems(tvi);
            }
        }

        /// <summary>
        /// Returns 0 when tag starts with Branch, after commas in Branch become dots. Otherwise it
        /// returns the Levenshtein distance with unit costs for insert, delete and substitute. For
        /// example, "Pmp" against "Pump" is not a prefix, and one insertion gives 1.
        /// </summary>
        private int CheckMatch(string Branch, string tag)
        {
            Branch = Branch.Replace(',', '.');

            if (tag.StartsWith(Branch))
            {
                return 0;
            }

            int n = Branch.Length;
            int m = tag.Length;
            // dist[i, j] holds the distance between the first i characters of Branch and the first
            // j characters of tag.
            int[,] dist = new int[n + 1, m + 1];
            if (n == 0)
            {
                return m;
            }
            if (m == 0)
            {
                return n;
            }

            // These loops fill the borders: matching against an empty prefix costs one edit per
            // character.
            for (int i = 0; i <= n; dist[i, 0] = i++)
            {
            }

            for (int j = 0; j <= m; dist[0, j] = j++)
            {
            }

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    int cost = (tag[j - 1] == Branch[i - 1]) ? 0 : 1;

                    dist[i, j] = Math.Min(
                        Math.Min(dist[i - 1, j] + 1, dist[i, j - 1] + 1),
                        dist[i - 1, j - 1] + cost
                    );
                }
            }
            return dist[n, m];
        }

        private int FindBesta(TVItem best, string Tag)
        {
            int score = 9999;
            foreach (TVItem tvi in best.Items)
            {
                if (bwMap.CancellationPending)
                {
                    break;
                }

                int sc = CheckMatch(best.PLCTag, Tag);

                if (sc < score)
                {
                    score = sc;
                    best = tvi;

                    if (score == 0)
                    {
                        break;
                    }
                }
            }
            return score;
        }

        /// <summary>
        /// Requests cancel, which the loops pick up at their next check. Close then goes through
        /// OnClosing, which only hides the window.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            bwMap.CancelAsync();
            Close();
        }

        /// <summary>
        /// Closing is cancelled and the window hidden, so the same instance and its worker can be
        /// shown and used for another Remap. Focus then returns to the owner.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
            
            Owner?.Focus();
        }

        /// <summary>
        /// Segment index into the tag for FindBest. The tag loop resets it and each descent into a
        /// matched branch raises it.
        /// </summary>
        private int level = 0;
    }
}
