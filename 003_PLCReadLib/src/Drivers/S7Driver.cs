/*
 * Polls Siemens S7 PLCs through S7.Net with the same Subscribe, CheckItems and ReadAsync pattern
 * as the Logix driver, but all items share one Plc connection. Start opens that connection and
 * hands it to every S7ReadItem in Tags, and Stop closes it. Items report values through ReadEvent
 * and faults through ErrorEvent, and the driver forwards both as its own DataReceived and
 * ErrorEvent. IPAddress, Rack, Slot and CpuType are read only when Start builds a new Plc, so
 * changing any of them takes another Start.
 */
using PLCReadLib.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using S7.Net;
using WPFTools.Controls;
using WPFTools.Tools;

namespace PLCReadLib.Drivers
{
    public class S7Driver : INotifyPropertyChanged
    {
        public delegate void DataReceivedEventHandler(S7Driver sender, string PlcAddress, double Value);
        public event DataReceivedEventHandler DataReceived;

        public delegate void ErrorEventHandler(string Tag, string Fault, string Details);
        public event ErrorEventHandler ErrorEvent;

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        /// <summary>
        /// Replaced during construction by the saved favourite when that text parses.
        /// </summary>
        IPAddress _IPAddress = System.Net.IPAddress.Parse("192.168.0.1");
        public string IPAddress
        {
            get => _IPAddress.ToString();
            set
            {
                // Empty, unchanged or unparseable text is ignored. An accepted address is saved as
                // the S7 favourite and clears the browsed children under TopItem.
                if (!string.IsNullOrEmpty(value) && _IPAddress.ToString() != value)
                {
                    if (System.Net.IPAddress.TryParse(value, out IPAddress newIPaddress))
                    {
                        _IPAddress = newIPaddress;
                        RegistryTools.SetFavIP(IPAddress, "S7");
                        TopItem.Label = newIPaddress.ToString();
                        TopItem.Items.Clear();
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IPAddress)));
                    }
                }
            }
        }

        string _VariableFile = "";
        public string VariableFile { get => _VariableFile; set { _VariableFile = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableFile))); } }

        short _Rack = 0;
        public short Rack { get => _Rack; set { _Rack = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Rack))); } }

        short _Slot = 1;
        public short Slot { get => _Slot; set { _Slot = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Slot))); } }

        /// <summary>
        /// Shared by all items. It is null until the first Start, and after Stop it stays
        /// referenced but closed.
        /// </summary>
        Plc Plc;
        CpuType _CpuType = CpuType.S71200;
        public CpuType CpuType { get => _CpuType; set { _CpuType = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CpuType))); } }
        /// <summary>
        /// Every CpuType enum value, enumerated again on each get.
        /// </summary>
        public IEnumerable<CpuType> CpuTypeValues => Enum.GetValues(typeof(CpuType)).Cast<CpuType>();
        public TVItem TopItem { get; set; }

        public List<S7ReadItem> Tags = new List<S7ReadItem>();
        #endregion Properties

        public S7Driver()
        {
            // TopItem is created first because setting IPAddress below writes to it.
            TopItem = new TVItem();
            TopItem.Label = IPAddress;
            TopItem.isItem = false;

            // If the saved favourite is empty or does not parse, the setter keeps the default; an
            // accepted value is written back as the favourite by the setter.
            IPAddress = RegistryTools.GetFavIP("S7");

        }

        public void Unsubscribe()
        {
            while (Tags.Count > 0)
            {
                Unsubscribe(Tags[0]);
            }
        }
        public void Unsubscribe(string tag)
        {
            S7ReadItem Item = Tags.FirstOrDefault(t => t.Tag == tag);
            if (Item != null) Unsubscribe(Item);
        }
        public void Unsubscribe(S7ReadItem Item)
        {
            try
            {
                if (Item == null)
                {
                    return;
                }
                Item.ReadEvent -= Item_ReadEvent;
                Item.ErrorEvent -= Item_ErrorEvent;
                Tags.Remove(Item);
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(Item.Tag, "S7 Unsubscribe", ex.Message);
            }
        }
        /// <summary>
        /// Unlike Logix.Subscribe this returns nothing, so a failure shows only through ErrorEvent.
        /// The new item gets the current Plc, which is null before the first Start, and it is
        /// handed a freshly opened connection only when Start runs.
        /// </summary>
        public void Subscribe(string tag, enumFormat Format)
        {
            try
            {
                if (Format == enumFormat.Null)
                {
                    ErrorEvent?.Invoke(tag, "S7 Subscribe", "No format found");
                    return;
                }
                S7ReadItem Item = new S7ReadItem(tag, Format);
                Item.ReadReady = true;
                Item.ReadEvent += Item_ReadEvent;
                Item.ErrorEvent += Item_ErrorEvent;
                Tags.Add(Item);
                Item.Plc = Plc;
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(tag, "S7 Subscribe", ex.Message);
            }
        }
        /// <summary>
        /// Each call closes the old Plc and builds a new one. If Open throws, the loop is skipped
        /// and the items keep the Plc they held before, closed.
        /// </summary>
        public void Start()
        {
            try
            {
                // Any earlier connection is closed before a new one replaces it.
                Plc?.Close();
                Plc = new Plc(CpuType, IPAddress, Rack, Slot);
                Plc.Open();
                foreach (S7ReadItem item in Tags)
                {
                    item.Plc = Plc;
                }
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke("S7 PLC", "Start Error", ex.Message);
            }
        }
        public void Stop()
        {
            try
            {
                if (Plc != null)
                {
                    Plc.Close();                    
                }
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke("S7 PLC", "Stop Error", ex.Message);
            }
        }

        /// <summary>
        /// Follows the same rules as Logix.CheckItems: formats are paired by index, existing tags
        /// keep their format, and removal runs backwards because Unsubscribe shrinks Tags.
        /// </summary>
        public void CheckItems(List<string> NewTags, List<enumFormat> NewFormats)
        {
            //Add new items
            for (int x = 0; x < NewTags.Count; x++)
            {
                var Item = Tags.FirstOrDefault(t => t.Tag == NewTags[x]);
                if (Item == null) Subscribe(NewTags[x], NewFormats[x]);
            }
            //Check for items to remove
            for (int i = Tags.Count - 1; i >= 0; i--)
            {
                var Item = Tags[i];
                if (!NewTags.Contains(Item.Tag)) Unsubscribe(Item);
            }

        }

        /// <summary>
        /// Unlike the Logix driver there is no msg check; per-item faults arrive through each
        /// item's ErrorEvent. An exception ends the pass and is reported under the tag being read.
        /// </summary>
        public void ReadAsync()
        {
            string CurrentTag = "";
            try
            {
                foreach (S7ReadItem Item in Tags)
                {
                    CurrentTag = Item.Tag;
                    Item.Read();
                }
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(CurrentTag, "S7 Read", ex.Message);
            }
        }

        #region Event Handlers
        private void Item_ReadEvent(S7ReadItem sender, double Value)
        {
            DataReceived?.Invoke(this, sender.Tag, Value);
        }
        /// <summary>
        /// Forwards item faults unchanged, so listeners see the item's own tag and fault text.
        /// </summary>
        private void Item_ErrorEvent(string Tag, string Fault, string Details)
        {
            ErrorEvent?.Invoke(Tag, Fault, Details);
        }

        #endregion Event Handlers
    }
}
