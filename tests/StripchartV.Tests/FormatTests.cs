using PLCReadLib.Data;
using Xunit;

public class FormatTests
{
    [Fact]
    public void BrowseCodesMapToFormats()
    {
        // Each code pairs with the format at the same index; 0xC2 also gives Real.
        ushort[] codes = { 0xC1, 0xC3, 0xC4, 0xCA, 0x75, 0x20D3, 0xC2 };
        enumFormat[] formats = { enumFormat.Bool, enumFormat.Int, enumFormat.Dint, enumFormat.Real, enumFormat.Timer, enumFormat.BoolArray, enumFormat.Real };
        for (int i = 0; i < codes.Length; i++) Assert.Equal(formats[i], Format.GetFormat(codes[i]));
    }

    [Fact]
    public void PccAddressesMapToFormats()
    {
        // PLC-5 and SLC 500 must agree on every address; an unknown file letter gives Null.
        string[] tags = { "F8:0", "N7:3", "B3:0/1", "T4:0.ACC", "C5:0.DN", "X1:0" };
        enumFormat[] formats = { enumFormat.Real, enumFormat.Int, enumFormat.Bool, enumFormat.Int, enumFormat.Bool, enumFormat.Null };
        for (int i = 0; i < tags.Length; i++)
        {
            Assert.Equal(formats[i], PLC5.plc5.GetFormat(tags[i]));
            Assert.Equal(formats[i], SLC500.slc500.GetFormat(tags[i]));
        }
    }
}
