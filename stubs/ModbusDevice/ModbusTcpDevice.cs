// Stand-in for a Modbus TCP device (a PLC or I/O unit): a server on 127.0.0.1 holding coils,
// discrete inputs, input and holding registers in memory, keyed by protocol (0-based) address. It
// answers functions 1-4; an address it doesn't hold gets exception 02 (illegal data address).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ModbusDevice
{
    public class ModbusTcpDevice : IDisposable
    {
        public readonly ConcurrentDictionary<int, bool> Coils = new ConcurrentDictionary<int, bool>();
        public readonly ConcurrentDictionary<int, bool> DiscreteInputs = new ConcurrentDictionary<int, bool>();
        public readonly ConcurrentDictionary<int, ushort> InputRegisters = new ConcurrentDictionary<int, ushort>();
        public readonly ConcurrentDictionary<int, ushort> HoldingRegisters = new ConcurrentDictionary<int, ushort>();
        public readonly int Port;
        readonly TcpListener listener;

        /// <summary>Listens on a free loopback port (see Port).</summary>
        public ModbusTcpDevice()
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        async Task Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (BinaryReader reader = new BinaryReader(client.GetStream()))
            {
                try
                {
                    while (true)
                    {
                        byte[] header = reader.ReadBytes(7);
                        byte[] pdu = reader.ReadBytes((header[4] << 8 | header[5]) - 1);
                        byte[] reply = Answer(pdu);
                        byte[] frame = header.Take(4).Concat(new[] { (byte)((reply.Length + 1) >> 8), (byte)(reply.Length + 1), header[6] }).Concat(reply).ToArray();
                        client.GetStream().Write(frame, 0, frame.Length);
                    }
                }
                catch (Exception) { }
            }
        }

        byte[] Answer(byte[] pdu)
        {
            byte function = pdu[0];
            int start = pdu[1] << 8 | pdu[2], count = pdu[3] << 8 | pdu[4];
            if (function < 1 || function > 4) return new byte[] { (byte)(function | 0x80), 1 };
            bool bits = function <= 2;
            // This stub reads any quantity of bits or registers. The Modbus standard accepts 1 to
            // 2000 bits or 1 to 125 registers and answers any other quantity, zero included, with
            // exception 03 (illegal data value).
            byte[] data = new byte[bits ? (count + 7) / 8 : count * 2];
            for (int i = 0; i < count; i++)
            {
                if (bits)
                {
                    if (!(function == 1 ? Coils : DiscreteInputs).TryGetValue(start + i, out bool bit)) return new byte[] { (byte)(function | 0x80), 2 };
                    if (bit) data[i / 8] |= (byte)(1 << (i % 8));
                }
                else
                {
                    if (!(function == 3 ? HoldingRegisters : InputRegisters).TryGetValue(start + i, out ushort value)) return new byte[] { (byte)(function | 0x80), 2 };
                    data[2 * i] = (byte)(value >> 8);
                    data[2 * i + 1] = (byte)value;
                }
            }
            return new[] { function, (byte)data.Length }.Concat(data).ToArray();
        }

        public void Dispose() => listener.Stop();
    }
}
