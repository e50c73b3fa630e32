/*
 * Wraps libplctag tag objects that read and write single PLC values as doubles. Two singletons
 * each hold a shared Logix driver for PLC5 and SLC500 processors and map their file-style tag
 * names to a format. A ReadItem needs Tag and Format set before Subscribe, which creates and
 * initializes the one typed tag its Format uses and opens the ReadReady and WriteReady gates.
 * Read, ReadSync and Write then use that tag; reads store their result in the public Value field.
 * libplctag errors from Read and Write are kept in msg rather than thrown.
 */
using libplctag;
using libplctag.DataTypes;
using System;
using System.ComponentModel;
using WPFTools.Tools;

namespace PLCReadLib.Data {
    public class ReadItem : INotifyPropertyChanged {
        /// <summary>
        /// Subscribe creates only the tag that matches Format, and the others stay null. BoolArray
        /// reuses DintTag for the 32-bit word that holds its bit.
        /// </summary>
        public Tag<IntPlcMapper, short> IntTag;
        public Tag<DintPlcMapper, Int32> DintTag;
        public Tag<RealPlcMapper, float> RealTag;
        public Tag<SintPlcMapper, SByte> BoolTag;
        /// <summary>
        /// Set only for BoolArray: which 32-bit word of the array holds the bit, and the bit's
        /// position inside that word.
        /// </summary>
        int WordIndex, BitIndex;

        private enumFormat _Format = enumFormat.Dint;
        public enumFormat Format {
            get { return _Format; }
            set {
                _Format = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Format)));
            }
        }

        private string _Tag = "";
        public string Tag {
            get { return _Tag; }
            set {
                _Tag = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tag)));
            }
        }
        /// <summary>
        /// Both start false and are set by Subscribe. Each async call clears its own flag while it
        /// runs, so a poll that arrives meanwhile is skipped rather than queued.
        /// </summary>
        public bool ReadReady { get; set; }
        public bool WriteReady { get; set; }

        public int ITag;
        public double Value;
        public string msg;

        public event PropertyChangedEventHandler PropertyChanged;
        public event ReadEventHandler ReadEvent;
        public delegate void ReadEventHandler(ReadItem sender, double Value);

        public ReadItem() { }
        public ReadItem(string Tag, enumFormat Format) {
            this.Tag = Tag;
            this.Format = Format;
        }

        /// <summary>
        /// A Format with no branch here, such as Timer or Null, creates no tag but still opens both
        /// ready flags.
        /// </summary>
        public void Subscribe(string IPAddress, string Path, PlcType plcType) {
            if (Format == enumFormat.Int) {
                // The 10 s Timeout applies to Initialize and to each later read and write.
                IntTag = new Tag<IntPlcMapper, short>() {
                    Name = Tag,
                    Gateway = IPAddress,
                    Path = Path,
                    PlcType = plcType,
                    Protocol = Protocol.ab_eip,
                    Timeout = TimeSpan.FromSeconds(10)
                };
                IntTag.Initialize();
            } else if (Format == enumFormat.Dint) {
                DintTag = new Tag<DintPlcMapper, int>() {
                    Name = Tag,
                    Gateway = IPAddress,
                    Path = Path,
                    PlcType = plcType,
                    Protocol = Protocol.ab_eip,
                    Timeout = TimeSpan.FromSeconds(10)
                };
                DintTag.Initialize();
            } else if (Format == enumFormat.Real) {
                RealTag = new Tag<RealPlcMapper, float>() {
                    Name = Tag,
                    Gateway = IPAddress,
                    Path = Path,
                    PlcType = plcType,
                    Protocol = Protocol.ab_eip,
                    Timeout = TimeSpan.FromSeconds(10)
                };
                RealTag.Initialize();
            } else if (Format == enumFormat.Bool) {
                // Bool is carried as one signed byte, and Read treats any nonzero byte as 1.
                BoolTag = new Tag<SintPlcMapper, sbyte>() {
                    Name = Tag,
                    Gateway = IPAddress,
                    Path = Path,
                    PlcType = plcType,
                    Protocol = Protocol.ab_eip,
                    Timeout = TimeSpan.FromSeconds(10)
                };
                BoolTag.Initialize();
            } else if (Format == enumFormat.BoolArray) {
                // Splits a bit index into word and bit. If GetArrIndex returns 40 for a tag such
                // as "Bits[40]", DivRem gives word 1 and bit 8, so the tag subscribed is
                // "Bits[1]".
                WordIndex = NumberTools.GetArrIndex(Tag);
                WordIndex = Math.DivRem(WordIndex, 32, out BitIndex);
                var TempTag = Tag.Split('[')[0] + "[" + WordIndex + "]";
                DintTag = new Tag<DintPlcMapper, int>() {
                    Name = TempTag,
                    Gateway = IPAddress,
                    Path = Path,
                    PlcType = plcType,
                    Protocol = Protocol.ab_eip,
                    Timeout = TimeSpan.FromSeconds(10)
                };
                DintTag.Initialize();
            }
            ReadReady = true;
            WriteReady = true;
        }

        #region Write
        /// <summary>
        /// Casts the double to the tag's type before writing, so fractions are truncated toward
        /// zero: 2.9 writes 2, and 0.5 on a Bool writes 0.
        /// </summary>
        public async void Write(double Value) {
            try {
                if (WriteReady) {
                    WriteReady = false;
                    if (Format == enumFormat.Bool) {
                        BoolTag.Value = (SByte)Value;
                        await BoolTag.WriteAsync();
                    } else if (Format == enumFormat.BoolArray) {
                        // Sets or clears bit BitIndex of the word read at WordIndex, keeping its
                        // other bits.
                        await DintTag.ReadAsync();
                        // Example: with BitIndex 8 on a word of 0, writing 1 stores 256, and
                        // writing 0 afterwards clears it back to 0.
                        if (Value != 0) DintTag.Value |= 1 << BitIndex;
                        else DintTag.Value &= ~(1 << BitIndex);
                        await DintTag.WriteAsync();
                    } else if (Format == enumFormat.Int) {
                        IntTag.Value = (Int16)Value;
                        await IntTag.WriteAsync();
                    } else if (Format == enumFormat.Dint) {
                        DintTag.Value = (Int32)Value;
                        await DintTag.WriteAsync();
                    } else if (Format == enumFormat.Real) {
                        RealTag.Value = (float)Value;
                        await RealTag.WriteAsync();
                    }
                    WriteReady = true;
                    msg = null;
                }
            } catch (LibPlcTagException ex) {
                // Only libplctag errors are caught here. Read and Write share msg, so the message
                // stays until any later successful read or write clears it.
                WriteReady = true;
                msg = ex.Message;
            }
        }

        #endregion

        #region Read
        /// <summary>
        /// Reads into the typed tag first, then copies its value into Value and raises ReadEvent.
        /// The event fires on every successful read, whether or not the value changed.
        /// </summary>
        public async void Read() {
            try {
                if (ReadReady) {
                    ReadReady = false;
                    if (Format == enumFormat.Bool) {
                        await BoolTag.ReadAsync();
                    } else if (Format == enumFormat.BoolArray) {
                        await DintTag.ReadAsync();
                    } else if (Format == enumFormat.Int) {
                        await IntTag.ReadAsync();
                    } else if (Format == enumFormat.Dint) {
                        await DintTag.ReadAsync();
                    } else if (Format == enumFormat.Real) {
                        await RealTag.ReadAsync();
                    }
                    if (Format == enumFormat.Bool) {
                        if (BoolTag.Value != 0) Value = 1;
                        else Value = 0;
                    } else if (Format == enumFormat.BoolArray) {
                        Value = DintTag.Value;
                        // GetBitValue takes bit BitIndex from the word; the int cast is exact
                        // because Value came straight from an Int32.
                        Value = NumberTools.GetBitValue((int)Value, BitIndex);
                    } else if (Format == enumFormat.Int) {
                        Value = IntTag.Value;
                    } else if (Format == enumFormat.Dint) {
                        Value = DintTag.Value;
                    } else if (Format == enumFormat.Real) {
                        Value = RealTag.Value;
                    }
                    ReadEvent?.Invoke(this, Value);
                    ReadReady = true;
                    msg = null;
                }
            } catch (LibPlcTagException ex) {
                ReadReady = true;
                msg = ex.Message;
            }
        }

        /// <summary>
        /// A blocking form of Read that fills Value but raises no ReadEvent and leaves msg alone.
        /// It has no catch, so a failed read throws to the caller. It returns true whether or not a
        /// read took place, including when ReadReady is false.
        /// </summary>
        public bool ReadSync() {
            if (ReadReady) {
                ReadReady = false;
                if (Format == enumFormat.Bool) {
                    BoolTag.Read();
                } else if (Format == enumFormat.BoolArray) {
                    DintTag.Read();
                } else if (Format == enumFormat.Int) {
                    IntTag.Read();
                } else if (Format == enumFormat.Dint) {
                    DintTag.Read();
                } else if (Format == enumFormat.Real) {
                    RealTag.Read();
                }
                if (Format == enumFormat.Bool) {
                    if (BoolTag.Value != 0) Value = 1;
                    else Value = 0;
                } else if (Format == enumFormat.BoolArray) {
                    Value = DintTag.Value;
                    Value = NumberTools.GetBitValue((int)Value, BitIndex);
                } else if (Format == enumFormat.Int) {
                    Value = IntTag.Value;
                } else if (Format == enumFormat.Dint) {
                    Value = DintTag.Value;
                } else if (Format == enumFormat.Real) {
                    Value = RealTag.Value;
                }
                ReadReady = true;
            }
            return true;
        }
        #endregion
    }

    /// <summary>
    /// A process-wide PLC5 holder. The static instance is built once, and its constructor creates
    /// the Logix driver set to PlcType.Plc5 with the address that RegistryTools holds as the "PLC5"
    /// favourite.
    /// </summary>
    public class PLC5 {
        private static readonly PLC5 instance = new PLC5();
        public Drivers.Logix PLC5Logix { get; set; }
        /// <summary>
        /// Singleton PLC5 item, use this reference for all PLC5 Operations
        /// </summary>
        public static PLC5 plc5 {
            get {
                return instance;
            }
        }

        private PLC5() {
            PLC5Logix = new Drivers.Logix();
            PLC5Logix.PlcType = PlcType.Plc5;
            PLC5Logix.IPAddress = RegistryTools.GetFavIP("PLC5");
        }

        /// <summary>
        /// Returns the enumFormat related to the tag, based on the forst one or two letters of the tag
        /// </summary>
        /// <param name="Tag">PLC tag name, supports F/N/B/S/T/C</param>
        /// <returns>Returns enumFormat object, relating to the type of tag present in the PLC</returns>
        public enumFormat GetFormat(string Tag) {
            // Checks use the upper-cased name, so case does not matter. "F8:0" gives Real, "N7:3"
            // and "S:1" give Int, and "B3:0/4" gives Bool; any other first letter, or an empty
            // name, gives Null.
            if (Tag.ToUpper().StartsWith("F")) return enumFormat.Real;
            else if (Tag.ToUpper().StartsWith("B")) return enumFormat.Bool;
            else if (Tag.ToUpper().StartsWith("T") || Tag.ToUpper().StartsWith("C")) {
                // Timer and counter elements ending in ACC or PRE are integers; any other, such as
                // "T4:0/DN", is read as a bit.
                if (Tag.ToUpper().EndsWith("ACC")) return enumFormat.Int;
                else if (Tag.ToUpper().EndsWith("PRE")) return enumFormat.Int;
                else return enumFormat.Bool;
            } else if (Tag.ToUpper().StartsWith("N")) return enumFormat.Int;
            else if (Tag.ToUpper().StartsWith("S")) return enumFormat.Int;
            return enumFormat.Null;
        }
    }

    /// <summary>
    /// Same pattern as PLC5, with PlcType.Slc500 and the "SLC500" favourite address.
    /// </summary>
    public class SLC500 {
        private static readonly SLC500 instance = new SLC500();

        public Drivers.Logix SLC500Logix { get; set; }
        /// <summary>
        /// Singleton SLC500 item, use this reference for all SLC500 Operations
        /// </summary>
        public static SLC500 slc500 {
            get {
                return instance;
            }
        }

        private SLC500() {
            SLC500Logix = new Drivers.Logix();
            SLC500Logix.PlcType = PlcType.Slc500;
            SLC500Logix.IPAddress = RegistryTools.GetFavIP("SLC500");
        }

        /// <summary>
        /// Returns the enumFormat related to the tag, based on the forst one or two letters of the tag
        /// </summary>
        /// <param name="Tag">PLC tag name, supports F/N/B/S/T/C</param>
        /// <returns>Returns enumFormat object, relating to the type of tag present in the PLC</returns>
        public enumFormat GetFormat(string Tag) {
            // Same mapping as PLC5.GetFormat: for example, "T4:2.PRE" gives Int and "C5:0/DN"
            // gives Bool.
            if (Tag.ToUpper().StartsWith("F")) return enumFormat.Real;
            else if (Tag.ToUpper().StartsWith("B")) return enumFormat.Bool;
            else if (Tag.ToUpper().StartsWith("T") || Tag.ToUpper().StartsWith("C")) {
                if (Tag.ToUpper().EndsWith("ACC")) return enumFormat.Int;
                else if (Tag.ToUpper().EndsWith("PRE")) return enumFormat.Int;
                else return enumFormat.Bool;
            } else if (Tag.ToUpper().StartsWith("N")) return enumFormat.Int;
            else if (Tag.ToUpper().StartsWith("S")) return enumFormat.Int;
            return enumFormat.Null;
        }
    }
}
