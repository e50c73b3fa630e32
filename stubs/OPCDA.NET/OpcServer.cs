// Stands in for OPCDA.NET's OpcServer and OpcServerBrowser (an OPC DA client over COM) with the
// types and codes their callers use: here they connect to, browse, read and write the
// InMemoryServer registered under the server's name.
using OPC.Common;
using System;
using System.Linq;

namespace OPCDA
{
    public enum OPCBROWSEDIRECTION { OPC_BROWSE_DOWN = 2, OPC_BROWSE_TO = 3 }

    public enum OPCBROWSETYPE { OPC_BRANCH = 1, OPC_LEAF = 2 }

    public enum OPCACCESSRIGHTS { }

    public enum OPCDATASOURCE { OPC_DS_DEVICE = 2 }

    public class OPCItemState
    {
        public int HandleClient, Error;
        public short Quality;
        public object DataValue;
        /// <summary>
        /// FILETIME, UTC.
        /// </summary>
        public long TimeStamp;
    }
}

namespace OPCDA.NET
{
    public static class HRESULTS
    {
        internal const int S_FALSE = 1;
        internal const int E_INVALIDARG = unchecked((int)0x80070057);
        internal const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        internal const int OPC_E_INVALIDHANDLE = unchecked((int)0xC0040001);
        internal const int OPC_E_BADTYPE = unchecked((int)0xC0040004);
        internal const int OPC_E_UNKNOWNITEMID = unchecked((int)0xC0040007);

        public static bool Succeeded(int hr) => hr >= 0;
    }

    public class ShutdownRequestEventArgs : EventArgs
    {
        public string shutdownReason;
    }

    public delegate void ShutdownRequestEventHandler(object sender, ShutdownRequestEventArgs e);

    public class OpcServerBrowser
    {
        public OpcServerBrowser(Host host)
        {
        }

        /// <summary>
        /// Lists the servers registered on this machine; every one answers both kinds asked for.
        /// </summary>
        public void GetServerList(bool da2, bool da3, out string[] list)
        {
            list = InMemoryServer.Names();
        }
    }

    public class OpcServer
    {
        internal InMemoryServer Sim;
        InMemoryServer.Node position;

        // The in-memory server never stops, so it never asks its clients to let go.
        public event ShutdownRequestEventHandler ShutdownRequested;

        public bool isConnectedDA => Sim != null;

        internal InMemoryServer Server => Sim ?? throw new InvalidOperationException("Not connected to an OPC server");

        /// <summary>
        /// 0 on success; a server name not registered gives REGDB_E_CLASSNOTREG.
        /// </summary>
        public int Connect(Host host, string name)
        {
            InMemoryServer s = InMemoryServer.Find(name);
            if (s == null)
            {
                return HRESULTS.REGDB_E_CLASSNOTREG;
            }
            position = s.Root;
            Sim = s;
            return 0;
        }

        public void Disconnect()
        {
            Sim = null;
        }

        /// <summary>
        /// OPC_BROWSE_TO goes to a dotted branch path from the root ("" is the root);
        /// OPC_BROWSE_DOWN goes into a child branch. An unknown branch leaves the position.
        /// </summary>
        public int ChangeBrowsePosition(OPCBROWSEDIRECTION direction, string name)
        {
            InMemoryServer s = Server;
            lock (s)
            {
                InMemoryServer.Node n = direction == OPCBROWSEDIRECTION.OPC_BROWSE_TO ? s.Root : position;
                foreach (string b in (name ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    n = n.Children.FirstOrDefault(c => !c.isLeaf && c.Name == b);
                    if (n == null)
                    {
                        return HRESULTS.E_INVALIDARG;
                    }
                }
                position = n;
                return 0;
            }
        }

        /// <summary>
        /// The names of the branches or leaves at the browse position. Callers pass no filter,
        /// data type or access rights, so none is applied.
        /// </summary>
        public int BrowseOPCItemIDs(OPCBROWSETYPE type, string filter, Type dataType, OPCACCESSRIGHTS rights, out string[] ids)
        {
            lock (Server)
            {
                ids = position.Children.Where(c => c.isLeaf == (type == OPCBROWSETYPE.OPC_LEAF)).Select(c => c.Name).ToArray();
            }
            return 0;
        }

        /// <summary>
        /// The full item ID of the leaf named at the browse position.
        /// </summary>
        public string GetItemID(string name)
        {
            lock (Server)
            {
                InMemoryServer.Node n = position.Children.FirstOrDefault(c => c.isLeaf && c.Name == name);
                return n?.ItemID ?? throw new ArgumentException("Unknown item: " + name);
            }
        }
    }
}
