// Stands in for OPCDA.NET's groups (OPC DA groups over COM): SyncIOGroup for polled reads and
// writes, RefreshGroup for data-change callbacks, and OpcGroup, the group object (OpcGrp) both
// read through. Their items are items of the connected InMemoryServer.
using OPCDA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace OPCDA.NET
{
    public class ItemInfo
    {
        public int HandleServer;
    }

    public class ItemDef
    {
        public ItemInfo OpcIInfo;
        internal string ItemID;
        internal int HandleClient;
        internal long Sent = -1;
    }

    public class DataChangeEventArgs : EventArgs
    {
        public OPCItemState[] sts;
    }

    public delegate void DataChangeEventHandler(object sender, DataChangeEventArgs e);

    public class OpcGroup
    {
        readonly OpcServer srv;
        readonly List<ItemDef> items = new List<ItemDef>();
        int handles = 0;

        internal OpcGroup(OpcServer srv)
        {
            this.srv = srv;
        }

        /// <summary>
        /// 0 on success; an item the server doesn't hold gives OPC_E_UNKNOWNITEMID. Until
        /// SetClientHandles, an item's client handle is its position in the group.
        /// </summary>
        internal int Add(string itemID)
        {
            if (!srv.Server.Holds(itemID))
            {
                return HRESULTS.OPC_E_UNKNOWNITEMID;
            }
            lock (items)
            {
                items.Add(new ItemDef { ItemID = itemID, HandleClient = items.Count, OpcIInfo = new ItemInfo { HandleServer = ++handles } });
            }
            return 0;
        }

        internal int Remove(string itemID)
        {
            lock (items)
            {
                return items.RemoveAll(d => d.ItemID == itemID) > 0 ? 0 : HRESULTS.OPC_E_UNKNOWNITEMID;
            }
        }

        /// <summary>
        /// The items in the order they were added.
        /// </summary>
        internal ItemDef[] Items()
        {
            lock (items)
            {
                return items.ToArray();
            }
        }

        ItemDef Find(int handleServer)
        {
            lock (items)
            {
                return items.FirstOrDefault(d => d.OpcIInfo.HandleServer == handleServer);
            }
        }

        public int SetClientHandles(int[] handlesServer, int[] handlesClient, out int[] errors)
        {
            errors = new int[handlesServer.Length];
            for (int i = 0; i < handlesServer.Length; i++)
            {
                ItemDef d = Find(handlesServer[i]);
                if (d == null)
                {
                    errors[i] = HRESULTS.OPC_E_INVALIDHANDLE;
                }
                else
                {
                    d.HandleClient = handlesClient[i];
                }
            }
            return errors.Any(e => e != 0) ? HRESULTS.S_FALSE : 0;
        }

        /// <summary>
        /// Reads the server's present values: the in-memory server is its own device, so every
        /// source reads the same.
        /// </summary>
        public int Read(OPCDATASOURCE source, int[] handlesServer, out OPCItemState[] values)
        {
            InMemoryServer s = srv.Server;
            values = handlesServer.Select(h => Find(h) is ItemDef d ? s.State(d, false) : new OPCItemState { Error = HRESULTS.OPC_E_INVALIDHANDLE }).ToArray();
            return values.Any(v => v.Error != 0) ? HRESULTS.S_FALSE : 0;
        }

        internal int Write(string itemID, object value)
        {
            lock (items)
            {
                if (!items.Any(d => d.ItemID == itemID))
                {
                    return HRESULTS.OPC_E_UNKNOWNITEMID;
                }
            }
            return srv.Server.Write(itemID, value);
        }

        /// <summary>
        /// The states of the items changed since they were last sent; none while not connected.
        /// </summary>
        internal OPCItemState[] Changes()
        {
            InMemoryServer s = srv.Sim;
            return s == null ? new OPCItemState[0] : Items().Select(d => s.State(d, true)).Where(st => st != null).ToArray();
        }
    }

    public abstract class GroupBase
    {
        public OpcGroup OpcGrp { get; }

        protected GroupBase(OpcServer srv)
        {
            OpcGrp = new OpcGroup(srv);
        }

        public int Add(string itemID) => OpcGrp.Add(itemID);

        public ItemDef[] GetItemsInGroup() => OpcGrp.Items();
    }

    public class SyncIOGroup : GroupBase
    {
        public SyncIOGroup(OpcServer srv) : base(srv)
        {
        }

        public int Remove(string itemID) => OpcGrp.Remove(itemID);

        /// <summary>
        /// Writes an item of the group to the server; 0 on success.
        /// </summary>
        public int Write(string itemID, object value) => OpcGrp.Write(itemID, value);
    }

    /// <summary>
    /// Every UpdateRate milliseconds the items changed since the last callback (all of them the
    /// first time) are sent to the data-change handler, on a timer thread.
    /// </summary>
    public class RefreshGroup : GroupBase, IDisposable
    {
        readonly DataChangeEventHandler handler;
        readonly Timer timer;
        int updateRate = 1000;

        public RefreshGroup(OpcServer srv, DataChangeEventHandler handler) : base(srv)
        {
            this.handler = handler;
            timer = new Timer(Tick, null, updateRate, updateRate);
        }

        public int UpdateRate
        {
            get => updateRate;
            set
            {
                updateRate = value;
                timer.Change(value, value);
            }
        }

        void Tick(object state)
        {
            if (!Monitor.TryEnter(timer))
            {
                return;
            }
            try
            {
                OPCItemState[] sts = OpcGrp.Changes();
                if (sts.Length > 0)
                {
                    handler(this, new DataChangeEventArgs { sts = sts });
                }
            }
            finally
            {
                Monitor.Exit(timer);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
