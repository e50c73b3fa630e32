// Stand-in for an Allen-Bradley controller (a device) at one gateway address: the device side of
// the libplctag stand-in. A test or a try fills it; Tag<M,T> reads and writes it.
using libplctag.DataTypes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace libplctag
{
    public class Controller
    {
        static readonly Dictionary<string, Controller> controllers = new Dictionary<string, Controller>();

        /// <summary>The controller at a gateway, made when first asked for.</summary>
        public static Controller At(string gateway)
        {
            lock (controllers)
            {
                if (!controllers.TryGetValue(gateway, out Controller c)) controllers[gateway] = c = new Controller();
                return c;
            }
        }

        internal static Controller Find(string gateway) { lock (controllers) return gateway != null && controllers.TryGetValue(gateway, out Controller c) ? c : null; }

        readonly Dictionary<string, TagInfo> infos = new Dictionary<string, TagInfo>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Structure definitions by id, returned by "@udt/&lt;id&gt;".</summary>
        public Dictionary<int, UdtInfo> Udts { get; } = new Dictionary<int, UdtInfo>();

        /// <summary>
        /// Adds a tag. An Array value makes an array tag (Dimensions[0] is its length) whose
        /// elements read as "Name[i]". A name "Scope.Member" (a program tag or a structure member)
        /// is listed by "Scope.@tags", not by "@tags".
        /// </summary>
        public void Add(string name, ushort type, object value = null)
        {
            lock (this)
            {
                infos[name] = new TagInfo { Name = name, Type = type, Dimensions = new uint[] { value is Array a ? (uint)a.Length : 0, 0, 0 } };
                values[name] = value;
            }
        }

        /// <summary>Removes a tag, as a download of a changed program does.</summary>
        public void Remove(string name)
        {
            lock (this)
            {
                infos.Remove(name);
                values.Remove(name);
            }
        }

        internal object Read(string name)
        {
            lock (this)
            {
                if (name == "@tags") return List("");
                if (name.EndsWith(".@tags")) return List(name.Substring(0, name.Length - 5));
                if (name.StartsWith("@udt/") && Udts.TryGetValue(int.Parse(name.Substring(5)), out UdtInfo udt)) return udt;
                if (values.TryGetValue(name, out object value) && value != null) return value;
                if (Element(name, out Array array, out int index)) return array.GetValue(index);
                throw new LibPlcTagException("ErrorNotFound");
            }
        }

        internal void Write(string name, object value)
        {
            lock (this)
            {
                if (Element(name, out Array array, out int index)) array.SetValue(Convert.ChangeType(value, array.GetType().GetElementType()), index);
                else if (values.TryGetValue(name, out object old) && old != null) values[name] = Convert.ChangeType(value, old.GetType());
                else throw new LibPlcTagException("ErrorNotFound");
            }
        }

        TagInfo[] List(string prefix) => infos.Values
            .Where(t => prefix == "" ? !t.Name.Contains(".") : t.Name.StartsWith(prefix) && !t.Name.Substring(prefix.Length).Contains("."))
            .Select(t => new TagInfo { Name = t.Name.Substring(prefix.Length), Type = t.Type, Dimensions = t.Dimensions })
            .ToArray();

        bool Element(string name, out Array array, out int index)
        {
            array = null;
            index = -1;
            int open = name.LastIndexOf('[');
            return open > 0 && name.EndsWith("]") && int.TryParse(name.Substring(open + 1, name.Length - open - 2), out index)
                && values.TryGetValue(name.Substring(0, open), out object value) && (array = value as Array) != null
                && index >= 0 && index < array.Length;
        }
    }
}
