// Stand-in for libplctag (the EtherNet/IP tag library): Tag<Mapper,T>, PlcType, Protocol and
// LibPlcTagException, as the project calls them, reading and writing the in-memory Controller
// at the tag's Gateway. No network connection is made.
using System;
using System.Threading.Tasks;

namespace libplctag
{
    public enum PlcType { ControlLogix, Plc5, Slc500, Micro800 }

    public enum Protocol { ab_eip }

    public class LibPlcTagException : Exception
    {
        public LibPlcTagException(string message) : base(message) { }
    }

    public class Tag<M, T> : IDisposable
    {
        public string Name { get; set; }
        public string Gateway { get; set; }
        public string Path { get; set; }
        public PlcType PlcType { get; set; }
        public Protocol Protocol { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);
        public T Value { get; set; }

        // No controller at the gateway answers: the library gives up with ErrorTimeout.
        Controller Device() => Controller.Find(Gateway) ?? throw new LibPlcTagException("ErrorTimeout");

        public void Initialize() => Device().Read(Name);

        public void Read()
        {
            object value = Device().Read(Name);
            Value = value is T t ? t : (T)Convert.ChangeType(value, typeof(T));
        }

        public async Task ReadAsync() => Read();

        public async Task WriteAsync() => Device().Write(Name, Value);

        public void Dispose() { }
    }
}

namespace libplctag.NativeImport
{
    public static class plctag
    {
        public static bool ForceExtractLibrary { get; set; } = true;
    }
}
