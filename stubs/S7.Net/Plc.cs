// Stand-in for S7.Net (the Siemens S7 library): Plc, CpuType and Conversion as the project calls
// them, over the in-memory S7Device at the Plc's address. No network connection is made.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace S7.Net
{
    public enum CpuType { S7200 = 0, Logo0BA8 = 1, S7200Smart = 2, S7300 = 10, S7400 = 20, S71200 = 30, S71500 = 40 }

    public class Plc
    {
        readonly string ip;
        S7Device device;

        public Plc(CpuType cpu, string ip, short rack, short slot) => this.ip = ip;

        public bool IsConnected => device != null;

        // With no PLC at the address the connection is refused.
        public void Open() => device = S7Device.Find(ip) ?? throw new SocketException((int)SocketError.ConnectionRefused);

        public void Close() => device = null;

        /// <summary>Returns bool for a bit, byte for B, ushort for W and uint for D addresses.</summary>
        public object Read(string variable) => (device ?? throw new InvalidOperationException("Not connected")).Read(variable);

        public async Task<object> ReadAsync(string variable) => Read(variable);
    }

    public static class Conversion
    {
        /// <summary>The 32 bits of a double word taken as an IEEE float.</summary>
        public static float ConvertToFloat(uint input) => BitConverter.ToSingle(BitConverter.GetBytes(input), 0);
    }
}
