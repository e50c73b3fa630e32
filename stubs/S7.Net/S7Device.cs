// Stand-in for a Siemens S7 PLC (a device) at one address: the device side of the S7.Net
// stand-in. Its M area and data blocks are byte arrays, big-endian as in the PLC; a test or a try
// writes them, Plc reads them.
using S7.Net.Types;
using System;
using System.Collections.Generic;

namespace S7.Net
{
    public class S7Device
    {
        static readonly Dictionary<string, S7Device> devices = new Dictionary<string, S7Device>();

        /// <summary>The PLC at an address, made when first asked for.</summary>
        public static S7Device At(string ip)
        {
            lock (devices)
            {
                if (!devices.TryGetValue(ip, out S7Device d)) devices[ip] = d = new S7Device();
                return d;
            }
        }

        internal static S7Device Find(string ip) { lock (devices) return ip != null && devices.TryGetValue(ip, out S7Device d) ? d : null; }

        readonly Dictionary<string, byte[]> areas = new Dictionary<string, byte[]>();

        /// <summary>
        /// Stores a value at an address such as M0.0, MB1, MW4, MD2, DB1.DBX0.0, DB1.DBB1,
        /// DB1.DBW0 or DB1.DBD4. A float goes into a double word as its IEEE bits.
        /// </summary>
        public void Write(string address, object value)
        {
            lock (this)
            {
                Parse(address, out string area, out char size, out int start, out int bit);
                int length = start + Length(size);
                if (!areas.TryGetValue(area, out byte[] bytes) || bytes.Length < length)
                {
                    Array.Resize(ref bytes, length);
                    areas[area] = bytes;
                }
                uint raw = value is float f ? BitConverter.ToUInt32(BitConverter.GetBytes(f), 0) : Convert.ToUInt32(value);
                if (size == 'X') bytes[start] = (byte)(raw != 0 ? bytes[start] | 1 << bit : bytes[start] & ~(1 << bit));
                else if (size == 'B') bytes[start] = (byte)raw;
                else if (size == 'W') Array.Copy(Word.ToByteArray((ushort)raw), 0, bytes, start, 2);
                else Array.Copy(DWord.ToByteArray(raw), 0, bytes, start, 4);
            }
        }

        internal object Read(string address)
        {
            lock (this)
            {
                Parse(address, out string area, out char size, out int start, out int bit);
                if (!areas.TryGetValue(area, out byte[] bytes) || bytes.Length < start + Length(size))
                    throw new InvalidOperationException("Address out of range: " + address);
                byte[] data = new byte[Length(size)];
                Array.Copy(bytes, start, data, 0, data.Length);
                if (size == 'X') return (data[0] >> bit & 1) == 1;
                if (size == 'B') return data[0];
                if (size == 'W') return Word.FromByteArray(data);
                return DWord.FromByteArray(data);
            }
        }

        static int Length(char size) => size == 'W' ? 2 : size == 'D' ? 4 : 1;

        // "M0.0" / "MB1" / "MW4" / "MD2" or "DB1.DBX0.0" / "DB1.DBB1" / "DB1.DBW0" / "DB1.DBD4".
        static void Parse(string address, out string area, out char size, out int start, out int bit)
        {
            string a = address.ToUpper(), rest;
            if (a.StartsWith("DB") && a.Contains(".DB"))
            {
                area = a.Substring(0, a.IndexOf('.'));
                rest = a.Substring(area.Length + 3);
            }
            else if (a.StartsWith("M"))
            {
                area = "M";
                rest = char.IsDigit(a, 1) ? "X" + a.Substring(1) : a.Substring(1);
            }
            else throw new ArgumentException("Unknown address: " + address);
            size = rest[0];
            string[] parts = rest.Substring(1).Split('.');
            if ("XBWD".IndexOf(size) < 0 || parts.Length != (size == 'X' ? 2 : 1)) throw new ArgumentException("Unknown address: " + address);
            start = int.Parse(parts[0]);
            bit = size == 'X' ? int.Parse(parts[1]) : 0;
        }
    }
}
