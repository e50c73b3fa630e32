using ModbusDevice;
using System.Net;
using System.Net.Sockets;
using TCPModbus;
using Xunit;

public class ModbusTests
{
    static ModbusItem Item(TCPModbus.TCPModbus modbus, enumModbusType type, int address, enumModFormat format = enumModFormat.Decimal, enumModSwap swap = enumModSwap.ByteWord)
    {
        var item = new ModbusItem { ModbusType = type, Address = address, ModSwap = swap };
        item.ModFormat = format;
        modbus.Items.Add(item);
        return item;
    }

    static TCPModbus.TCPModbus Client(ModbusTcpDevice device)
    {
        var modbus = new TCPModbus.TCPModbus { ModbusIPAddress = "127.0.0.1", ModbusPort = device.Port };
        // Connect must come before any Read.
        modbus.Connect();
        return modbus;
    }

    [Fact]
    public void ReadsEachAreaFormatAndSwap()
    {
        using (var device = new ModbusTcpDevice())
        {
            // 12.5f is 0x41480000; items are 1-based, the device's addresses 0-based. The two holding
            // register items share one block read.
            device.HoldingRegisters[0] = 0x4148; device.HoldingRegisters[1] = 0;
            device.HoldingRegisters[2] = 0x0102; device.HoldingRegisters[3] = 0x0304;
            // 0xFB2E read as a signed 16-bit Decimal is 64302 - 65536 = -1234.
            device.InputRegisters[4] = 0xFB2E;
            // Coil item 7 reads index 6, the same 1-based to 0-based shift as for registers.
            device.Coils[6] = true;
            // Index 0 is false, so a missing offset would show as 0 instead of 1.
            device.DiscreteInputs[0] = false; device.DiscreteInputs[1] = true;
            var modbus = Client(device);
            var items = new[]
            {
                Item(modbus, enumModbusType.HoldingRegister, 1, enumModFormat.Float),
                // Word swap: registers a,b c,d give bytes c,d,a,b, taken low byte first.
                Item(modbus, enumModbusType.HoldingRegister, 3, enumModFormat.Int32, enumModSwap.Word),
                // No swap keeps a,b,c,d; Byte swaps within each word: b,a,d,c.
                Item(modbus, enumModbusType.HoldingRegister, 3, enumModFormat.Int32, enumModSwap.None),
                Item(modbus, enumModbusType.HoldingRegister, 3, enumModFormat.Int32, enumModSwap.Byte),
                // One register: Byte swaps its two bytes (as ByteWord does), Word leaves them (as None).
                Item(modbus, enumModbusType.HoldingRegister, 3, enumModFormat.Decimal, enumModSwap.Byte),
                Item(modbus, enumModbusType.HoldingRegister, 3, enumModFormat.Decimal, enumModSwap.Word),
                Item(modbus, enumModbusType.InputRegister, 5),
                Item(modbus, enumModbusType.Coil, 7),
                Item(modbus, enumModbusType.DiscreteInput, 2),
            };
            Assert.True(modbus.Read());
            Assert.Equal(new double[] { 12.5, 0x02010403, 0x04030201, 0x03040102, 0x0102, 0x0201, -1234, 1, 1 }, System.Array.ConvertAll(items, t => t.Data));
            Assert.DoesNotContain(items, t => t.Faulted);
        }
    }

    [Fact]
    public void AddressNotHeldFaultsUntilMovedToOneHeld()
    {
        using (var device = new ModbusTcpDevice())
        {
            device.HoldingRegisters[1] = 7;
            var modbus = Client(device);
            // The device holds nothing at address 500, so the read fails and the item faults.
            var item = Item(modbus, enumModbusType.HoldingRegister, 500);
            // Read reports false when an item faults.
            Assert.False(modbus.Read());
            Assert.True(item.Faulted);
            // Changing Address alone is enough; the next Read uses it on the same connection.
            item.Address = 2;
            Assert.True(modbus.Read());
            Assert.Equal((false, 7.0), (item.Faulted, item.Data));
        }
    }

    [Fact]
    public void ConnectWhereNothingListensLeavesDisconnected()
    {
        // Binding port 0 picks a free port; stopping the listener leaves nothing listening there,
        // so a connect is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var modbus = new TCPModbus.TCPModbus { ModbusIPAddress = "127.0.0.1", ModbusPort = port };
        // A failed Connect throws rather than returning quietly.
        Assert.ThrowsAny<SocketException>(() => modbus.Connect());
        Assert.False(modbus.Connected);
    }
}
