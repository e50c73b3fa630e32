using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using WPFTools.Tools;

namespace TCPModbus
{
    /// <summary>
    /// Modbus TCP client for one device. Read polls Items in block reads, one function per data
    /// area. Item addresses are 1-based: Address n is protocol address n - 1.
    /// </summary>
    public class TCPModbus : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        IPAddress _IPAddress = IPAddress.Parse("192.168.1.3");
        public string ModbusIPAddress
        {
            get => _IPAddress.ToString();
            set
            {
                if (!string.IsNullOrEmpty(value) && _IPAddress.ToString() != value)
                {
                    if (IPAddress.TryParse(value, out IPAddress newIPaddress))
                    {
                        _IPAddress = newIPaddress;
                        RegistryTools.SetFavIP(ModbusIPAddress, "TCPModbus");
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ModbusIPAddress)));
                    }
                }
            }
        }

        byte _ModbusAddress = 1;
        /// <summary>The unit id sent with every request.</summary>
        public byte ModbusAddress { get => _ModbusAddress; set { _ModbusAddress = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ModbusAddress))); } }

        int _ModbusPort = 502;
        public int ModbusPort { get => _ModbusPort; set { _ModbusPort = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ModbusPort))); } }

        public bool Connected => client != null && client.Connected;

        public ObservableCollection<ModbusItem> Items = new ObservableCollection<ModbusItem>();

        static int setupChanges;
        /// <summary>
        /// Raised by ModbusItem when an address, type or format changes, and here when Items
        /// changes. Each raise is counted, so every client rebuilds its block reads at its next Read.
        /// </summary>
        public static bool SetupChange
        {
            get => setupChanges != 0;
            set { if (value) setupChanges++; }
        }
        #endregion Properties

        TcpClient client;
        ushort transaction;
        int setupBuilt = -1;
        List<BlockRead> reads = new List<BlockRead>();

        /// <summary>One block read of a data area and the items it fills.</summary>
        class BlockRead
        {
            public enumModbusType Type;
            public ReadItem Block;
            public List<ModbusItem> Items = new List<ModbusItem>();
        }

        public TCPModbus()
        {
            ModbusIPAddress = RegistryTools.GetFavIP("TCPModbus");
            Items.CollectionChanged += (s, e) => SetupChange = true;
        }

        public void Connect()
        {
            Disconnect();
            TcpClient tcpClient = new TcpClient { ReceiveTimeout = 1000, SendTimeout = 1000 };
            tcpClient.Connect(ModbusIPAddress, ModbusPort);
            client = tcpClient;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Connected)));
        }

        public void Disconnect()
        {
            client?.Close();
            client = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Connected)));
        }

        /// <summary>
        /// Reads every item once: Data and Time of the items read, Faulted on those whose block
        /// got an exception reply or no answer. A lost connection is closed. False if any item faulted.
        /// </summary>
        public bool Read()
        {
            if (setupBuilt != setupChanges)
            {
                setupBuilt = setupChanges;
                BuildReads();
            }
            bool ok = true;
            foreach (var read in reads)
            {
                byte[] data = null;
                try
                {
                    if (Connected) data = Request(read.Type, read.Block);
                }
                catch (Exception)
                {
                    Disconnect();
                }
                ok &= data != null;
                bool bits = read.Type == enumModbusType.Coil || read.Type == enumModbusType.DiscreteInput;
                foreach (ModbusItem item in read.Items)
                {
                    item.Faulted = data == null;
                    if (data == null) continue;
                    if (bits)
                        item.Data = (data[item.Index / 8] >> (item.Index % 8)) & 1;
                    else
                    {
                        byte[] value = item.Swap(data);
                        if (item.ModFormat == enumModFormat.Float) item.Data = BitConverter.ToSingle(value, 0);
                        else if (item.ModFormat == enumModFormat.Int32) item.Data = BitConverter.ToInt32(value, 0);
                        else item.Data = BitConverter.ToInt16(value, 0);
                    }
                    item.Time = DateTime.Now;
                }
            }
            return ok;
        }

        /// <summary>
        /// Joins the items of each data area whose addresses touch or overlap, in address order, into
        /// blocks of up to 125 registers or 2000 bits, so no block asks for an address no item names.
        /// Index is the item's byte (registers) or bit (coils, inputs) in the reply data.
        /// </summary>
        void BuildReads()
        {
            reads.Clear();
            foreach (var area in Items.ToList().GroupBy(t => t.ModbusType))
            {
                bool bits = area.Key == enumModbusType.Coil || area.Key == enumModbusType.DiscreteInput;
                BlockRead read = null;
                foreach (ModbusItem item in area.OrderBy(t => t.Address))
                {
                    int start = item.Address - 1;
                    int end = start + (bits ? 1 : item.LengthMult);
                    if (read == null || start > read.Block.StartAddress + read.Block.Count || end - read.Block.StartAddress > (bits ? 2000 : 125))
                    {
                        read = new BlockRead { Type = area.Key, Block = new ReadItem { StartAddress = (ushort)start } };
                        reads.Add(read);
                    }
                    read.Block.Count = (ushort)Math.Max(read.Block.Count, end - read.Block.StartAddress);
                    item.Index = (ushort)((start - read.Block.StartAddress) * (bits ? 1 : 2));
                    read.Items.Add(item);
                }
            }
        }

        /// <summary>One request and its reply: the reply's data bytes, or null on an exception reply.</summary>
        byte[] Request(enumModbusType type, ReadItem block)
        {
            byte function = type == enumModbusType.Coil ? (byte)1 : type == enumModbusType.DiscreteInput ? (byte)2 : type == enumModbusType.HoldingRegister ? (byte)3 : (byte)4;
            transaction++;
            byte[] request = { (byte)(transaction >> 8), (byte)transaction, 0, 0, 0, 6, ModbusAddress, function,
                (byte)(block.StartAddress >> 8), (byte)block.StartAddress, (byte)(block.Count >> 8), (byte)block.Count };
            NetworkStream stream = client.GetStream();
            stream.Write(request, 0, request.Length);
            byte[] header = Receive(stream, 6);
            // Unit id, function, then the byte count and data, or the exception code.
            byte[] reply = Receive(stream, header[4] << 8 | header[5]);
            if ((reply[1] & 0x80) != 0) return null;
            return reply.Skip(3).ToArray();
        }

        static byte[] Receive(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int n = 0; n < count; )
            {
                int r = stream.Read(buffer, n, count - n);
                if (r == 0) throw new IOException("Connection closed");
                n += r;
            }
            return buffer;
        }
    }
}
