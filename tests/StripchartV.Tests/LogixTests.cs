using libplctag;
using libplctag.DataTypes;
using PLCReadLib.Data;
using PLCReadLib.Drivers;
using System.Collections.Generic;
using System.Linq;
using WPFTools.Tools;
using Xunit;

public class LogixTests
{
    /// <summary>
    /// Each test uses its own address so that the in-memory controllers do not share tags.
    /// </summary>
    static Logix Driver(string ip)
    {
        Controller c = Controller.At(ip);
        c.Add("Dint1", 0xC4, 42);
        c.Add("Real1", 0xCA, 2.5f);
        c.Add("Int1", 0xC3, (short)-7);
        c.Add("Bool1", 0xC1, (sbyte)1);
        c.Add("Program:Main", 0x68);
        c.Add("Program:Main.Speed", 0xC4, 5);
        // Flags holds 32-bit words: bit 70 is word 2, bit 6 (70 = 2 × 32 + 6), and 1 << 6 is the
        // 64 set here.
        c.Add("Flags", 0x20D3, new int[] { 0, 0, 64 });
        c.Add("Arr", 0x20C4, new int[3]);
        c.Add("Motor", 0x8005);
        // Metadata 2 makes Temps a two-element array, browsed as Temps[0] and Temps[1].
        c.Udts[5] = new UdtInfo { Fields = new[] { new UdtFieldInfo { Name = "Speed", Type = 0xCA }, new UdtFieldInfo { Name = "Temps", Type = 0xCA, Metadata = 2 } } };
        // Browse must hide these names; they are absent from TopItem.Items.
        foreach (string name in new[] { "Cxn_1", "Task1", "MapLocal" }) c.Add(name, 0xC4, 0);
        return new Logix { PlcType = PlcType.ControlLogix, IPAddress = ip };
    }

    [Fact]
    public void ReadsSubscribedTagsReportsMissingOnesAndRemembersAddress()
    {
        Logix logix = Driver("127.0.0.11");
        var values = new Dictionary<string, double>();
        var errors = new List<string>();
        logix.DataReceived += (s, tag, value) => values[tag] = value;
        logix.ErrorEvent += (tag, fault, details) => errors.Add(tag + " " + fault);

        Assert.True(logix.Subscribe("Dint1", enumFormat.Dint));
        Assert.True(logix.Subscribe("Real1", enumFormat.Real));
        Assert.True(logix.Subscribe("Int1", enumFormat.Int));
        Assert.True(logix.Subscribe("Bool1", enumFormat.Bool));
        Assert.True(logix.Subscribe("Flags[70]", enumFormat.BoolArray));
        // A missing tag returns false and raises one ErrorEvent with fault "Logix Subscribe".
        Assert.False(logix.Subscribe("Missing", enumFormat.Dint));
        // The asserts follow directly, so every handler has run by the time this returns.
        logix.ReadAsync();

        Assert.Equal(new Dictionary<string, double> { ["Dint1"] = 42, ["Real1"] = 2.5, ["Int1"] = -7, ["Bool1"] = 1, ["Flags[70]"] = 1 }, values);
        Assert.Equal(42, logix.ReadSync("Dint1"));
        Assert.Equal(new[] { "Missing Logix Subscribe" }, errors);

        // A tag removed from the controller after it was subscribed fails on the next read.
        Controller.At("127.0.0.11").Remove("Real1");
        logix.ReadAsync();
        Assert.Equal(new[] { "Missing Logix Subscribe", "Real1 Logix Read" }, errors);
        // A subscribe stores the address as the favourite Logix IP.
        Assert.Equal("127.0.0.11", RegistryTools.GetFavIP("Logix"));
    }

    [Fact]
    public void WritingABoolArrayBitKeepsTheOtherBitsOfItsWord()
    {
        Driver("127.0.0.14");
        var bit = new ReadItem("Flags[65]", enumFormat.BoolArray);
        bit.Subscribe("127.0.0.14", "1,0", PlcType.ControlLogix);
        bit.Write(1);
        var word = new ReadItem("Flags[2]", enumFormat.Dint);
        word.Subscribe("127.0.0.14", "1,0", PlcType.ControlLogix);
        word.ReadSync();
        // Bit 65 is word 2, bit 1: setting it gives 64 + 2, and clearing it leaves the 64 already
        // there.
        Assert.Equal(64 + 2, word.Value);
        bit.Write(0);
        word.ReadSync();
        Assert.Equal(64, word.Value);
    }

    [Fact]
    public void CheckItemsSubscribesNewTagsAndDropsOldOnes()
    {
        Logix logix = Driver("127.0.0.12");
        logix.Subscribe("Dint1", enumFormat.Dint);
        logix.Subscribe("Real1", enumFormat.Real);
        logix.CheckItems(new List<string> { "Real1", "Flags[2]" }, new List<enumFormat> { enumFormat.Real, enumFormat.BoolArray });
        // Kept tags come first, then new ones; Dint1, no longer listed, is dropped.
        Assert.Equal(new[] { "Real1", "Flags[2]" }, logix.Tags.Select(t => t.Tag));
    }

    [Fact]
    public void BrowseListsTagsArraysAndStructures()
    {
        Logix logix = Driver("127.0.0.13");
        logix.Browse(logix.TopItem);
        // Only scalars are items; arrays, structures and programs are containers, and all are
        // sorted by name.
        Assert.Equal(new[] { "Arr False", "Bool1 True", "Dint1 True", "Flags False", "Int1 True", "Motor False", "Program:Main False", "Real1 True" }, logix.TopItem.Items.Select(t => t.Label + " " + t.isItem));

        var arr = logix.TopItem.Items[0];
        logix.Browse(arr);
        Assert.Equal(new[] { "Arr[0]", "Arr[1]", "Arr[2]" }, arr.Items.Select(t => t.PLCTag));
        // Elements take the element type 0xC4, not the array's 0x20C4.
        Assert.All(arr.Items, t => Assert.Equal(0xC4, t.DataType));

        var motor = logix.TopItem.Items[5];
        logix.Browse(motor);
        Assert.Equal(new[] { "Motor.Speed", "Motor.Temps" }, motor.Items.Select(t => t.PLCTag));
        Assert.Equal(new[] { "Motor.Temps[0]", "Motor.Temps[1]" }, motor.Items[1].Items.Select(t => t.PLCTag));

        // Program-scope tags keep their program prefix, so they can be read by that path.
        var program = logix.TopItem.Items[6];
        logix.Browse(program);
        Assert.Equal(new[] { "Program:Main.Speed" }, program.Items.Select(t => t.PLCTag));
    }
}
