// Stand-in for libplctag.DataTypes (part of the libplctag library): the mappers the project names
// and the tag list / structure records that "@tags" and "@udt/<id>" return.
namespace libplctag.DataTypes
{
    public class DintPlcMapper { }
    public class IntPlcMapper { }
    public class RealPlcMapper { }
    public class SintPlcMapper { }
    public class TagInfoPlcMapper { }
    public class UdtInfoPlcMapper { }

    public class TagInfo
    {
        public string Name { get; set; }
        public ushort Type { get; set; }
        public uint[] Dimensions { get; set; } = new uint[3];
    }

    public class UdtFieldInfo
    {
        public string Name { get; set; }
        public ushort Type { get; set; }
        public ushort Metadata { get; set; }
    }

    public class UdtInfo
    {
        public UdtFieldInfo[] Fields { get; set; } = new UdtFieldInfo[0];
    }
}
