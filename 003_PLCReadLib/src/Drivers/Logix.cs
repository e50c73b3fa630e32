/*
 * Connects to Allen-Bradley PLCs through libplctag over EtherNet/IP. Browse fills a TVItem tree
 * one node at a time: the top item lists the controller's tags, and each later call on a child
 * expands one program scope, UDT or array. Subscriptions are ReadItem objects kept in Tags.
 * CheckItems syncs that list to a wanted set, ReadAsync polls each item, and each item's ReadEvent
 * is relayed as DataReceived with this driver as sender. Most failures are not thrown to callers
 * but raised through ErrorEvent as tag, fault and details. IPAddress, RoutePath and PlcType are
 * read each time a libplctag Tag or ReadItem is created, so set them before browsing or
 * subscribing.
 */
using libplctag;
using libplctag.DataTypes;
using libplctag.NativeImport;
using PLCReadLib.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using WPFTools.Controls;
using WPFTools.Tools;

namespace PLCReadLib.Drivers
{
    public class Logix : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised once for each value a subscribed ReadItem reports; PlcAddress is that item's Tag
        /// string.
        /// </summary>
        public delegate void DataReceivedEventHandler(Logix sender, string PlcAddress, double Value);
        public event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// The catch blocks in Browse, Unsubscribe, Subscribe, ReadAsync and ReadSync report
        /// through this event instead of rethrowing.
        /// </summary>
        public delegate void ErrorEventHandler(string Tag, string Fault, string Details);
        public event ErrorEventHandler ErrorEvent;

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        /// <summary>
        /// The backing value is always a parsed address, so the getter cannot fail; invalid text
        /// given to the setter is dropped.
        /// </summary>
        IPAddress _IPAddress = System.Net.IPAddress.Parse("192.168.5.12");
        public string IPAddress
        {
            get => _IPAddress.ToString();
            set
            {
                // Empty text, the same address and text that does not parse are all ignored, and
                // no event is raised.
                if (!string.IsNullOrEmpty(value) && _IPAddress.ToString() != value)
                {
                    if (System.Net.IPAddress.TryParse(value, out IPAddress newIPaddress))
                    {
                        _IPAddress = newIPaddress;
                        // The favourite is stored per PlcType, so set PlcType before the address
                        // if it should be remembered.
                        if (PlcType == PlcType.ControlLogix) RegistryTools.SetFavIP(IPAddress, "Logix");
                        if (PlcType == PlcType.Micro800) RegistryTools.SetFavIP(IPAddress, "Micro8xx");
                        if (PlcType == PlcType.Slc500) RegistryTools.SetFavIP(IPAddress, "SLC500");
                        if (PlcType == PlcType.Plc5) RegistryTools.SetFavIP(IPAddress, "PLC5");
                        // A new address makes the browsed tree stale: the top label follows the
                        // address and its children are cleared, so Browse(TopItem) must run again.
                        TopItem.Label = newIPaddress.ToString();
                        TopItem.Items.Clear();
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IPAddress)));
                    }
                }
            }
        }

        string _RoutePath = "1,0";
        public string RoutePath
        {
            get => _RoutePath;
            set
            {
                if (_RoutePath != value && value != "")
                {                    
                    _RoutePath = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RoutePath)));
                }
            }
        }

        public TVItem TopItem { get; set; }

        /// <summary>
        /// Live subscriptions. Each entry has Item_ReadEvent attached while it is in the list, and
        /// Unsubscribe detaches the handler before removing the entry.
        /// </summary>
        public List<ReadItem> Tags = new List<ReadItem>();

        /// <summary>
        /// Passed as given to every libplctag tag and ReadItem, and it picks the favourite slot the
        /// IPAddress setter writes to; any value other than the four checked there saves no
        /// favourite.
        /// </summary>
        public PlcType PlcType;
        #endregion Properties

        public Logix()
        {
            plctag.ForceExtractLibrary = false;            

            // TopItem must exist before IPAddress is ever set, because the setter writes its label
            // and clears its children.
            TopItem = new TVItem();
            TopItem.Label = IPAddress;
            TopItem.isItem = false;
        }


        /// <summary>
        /// Expands one tree node in place. The top item is rebuilt from the controller's tag list,
        /// a program node lists its own scoped tags, a UDT node gets its fields, and an array node
        /// gets one child per element. Only the top-item branch clears existing children first. Any
        /// exception, including a read timeout, goes to ErrorEvent and leaves the node with
        /// whatever children were added before the failure.
        /// </summary>
        public void Browse(TVItem Item)
        {
            try
            {
                if (Item == TopItem)
                {
                    Item.Items.Clear();
                    // The reserved name @tags makes libplctag return the controller-scope tag list
                    // as TagInfo records; the read waits up to ten seconds.
                    using (var tag = new Tag<TagInfoPlcMapper, TagInfo[]>()
                    {
                        Gateway = IPAddress,
                        Path = RoutePath,
                        PlcType = PlcType,
                        Protocol = Protocol.ab_eip,
                        Name = "@tags",
                        Timeout = TimeSpan.FromSeconds(10)
                    })
                    {
                        tag.Read();

                        // Names starting with Cxn, Task or Map are hidden, and the rest are sorted
                        // by name.
                        foreach (TagInfo Value in tag.Value.Where(t => !t.Name.StartsWith("Cxn") && !t.Name.StartsWith("Task") && !t.Name.StartsWith("Map")).OrderBy(t => t.Name))
                        {
                            TVItem Child = new TVItem();
                            // Only a scalar tag that is neither a UDT nor a program is a leaf.
                            // Arrays, UDTs and Program: entries stay expandable and keep their
                            // TagInfo for the next Browse call.
                            Child.isItem = Value.Dimensions[0] == 0 && !TagIsUdt(Value) && !TagIsProgram(Value, out _);
                            Child.PLCTag = Value.Name;
                            Child.Label = Value.Name;
                            Child.DataType = Value.Type;
                            Child.TagInfo = Value;
                            TopItem.Items.Add(Child);
                        }                        
                    }
                }
                else // Reading from another level
                {
                    // MapUDT and the array branch below never set TagInfo on the nodes they
                    // create; MapUDT already builds the whole subtree under its node.
                    if (Item.TagInfo == null) return;
                    if (TagIsProgram((TagInfo)Item.TagInfo, out string prefix))
                    {
                        // The program name is used as the scope, so a node named Program:Main
                        // reads Program:Main.@tags.
                        using (var tag = new Tag<TagInfoPlcMapper, TagInfo[]>()
                        {
                            Gateway = IPAddress,
                            Path = RoutePath,
                            PlcType = PlcType,
                            Protocol = Protocol.ab_eip,
                            Name = prefix + ".@tags",
                            Timeout = TimeSpan.FromSeconds(10)
                        })
                        {
                            tag.Read();
                            foreach (TagInfo Value in tag.Value.Where(t => !t.Name.StartsWith("Cxn") && !t.Name.StartsWith("Map") && !t.Name.StartsWith("Routine")).OrderBy(t => t.Name))
                            {                                
                                TVItem Child = new TVItem();
                                // This level has no program check. The child PLCTag gets the scope
                                // prefix, for example Program:Main.Counter, while the label keeps
                                // the bare name.
                                Child.isItem = Value.Dimensions[0] == 0 && !TagIsUdt(Value);
                                Child.PLCTag = prefix + "." + Value.Name;
                                Child.DataType = Value.Type;

                                Child.Label = Value.Name;
                                Child.TagInfo = Value;
                                Item.Items.Add(Child);
                            }
                        }
                    }
                    else if (TagIsUdt((TagInfo)Item.TagInfo))
                    {                        
                        //Map UDT
                        MapUDT(Item);
                    }
                    else
                    {
                        // Dimensions[0] is the element count of the first dimension, and only that
                        // dimension gets children.
                        if (((TagInfo)Item.TagInfo).Dimensions[0] > 0)
                        {

                            uint Size = ((TagInfo)Item.TagInfo).Dimensions[0];
                            // Format.GetFormat maps 0x20D3 to BoolArray, and each element here is
                            // expanded as 32 bits, so Dimensions[0] = 2 gives 64 children, [0] to
                            // [63].
                            if (Item.DataType == 0x20D3) Size *= 32;
                            //create subitems
                            for (int i = 0; i < Size; i++)
                            {
                                TVItem Child = new TVItem
                                {
                                    isItem = true,
                                    Label = Item.Label + "[" + i + "]",
                                    PLCTag = Item.PLCTag + "[" + i + "]"
                                };
                                // The listed array codes map to their element code without the
                                // 0x2000 bit, so 0x20C4 gives 0xC4, which is Dint in
                                // Format.GetFormat. Bit-array children keep 0x20D3, and for any
                                // other type DataType is not assigned.
                                if (Item.DataType == 0x20C1)
                                    Child.DataType = 0xC1;
                                else if (Item.DataType == 0x20D3)
                                    Child.DataType = 0x20D3;
                                else if (Item.DataType == 0x20C3)
                                    Child.DataType = 0xC3;
                                else if (Item.DataType == 0x20C4)
                                    Child.DataType = 0xC4;
                                else if (Item.DataType == 0x20CA)
                                    Child.DataType = 0xCA;

                                Item.Items.Add(Child);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(Item.PLCTag, "Browse Error", ex.Message);
            }

        }

        private void MapUDT(TVItem item)
        {
            int udt = GetUdtId(item.DataType);
            using (var udtTag = new Tag<UdtInfoPlcMapper, UdtInfo>()
            {
                Gateway = IPAddress,
                Path = RoutePath,
                PlcType = PlcType,
                Protocol = Protocol.ab_eip,
                Name = $"@udt/{udt}"
            })
            {
                udtTag.Read();

                foreach (UdtFieldInfo Value in udtTag.Value.Fields.Where(t => !t.Name.StartsWith("ZZZ")))
                {
                    TVItem Child = new TVItem();
                    Child.PLCTag = item.PLCTag + "." + Value.Name;
                    Child.DataType = Value.Type;
                    Child.Label = Value.Name;
                    item.Items.Add(Child);
                    Child.isItem = true;

                    // Metadata is used as the element count, so 3 gives the children Field[0],
                    // Field[1] and Field[2], all with the field's type.
                    if (Value.Metadata > 0) // Array
                    {
                        Child.isItem = false;
                        //create subitems
                        for (int i = 0; i < Value.Metadata; i++)
                        {
                            TVItem SubChild = new TVItem();
                            SubChild.isItem = true;
                            SubChild.Label = Child.Label + "[" + i + "]";
                            SubChild.PLCTag = Child.PLCTag + "[" + i + "]";
                            SubChild.DataType = Value.Type;

                            Child.Items.Add(SubChild);
                        }
                    }
                    // Recursion stops when no field passes this test. An array field that also
                    // passes it gets both its element children and the mapped fields under the
                    // same node.
                    if (Value.Type > 1000)
                    {
                        Child.isItem = false;
                        MapUDT(Child);
                    }
                }
            }
        }
        /// <summary>
        /// Example: Type 0x8123 has the UDT bit set and the string bit clear, so it counts as a
        /// UDT, and GetUdtId gives 0x123.
        /// </summary>
        private static bool TagIsUdt(TagInfo tag)
        {            
            const int FLAG_UDT = 0x8000;
            const int FLAG_STRING = 0x1000;

            return ((tag.Type & FLAG_UDT) != 0) && ((tag.Type & FLAG_STRING) == 0);
        }

        private static int GetUdtId(TagInfo tag)
        {
            const int MASK_UDT_ID = 0x0FFF;

            return tag.Type & MASK_UDT_ID;
        }
        /// <summary>
        /// This int overload is used by MapUDT, where only the node's DataType is at hand.
        /// </summary>
        private static int GetUdtId(int DataType)
        {
            const int MASK_UDT_ID = 0x0FFF;

            return DataType & MASK_UDT_ID;
        }

        private static bool TagIsProgram(TagInfo tag, out string prefix)
        {
            if (tag.Name.StartsWith("Program:"))
            {
                prefix = tag.Name;
                return true;
            }

            prefix = string.Empty;
            return false;
        }

        /// <summary>
        /// Removes entries from the front one at a time until Tags is empty, detaching each read
        /// handler.
        /// </summary>
        public void Unsubscribe()
        {
            while (Tags.Count > 0)
            {
                Unsubscribe(Tags[0]);
            }
        }
        public void Unsubscribe(string tag)
        {
            ReadItem Item = Tags.FirstOrDefault(t => t.Tag == tag);
            if (Item != null) Unsubscribe(Item);
        }
        /// <summary>
        /// Null is ignored. The handler is removed before the list entry, so a removed item no
        /// longer raises DataReceived through this driver.
        /// </summary>
        public void Unsubscribe(ReadItem Item)
        {
            try
            {
                if (Item == null)
                {
                    return;
                }
                Item.ReadEvent -= Item_ReadEvent;
                Tags.Remove(Item);
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(Item.Tag, "Logix Unsubscribe", ex.Message);
            }
        }
        /// <summary>
        /// Returns false and raises ErrorEvent when the format is Null or when creating or
        /// subscribing the ReadItem throws; in either case nothing is added to Tags. The item is
        /// subscribed with the connection settings in effect at this call.
        /// </summary>
        public bool Subscribe(string tag, enumFormat Format)
        {
            try
            {
                if (Format == enumFormat.Null)
                {
                    ErrorEvent?.Invoke(tag, "Logix Subscribe", "No format found");
                    return false;
                }
                ReadItem Item = new ReadItem(tag, Format);
                Item.Subscribe(IPAddress, RoutePath, PlcType);
                Item.ReadEvent += Item_ReadEvent;
                Tags.Add(Item);
                return true;
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(tag, "Logix Subscribe", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes Tags match NewTags. NewFormats is paired by index and must be at least as long as
        /// NewTags. A tag that is already subscribed keeps its old format. A name repeated in
        /// NewTags is subscribed once, because the second lookup finds the first. A failed
        /// Subscribe adds nothing, so the next call tries again.
        /// </summary>
        public void CheckItems(List<string> NewTags, List<enumFormat> NewFormats)
        {
            //Add new items
            for (int x = 0; x < NewTags.Count; x++)
            {                
                var Item = Tags.FirstOrDefault(t => t.Tag == NewTags[x]);
                if (Item == null)  Subscribe(NewTags[x], NewFormats[x]);
            }
            //Check for items to remove
            for (int i = Tags.Count-1; i >= 0; i--)
            {
                // The loop runs backwards because Unsubscribe removes from Tags, which would shift
                // later indexes in a forward loop.
                var Item = Tags[i];
                if (!NewTags.Contains(Item.Tag)) Unsubscribe(Item);
            }

        }

        /// <summary>
        /// Reads every item in list order. When an item has msg text it is reported and the loop
        /// goes on. An exception stops the rest of the pass and is reported under the tag being
        /// read.
        /// </summary>
        public void ReadAsync()
        {
            string CurrentTag = "";
            try
            {
                foreach (ReadItem Item in Tags)
                {
                    CurrentTag = Item.Tag;
                    Item.Read();
                    if (Item.msg != null) ErrorEvent?.Invoke(CurrentTag, "Logix Read", Item.msg);
                }
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(CurrentTag, "Logix Read", ex.Message);
            }
        }
        /// <summary>
        /// Returns 0 both when the tag is not in Tags and when the read throws, so a result of 0
        /// does not by itself show success.
        /// </summary>
        public double ReadSync(string Tag)
        {
            try
            {
                ReadItem Item = Tags.FirstOrDefault(t => t.Tag == Tag);
                if (Item != null)
                {
                    Item.ReadSync();
                    return Item.Value;
                }                
            }
            catch (Exception ex) 
            {
                ErrorEvent?.Invoke(Tag, "Logix Read", ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Sends one ICMP echo with a 120 ms timeout; any exception counts as a failed ping.
        /// </summary>
        public bool PingTest()
        {

            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                var result = ping.Send(this.IPAddress, 120);
                return result.Status == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch
            {
                return false;
            }         
        }




        #region Event Handlers
        /// <summary>
        /// Relays an item's value with this driver as sender, so listeners can tell drivers apart.
        /// </summary>
        private void Item_ReadEvent(ReadItem sender, double Value)
        {
            DataReceived?.Invoke(this, sender.Tag, Value);
        }

        #endregion Event Handlers

    }
}
