using PLCReadLib.Data;
using PLCReadLib.Drivers;
using S7.Net;
using System.Collections.Generic;
using Xunit;

public class S7Tests
{
    [Fact]
    public void ReadsEachFormatFromThePlcAndReportsAMissingAddress()
    {
        S7Device plc = S7Device.At("127.0.0.21");
        plc.Write("M0.1", true);
        plc.Write("DB1.DBW0", (ushort)0xFB2E);
        // 0xFFFEEE90 as a signed 32-bit Dint is -70000.
        plc.Write("DB1.DBD4", 0xFFFEEE90u);
        plc.Write("MD2", 2.5f);
        // Timer divides by a thousand: 2500 reads as 2.5.
        plc.Write("DB1.DBD8", 2500u);
        var s7 = new S7Driver { IPAddress = "127.0.0.21" };
        var values = new Dictionary<string, double>();
        var errors = new List<string>();
        s7.DataReceived += (s, tag, value) => values[tag] = value;
        s7.ErrorEvent += (tag, fault, details) => errors.Add(tag + " " + fault);
        s7.Subscribe("M0.1", enumFormat.Bool);
        s7.Subscribe("DB1.DBW0", enumFormat.Int);
        s7.Subscribe("DB1.DBD4", enumFormat.Dint);
        s7.Subscribe("MD2", enumFormat.Real);
        s7.Subscribe("DB1.DBD8", enumFormat.Timer);
        // DB9 is never written, so this read fails with "Read Error".
        s7.Subscribe("DB9.DBW0", enumFormat.Int);
        s7.Start();
        s7.ReadAsync();
        Assert.Equal(new Dictionary<string, double> { ["M0.1"] = 1, ["DB1.DBW0"] = -1234, ["DB1.DBD4"] = -70000, ["MD2"] = 2.5, ["DB1.DBD8"] = 2.5 }, values);
        Assert.Equal(new[] { "DB9.DBW0 Read Error" }, errors);

        // A failed read does not stop the item: once the PLC holds the address it is read.
        plc.Write("DB9.DBW0", (ushort)5);
        s7.ReadAsync();
        Assert.Equal(5, values["DB9.DBW0"]);
    }

    [Fact]
    public void StartWithNoPlcRaisesError()
    {
        // No S7Device is set up at this address, so Start fails with "S7 PLC Start Error".
        var s7 = new S7Driver { IPAddress = "127.0.0.22" };
        var errors = new List<string>();
        s7.ErrorEvent += (tag, fault, details) => errors.Add(tag + " " + fault);
        s7.Start();
        Assert.Equal(new[] { "S7 PLC Start Error" }, errors);
    }
}
