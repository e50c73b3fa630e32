/*
 * Keeps one shared connection to an OPC DA server and offers browsing, polled reads, change-driven
 * refresh reads and writes to the rest of the program. Callers choose a server through OPCServer,
 * which disconnects first. Connect opens the link with the Host credentials, and Run or RunRefresh
 * build a polled group or a refresh group from a tag list. Each group has a tag list and a server
 * handle list, and client handles are set to each item's position in the group. A returned client
 * handle is then used as an index into Tags or RefTags to name the value. Server browsing, polled
 * reads and batch writes run on BackgroundWorkers and report back through ReadEvent, WriteEvent
 * and OPCErrorEvent. Every error passed to OPCError also disconnects.
 */
using OPC.Common;
using OPC.DataElements;
using OPCDA;
using OPCDA.NET;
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
    /// Reached only through opcRead. The private constructor wires the server shutdown event and
    /// the three workers.
    /// </summary>
    public class OPCRead : INotifyPropertyChanged
    {
        private static readonly OPCRead instance = new OPCRead();

        public OpcServer Srv = new OpcServer();
        /// <summary>
        /// Polled group built by Run. Tags and TagSrvHandles describe its items.
        /// </summary>
        private SyncIOGroup opcGroup;
        /// <summary>
        /// Group that pushes value changes to DataChangedHandler. RefTags and RefTagSrvHandles
        /// describe its items.
        /// </summary>
        private RefreshGroup opcRefGroup;
        /// <summary>
        /// Its Dispatcher carries refresh results back to the UI thread.
        /// </summary>
        public Window RefWindow;

        public List<string> Tags = new List<string>();
        public List<string> RefTags = new List<string>();

        /// <summary>
        /// Server handles in group order. The position of each handle is the client handle the
        /// server receives for that item.
        /// </summary>
        private readonly List<int> TagSrvHandles = new List<int>();
        private readonly List<int> RefTagSrvHandles = new List<int>();

        private bool _Running = false;

        public DataElements.Host Host = new DataElements.Host();
        /// <summary>
        /// The text "null" marks that no server is chosen, and Connect refuses to use it.
        /// </summary>
        public string _OPCServer = "null";
        /// <summary>
        /// An unchanged value returns before anything happens. Otherwise the setter disconnects
        /// before switching, and a null value is stored as "null". A name longer than 5 characters
        /// that is not yet listed is added to Servers, so "Serv1" is not added but "Server1" is.
        /// </summary>
        public string OPCServer
        {
            get => _OPCServer;
            set
            {
                if (_OPCServer == value)
                {
                    return;
                }

                Disconnect();

                if (value == null)
                {
                    value = "null";
                }
                else
                {
                    if ((!Servers.Contains(value)) && (value.Length > 5))
                        {
                            Servers.Add(value);
                    }
                }
      

                _OPCServer = value;

  

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OPCServer"));
            }
        }

        public ObservableCollection<string> Servers { get; set; }

        /// <summary>
        /// The getter reads the live connection state. The setter ignores the assigned value and
        /// only raises change notification, so bindings re-read the getter.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (Srv == null)
                {
                    return false;
                }

                return Srv.isConnectedDA;
            }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Connected"));
            }
        }

        public bool Running
        {
            get => _Running;
            set
            {
                _Running = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Running"));
            }
        }

        public delegate void ReadEventHandler(List<OPCResult> Results);
        public event ReadEventHandler ReadEvent;

        public event EventHandler WriteEvent;

        public delegate void ErrorEventHandler(string Tag, string Fault, string Details);
        public event ErrorEventHandler OPCErrorEvent;

        public event ErrorEventHandler AddItemError;

        /// <summary>
        /// Guards against overlapping reads. Read sets it, and both read completion and Disconnect
        /// clear it.
        /// </summary>
        public bool IsReading = false;
        public bool IsWriting = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public static OPCRead opcRead => instance;


        /// <summary>
        /// Name of the last tag the read worker decoded. The completion handler uses it to label a
        /// read error.
        /// </summary>
        private string FaultTag = "";

        private readonly BackgroundWorker bwBrowse = new BackgroundWorker();
        private readonly BackgroundWorker bwRead = new BackgroundWorker();
        private readonly BackgroundWorker bwWrite = new BackgroundWorker();

        private OPCRead()
        {
            Servers = new ObservableCollection<string>();

            Srv.ShutdownRequested += Srv_ShutdownRequested;

            bwBrowse.DoWork += BwBrowse_DoWork;
            bwBrowse.RunWorkerCompleted += BwBrowse_RunWorkerCompleted;

            bwRead.DoWork += BwRead_DoWork;
            bwRead.RunWorkerCompleted += BwRead_RunWorkerCompleted;

            bwWrite.DoWork += BwWrite_DoWork;
            bwWrite.RunWorkerCompleted += BwWrite_RunWorkerCompleted;
        }

        private bool isBrowsing = false;
        /// <summary>
        /// A second call is ignored while a browse runs. Completion clears isBrowsing and resets
        /// Mouse.OverrideCursor.
        /// </summary>
        public void BrowseServers()
        {
            if (isBrowsing || bwBrowse.IsBusy)
            {
                return;
            }
            isBrowsing = true;

            bwBrowse.RunWorkerAsync();
        }

        private void BwBrowse_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The credentials are copied from Host into the library's own Common.Host type for
                // the server list request.
                new OpcServerBrowser(new Common.Host() { Domain = Host.Domain, HostName = Host.HostName, UserName = Host.UserName, Password = Host.Password }).GetServerList(true, false, out string[] list);

                List<string> servers = list.ToList();

                servers.Sort();

                e.Result = servers;
            }
            catch (Exception ex)
            {
                // The exception is returned as the result so completion can tell it apart from a
                // server list.
                e.Result = ex;
            }
        }

        private void BwBrowse_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result.GetType() == typeof(List<string>))
            {
                // The current server is remembered before Clear. Afterwards it is reselected if it
                // is still listed, or the first server is chosen instead, which disconnects if the
                // name changes.
                string server = OPCServer;
                Servers.Clear();

                foreach (string s in e.Result as List<string>)
                {
                    Servers.Add(s);
                }


                if (Servers.Count > 0)
                {
                    if (Servers.Contains(server))
                    {
                        OPCServer = server;
                    }
                    else
                    {
                        OPCServer = Servers[0];
                    }
                }
            }
            else if (e.Result is Exception)
            {
                OPCError("", "OPC Browse Error", ((Exception)e.Result).Message);
            }

            Mouse.OverrideCursor = null;
            isBrowsing = false;
        }

        /// <summary>
        /// Returns true at once if already connected, and otherwise needs a server name. A result
        /// code of 0 from Srv.Connect means success. A failure goes through OPCError, which also
        /// disconnects and clears Tags.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (Srv.isConnectedDA)
                {
                    return true;
                }

                if (OPCServer != null && OPCServer != "null")
                {
                    Common.Host host = new Common.Host();
                    host.Domain = Host.Domain;
                    host.HostName = Host.HostName;
                    host.UserName = Host.UserName;
                    host.Password = Host.Password;

                    int res = Srv.Connect(host, OPCServer);
                    if (res != 0)
                    {
                        OPCError(null, "Failed to connect to OPC Server: '" + OPCServer + "'", "OPC Connect Fail");
                    }
                    else
                    {
                        // Assigning Connected only raises its change notification.
                        Connected = Srv.isConnectedDA;
                    }

                    return (res == 0);
                }
                OPCError(null, "No OPC Server has been selected", "OPC Connect Fail");
                return false;

            }
            catch (Exception ex)
            {
                OPCError("", "Connect Error", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tags is cleared first, and an empty list returns true without connecting. A fresh
        /// SyncIOGroup replaces the old one, so only the given tags end up in the polled group.
        /// </summary>
        public bool Run(List<string> ActiveTags)
        {
            Tags.Clear();

            try
            {
                if (ActiveTags.Count < 1)
                {
                    return true;
                }

                if (!Connected && !Connect())
                {
                    return false;
                }

                opcGroup = null;
                opcGroup = new SyncIOGroup(Srv);

                if (!AddItems(ActiveTags))
                {
                    return false;
                }

                // Clearing IsReading lets the next Read start on the new group.
                IsReading = false;
                Running = true;
            }
            catch (Exception ex)
            {
                OPCError("", "Run Error", ex.Message);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Stores the window whose Dispatcher will receive refresh results. It then builds a new
        /// RefreshGroup with an update rate of 50 and fills RefTags through AddRefItems.
        /// </summary>
        public bool RunRefresh(List<string> ActiveTags, Window RefWindow)
        {
            RefTags.Clear();
            this.RefWindow = RefWindow;

            try
            {
                if (!Connected && !Connect())
                {
                    return false;
                }

                // The previous group stops its callbacks, whose handles would index the new RefTags.
                opcRefGroup?.Dispose();

                opcRefGroup = new RefreshGroup(Srv, DataChangedHandler);

                opcRefGroup.UpdateRate = 50;

                if (!AddRefItems(ActiveTags))
                {
                    return false;
                }
            }

            catch (Exception ex)
            {
                OPCError("", "Run Refresh Error", ex.Message);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Only the refresh group is disposed. The polled group and the connection stay as they
        /// are.
        /// </summary>
        public void Stop()
        {
            opcRefGroup?.Dispose();
        }

        /// <summary>
        /// Moves the browse position to the root, then down through each comma-separated name in
        /// tvi.Branch. It then adds the branches and leaves found there as children. Names starting
        /// with "@" or "#" are skipped. A child's Branch is its parent's Branch plus a comma and
        /// its name, so "Pump" under "Line1" becomes "Line1,Pump". Errors show a message box and
        /// keep any children already added.
        /// </summary>
        public void BrowseItems(TVItem tvi)
        {
            try
            {
                Srv.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_TO, "");
                if (tvi.Branch != "")
                {
                    string[] branches = tvi.Branch.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    for (int k = 0; k < branches.Length; k++)
                    {
                        Srv.ChangeBrowsePosition(OPCBROWSEDIRECTION.OPC_BROWSE_DOWN, branches[k]);
                    }
                }
                Srv.BrowseOPCItemIDs(OPCBROWSETYPE.OPC_BRANCH, "", typeof(void), default(OPCACCESSRIGHTS), out string[] branch);

                foreach (string s in branch.Where(n => !n.StartsWith("@") && !n.StartsWith("#")))
                {
                    TVItem t = new TVItem(s, s, false);
                    tvi.Items.Add(t);

                    if (tvi.Branch != "")
                    {
                        t.Branch = tvi.Branch + ",";
                    }
                    t.Branch += s;
                }

                Srv.BrowseOPCItemIDs(OPCBROWSETYPE.OPC_LEAF, null, typeof(void), default(OPCACCESSRIGHTS), out string[] leaf);

                foreach (string s in leaf.Where(n => !n.StartsWith("@") && !n.StartsWith("#")))
                {
                    // Leaves use the full item id from GetItemID as PLCTag and ItemID. FindBest
                    // splits this id on dots to compare its last segment.
                    TVItem t = new TVItem(Srv.GetItemID(s), Srv.GetItemID(s), true);
                    t.ItemID = t.PLCTag;
                    tvi.Items.Add(t);

                    if (tvi.Branch != "")
                    {
                        t.Branch = tvi.Branch + ",";
                    }
                    t.Branch += s;
                }
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Browse Error");
            }
        }
        /// <summary>
        /// Needs a connection and at least one tag. Tags already in the group are skipped, and a
        /// failing tag raises AddItemError but does not stop the loop. The handle lists are then
        /// rebuilt from every item in the group.
        /// </summary>
        public bool AddItems(List<string> AddTags)
        {
            if (!Connected || (AddTags.Count < 1))
            {
                return false;
            }

            int i = 0;

            try
            {
                foreach (string t in AddTags)
                {
                    if (!Tags.Contains(t))
                    {
                        int res = opcGroup.Add(t);

                        if (res == 0)
                        {
                            Tags.Add(t);
                        }
                        else
                        {
                            AddItemError?.Invoke(t, "OPC AddItem Error", "Tag possibly not found on OPC Server. Result code = " + res.ToString());
                        }
                        i++;
                    }
                }

                // Example: with three items in the group, client handles are 0, 1 and 2, and a
                // read value carrying client handle 1 is labelled Tags[1].
                ItemDef[] items = opcGroup.GetItemsInGroup();

                TagSrvHandles.Clear();
                List<int> ClHandles = new List<int>();

                int h = 0;
                foreach (ItemDef item in items)
                {
                    ClHandles.Add(h);
                    TagSrvHandles.Add(item.OpcIInfo.HandleServer);
                    h++;
                }

                opcGroup.OpcGrp.SetClientHandles(TagSrvHandles.ToArray(), ClHandles.ToArray(), out int[] pErrors);
            }
            catch (Exception ex)
            {
                // i is past the last tag when setting the handles failed.
                OPCError(i < AddTags.Count ? AddTags[i] : "", "Add Items Error", ex.Message);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Same steps as AddItems for the refresh group, but with no connection or empty-list
        /// check. An empty list still rebuilds the refresh handles.
        /// </summary>
        public bool AddRefItems(List<string> AddTags)
        {
            int i = 0;

            try
            {
                foreach (string t in AddTags)
                {
                    if (!RefTags.Contains(t))
                    {
                        int res = opcRefGroup.Add(t);

                        if (res == 0)
                        {
                            RefTags.Add(t);
                        }
                        else
                        {
                            AddItemError?.Invoke(t, "OPC AddRefItems Error", "Tag possibly not found on OPC Server. Result code = " + res.ToString());
                        }
                        i++;
                    }
                }

                ItemDef[] items = opcRefGroup.GetItemsInGroup();

                RefTagSrvHandles.Clear();
                List<int> ClHandles = new List<int>();

                int h = 0;
                foreach (ItemDef item in items)
                {
                    ClHandles.Add(h);
                    RefTagSrvHandles.Add(item.OpcIInfo.HandleServer);
                    h++;
                }

                opcRefGroup.OpcGrp.SetClientHandles(RefTagSrvHandles.ToArray(), ClHandles.ToArray(), out int[] pErrors);
            }
            catch (Exception ex)
            {
                OPCError(i < AddTags.Count ? AddTags[i] : "", "Add Refresh Items Error", ex.Message);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Adds Tag to a group of its own, so the polled group, Tags and TagSrvHandles stay as they
        /// are.
        /// </summary>
        public bool CheckItem(string Tag)
        {
            try
            {
                if (!Connected && !Connect())
                {
                    return false;
                }

                SyncIOGroup group = new SyncIOGroup(Srv);


                return (group.Add(Tag) == 0);
            }
            catch (Exception ex)
            {
                OPCError(Tag, "Check Item Error", ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Brings the polled group in line with NewTags. Missing tags are removed first, then new
        /// ones are added. For example, Tags {A, B} and NewTags {B, C} remove A and add C. Without
        /// a connection both steps do nothing.
        /// </summary>
        public void CheckItems(List<string> NewTags)
        {
            List<string> RemTags = new List<string>();
            foreach (string t in Tags)
            {
                if (!NewTags.Contains(t))
                {
                    RemTags.Add(t);
                }
            }

            RemoveItems(RemTags);

            List<string> AddTags = new List<string>();
            foreach (string t in NewTags)
            {
                if (!Tags.Contains(t))
                {
                    AddTags.Add(t);
                }
            }

            AddItems(AddTags);

        }


        /// <summary>
        /// Removes the tags from the group and from Tags, then renumbers the client handles. After
        /// removing A from {A, B, C}, B becomes handle 0 and C becomes handle 1.
        /// </summary>
        public void RemoveItems(List<string> DelTags)
        {
            if (!Connected || (DelTags.Count < 1))
            {
                return;
            }

            int i = 0;

            try
            {
                foreach (string t in DelTags)
                {
                    if (Tags.Contains(t))
                    {
                        opcGroup.Remove(t);
                        Tags.Remove(t);
                    }

                    i++;
                }


                ItemDef[] items = opcGroup.GetItemsInGroup();
                TagSrvHandles.Clear();
                List<int> ClHandles = new List<int>();

                int h = 0;
                foreach (ItemDef item in items)
                {
                    ClHandles.Add(h);
                    TagSrvHandles.Add(item.OpcIInfo.HandleServer);
                    h++;
                }

                opcGroup.OpcGrp.SetClientHandles(TagSrvHandles.ToArray(), ClHandles.ToArray(), out int[] pErrors);
            }
            catch (Exception ex)
            {
                OPCError(i < DelTags.Count ? DelTags[i] : "", "Remove Items Error", ex.Message);
            }

        }

        public void Read()
        {
            if (IsReading || bwRead.IsBusy)
            {
                return;
            }

            if (Tags.Count < 1)
            {
                return;
            }

            // Set before the worker starts and cleared in BwRead_RunWorkerCompleted or Disconnect.
            IsReading = true;

            // The worker gets the group, handles and tags as they are now, so the UI thread can
            // change them while it reads.
            bwRead.RunWorkerAsync(new object[] { opcGroup, TagSrvHandles.ToArray(), Tags.ToArray() });
        }

        private void BwRead_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                FaultTag = "";
                object[] args = (object[])e.Argument;
                string[] tags = (string[])args[2];
                ((SyncIOGroup)args[0]).OpcGrp.Read(OPCDATASOURCE.OPC_DS_DEVICE, (int[])args[1], out OPCItemState[] opcValues);

                // A null array ends with no result, so completion only clears IsReading.
                if (opcValues == null)
                {
                    return;
                }

                List<OPCResult> results = new List<OPCResult>();

                for (int i = 0; i < opcValues.Length; i++)
                {
                    OPCResult r = new OPCResult();

                    // Items with an error, a null value, or a handle outside tags are dropped, so
                    // results can hold fewer entries than tags.
                    if (opcValues[i].Error == 0)
                    {
                        r.Quality = opcValues[i].Quality;

                        if (opcValues[i].DataValue != null)
                        {
                            r.Value = opcValues[i].DataValue.ToString();
                            // OPC timestamps are UTC FILETIME values and are shown in local time.
                            r.TimeStamp = DateTime.FromFileTimeUtc(opcValues[i].TimeStamp).ToLocalTime();

                            int j = opcValues[i].HandleClient;

                            if (j < tags.Length)
                            {
                                r.Tag = tags[j];
                                FaultTag = r.Tag;

                                results.Add(r);
                            }
                        }
                    }
                }

                e.Result = results;
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }

        }

        private void BwRead_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null)
            {

                // The exact type check accepts only the list built by the worker.
                if (e.Result.GetType() == typeof(List<OPCResult>))
                {
                    ReadEvent?.Invoke(e.Result as List<OPCResult>);
                }
                else if (e.Result is Exception)
                {
                    // The error is labelled with the last tag decoded before the failure, or "" if
                    // none was decoded. Going through OPCError also disconnects.
                    OPCError(FaultTag, "OPC Read Error", ((Exception)e.Result).Message);
                }
            }
            IsReading = false;
        }

        /// <summary>
        /// Builds results the same way as the polled read, but names values from RefTags. Succeeded
        /// accepts any non-negative HRESULT, while the polled read needs exactly 0. The batch is
        /// then posted to RefWindow's Dispatcher so ReadEvent fires on that window's thread.
        /// </summary>
        private void DataChangedHandler(object sender, DataChangeEventArgs e)
        {
            List<OPCResult> results = new List<OPCResult>();

            for (int i = 0; i < e.sts.Length; i++)
            {
                if (HRESULTS.Succeeded(e.sts[i].Error))
                {
                    OPCResult r = new OPCResult
                    {
                        Quality = e.sts[i].Quality
                    };

                    if (e.sts[i].DataValue != null)
                    {
                        r.Value = e.sts[i].DataValue.ToString();
                        r.TimeStamp = DateTime.FromFileTimeUtc(e.sts[i].TimeStamp).ToLocalTime();

                        int j = e.sts[i].HandleClient;
                        if (j < RefTags.Count)
                        {
                            r.Tag = RefTags[j];
                            results.Add(r);
                        }
                    }
                }
            }

            try
            {
                RefWindow.Dispatcher.BeginInvoke(new ReadEventHandler(RefReadCompleted), results);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Timer Callback");
            }
        }

        /// <summary>
        /// Raises the same ReadEvent as polled reads, so listeners receive both kinds of result
        /// through one handler.
        /// </summary>
        private void RefReadCompleted(List<OPCResult> Results)
        {
            ReadEvent?.Invoke(Results);
        }

        /// <summary>
        /// Writes at once on the calling thread through the polled group, and discards the returned
        /// code.
        /// </summary>
        public void Write(string Tag, double Value)
        {
            opcGroup.Write(Tag, Value);
        }

        /// <summary>
        /// Ignored while the write worker is busy. Each WriteObject's result field receives the
        /// code returned by the group's Write.
        /// </summary>
        public void Write(List<WriteObject> WriteObects)
        {
            if (IsWriting || bwWrite.IsBusy)
            {
                return;
            }

            bwWrite.RunWorkerAsync(WriteObects);
        }

        private void BwWrite_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                List<WriteObject> objs = e.Argument as List<WriteObject>;

                foreach (WriteObject o in objs)
                {
                    o.result = opcGroup.Write(o.Tag, o.Value);
                }

                e.Result = objs;

            }
            catch
            {
                e.Result = sender;
            }
        }

        private void BwWrite_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker's result is passed as the sender. After a normal run it is the list of
            // WriteObject with their result codes filled in.
            WriteEvent?.Invoke(e.Result, null);

            IsWriting = false;
        }

        /// <summary>
        /// Every reported error also disconnects. That clears Tags, so Run or CheckItems must be
        /// called again before polling resumes.
        /// </summary>
        public void OPCError(string Tag, string Fault, string Details)
        {
            OPCErrorEvent?.Invoke(Tag, Fault, Details);
            Disconnect();
        }

        /// <summary>
        /// The server's shutdown reason becomes the fault text.
        /// </summary>
        private void Srv_ShutdownRequested(object sender, ShutdownRequestEventArgs e)
        {
            OPCError(null, e.shutdownReason, "Shutdown Request from Server");
            Disconnect();
        }

        /// <summary>
        /// Disconnects only if connected, then clears Tags and resets Connected, IsReading and
        /// Running. RefTags and the handle lists are left as they are.
        /// </summary>
        public void Disconnect()
        {
            if (Srv != null && Srv.isConnectedDA)
            {
                Srv.Disconnect();
            }

            Tags.Clear();

            Connected = false;
            IsReading = false;
            Running = false;
        }
    }
}
