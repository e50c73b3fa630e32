// Stands in for an OPC DA server itself (the device side of the OPCDA.NET stand-in): an in-memory
// address space of branches and leaf items, registered by server name on this machine. A try or a
// test adds a server and its items' values here (an item's dotted path makes its branches);
// OpcServer and its groups browse, read and write it.
using OPCDA;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OPCDA.NET
{
    public class InMemoryServer
    {
        internal class Node
        {
            public string Name, ItemID;
            public bool isLeaf;
            public readonly List<Node> Children = new List<Node>();
            public object Value;
            public long TimeStamp, Changes;
        }

        static readonly Dictionary<string, InMemoryServer> servers = new Dictionary<string, InMemoryServer>();
        internal readonly Node Root = new Node();
        readonly Dictionary<string, Node> items = new Dictionary<string, Node>();

        /// <summary>
        /// Registers a new, empty server under name, replacing any server of that name.
        /// </summary>
        public static InMemoryServer Add(string name)
        {
            lock (servers)
            {
                return servers[name] = new InMemoryServer();
            }
        }

        internal static InMemoryServer Find(string name)
        {
            lock (servers)
            {
                return servers.TryGetValue(name ?? "", out InMemoryServer s) ? s : null;
            }
        }

        internal static string[] Names()
        {
            lock (servers)
            {
                return servers.Keys.ToArray();
            }
        }

        Node Branch(IEnumerable<string> path)
        {
            Node n = Root;
            foreach (string s in path)
            {
                Node c = n.Children.FirstOrDefault(k => !k.isLeaf && k.Name == s);
                if (c == null)
                {
                    n.Children.Add(c = new Node { Name = s });
                }
                n = c;
            }
            return n;
        }

        /// <summary>
        /// Sets a leaf item's value; an item ID the server does not hold yet is added as a leaf
        /// under the branches its dotted path names ("Area1.Line2.Speed").
        /// </summary>
        public void SetValue(string itemID, object value)
        {
            lock (this)
            {
                if (!items.TryGetValue(itemID, out Node n))
                {
                    string[] path = itemID.Split('.');
                    Branch(path.Take(path.Length - 1)).Children.Add(n = new Node { Name = path.Last(), ItemID = itemID, isLeaf = true });
                    items[itemID] = n;
                }
                n.Value = value;
                n.TimeStamp = DateTime.UtcNow.ToFileTimeUtc();
                n.Changes++;
            }
        }

        internal bool Holds(string itemID)
        {
            lock (this)
            {
                return items.ContainsKey(itemID);
            }
        }

        /// <summary>
        /// A written value takes the type the item already holds, as a server coerces to the
        /// item's canonical type.
        /// </summary>
        internal int Write(string itemID, object value)
        {
            lock (this)
            {
                if (!items.TryGetValue(itemID, out Node n))
                {
                    return HRESULTS.OPC_E_UNKNOWNITEMID;
                }
                try
                {
                    SetValue(itemID, n.Value == null ? value : Convert.ChangeType(value, n.Value.GetType()));
                }
                catch (Exception)
                {
                    return HRESULTS.OPC_E_BADTYPE;
                }
                return 0;
            }
        }

        /// <summary>
        /// The item's state for d. With onlyChanged, an item unchanged since d's last state
        /// gives null.
        /// </summary>
        internal OPCItemState State(ItemDef d, bool onlyChanged)
        {
            lock (this)
            {
                if (!items.TryGetValue(d.ItemID, out Node n))
                {
                    return new OPCItemState { HandleClient = d.HandleClient, Error = HRESULTS.OPC_E_UNKNOWNITEMID };
                }
                if (onlyChanged && d.Sent == n.Changes)
                {
                    return null;
                }
                d.Sent = n.Changes;
                // 192 is OPC quality Good: the in-memory server always holds its values.
                return new OPCItemState { HandleClient = d.HandleClient, DataValue = n.Value, Quality = 192, TimeStamp = n.TimeStamp };
            }
        }
    }
}
