/*
 * Reads one tag from an S7 PLC through S7.Net, converts the raw value to a double according to
 * Format, and raises ReadEvent with it, or ErrorEvent on failure. The caller sets Plc and
 * ReadReady before polling Read.
 */
using S7.Net;
using System;
using System.ComponentModel;

namespace PLCReadLib.Data {
    public class S7ReadItem : INotifyPropertyChanged {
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
        /// Starts false, so Read does nothing until the caller sets it. Read clears it while a read
        /// is in flight, so overlapping polls are skipped.
        /// </summary>
        public bool ReadReady { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;
        public event ReadEventHandler ReadEvent;
        public delegate void ReadEventHandler(S7ReadItem sender, double Value);
        public event ErrorEventHandler ErrorEvent;
        public delegate void ErrorEventHandler(string Tag, string Fault, string Details);

        public Plc Plc;

        public S7ReadItem() { }
        public S7ReadItem(string Tag, enumFormat Format) {
            this.Tag = Tag;
            this.Format = Format;
        }

        #region Read
        public async void Read() {
            try {
                if (Plc != null && ReadReady) {
                    ReadReady = false;
                    double Value = 0;
                    if (Format == enumFormat.Bool) {
                        var X = await Plc.ReadAsync(Tag);
                        if (X.ToString() == "1" || X.ToString() == "True") Value = 1;
                        else Value = 0;
                    } else if (Format == enumFormat.Int) {
                        // The word is signed, so 0xFFFF reads as -1.
                        Value = (short)(ushort)await Plc.ReadAsync(Tag);
                    } else if (Format == enumFormat.Dint) {
                        // Reinterprets the unsigned 32 bits as signed: 0xFFFFFFFF becomes -1.
                        Value = (int)(uint)await Plc.ReadAsync(Tag);
                    } else if (Format == enumFormat.Real) {
                        // Treats the 32 bits as a float bit pattern instead of converting the
                        // integer's numeric value.
                        Value = Conversion.ConvertToFloat((uint)await Plc.ReadAsync(Tag));
                    } else if (Format == enumFormat.Timer) {
                        // Scales the raw value down by 1000, so 2500 becomes 2.5.
                        Value = (uint)await Plc.ReadAsync(Tag) / 1000d;
                    }
                    ReadEvent?.Invoke(this, Value);
                    ReadReady = true;
                }
            } catch (Exception ex) {
                // Restored on failure too, so one error does not block later polls.
                ReadReady = true;
                ErrorEvent?.Invoke(Tag, "Read Error", ex.Message);
            }
        }
        #endregion
    }
}
