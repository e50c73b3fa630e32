/*
 * Test window for the two PLC libraries. Button_Click runs an S7.Net read test, two buttons show
 * the Micro800 and Logix browse windows, and a libplctag routine lists tags and UDT definitions.
 * Closing this window closes every other window and ends the application. Exceptions in the test
 * routines are shown in a message box rather than rethrown.
 */
using libplctag;
using libplctag.DataTypes;
using PLCReadLib.Controls;
using S7.Net;
using S7.Net.Types;
using System;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Conversion = S7.Net.Conversion;

namespace PLCReadLib
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Closing += MainWindow_Closing;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            S7ReadTest();
        }

        /// <summary>
        /// Declared async void so the click path can await a read, so exceptions have to be caught
        /// here because no task is returned for a caller to observe. It reads bit M0.0 as a bool,
        /// then reads double word MD2 as a uint and reinterprets its bits as a float with
        /// Conversion.ConvertToFloat.
        /// </summary>
        private async void S7ReadTest()
        {
            Plc plc = null;
            try
            {
                plc = new Plc(CpuType.S71200, "192.168.0.1", 0, 1);
                plc.Open();
                bool Connected = plc.IsConnected;
                var oBool = (bool)plc.Read("M0.0");
                var Test = Conversion.ConvertToFloat((uint)plc.Read("MD2"));

                // The same double word is then read asynchronously and again synchronously on the
                // same open connection.
                var TestAsync = plc.ReadAsync("MD2");
                var All = Conversion.ConvertToFloat((uint)await TestAsync);
                var Mid = plc.Read("MD2");

                plc.Close();
            }
            catch (Exception ex)
            {
                // Closes the connection when Open or a read fails; plc is null here only if the
                // constructor threw.
                plc?.Close();
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Reads the tag list from a Micro800 with no route path and from a ControlLogix with a
        /// route path, then reads each distinct UDT definition referenced by the ControlLogix tags,
        /// and finally reads a DINT named Test.
        /// </summary>
        private void plclibreadtest()
        {
            try
            {
                using (var tag = new Tag<TagInfoPlcMapper, TagInfo[]>()
                {
                    Name = "@tags",
                    Gateway = "192.168.5.11",
                    PlcType = PlcType.Micro800,
                    Protocol = Protocol.ab_eip
                })
                {
                    tag.Read();
                    string Name = tag.Value[0].Name;
                }

                using (var tag = new Tag<TagInfoPlcMapper, TagInfo[]>()
                {
                    Name = "@tags",
                    Gateway = "192.168.5.12",
                    Path = "1,0",
                    PlcType = PlcType.ControlLogix,
                    Protocol = Protocol.ab_eip
                })
                {
                    tag.Read();

                    // Distinct keeps it to one definition read per UDT id, even when many tags
                    // share a type.
                    foreach (var udt in tag.Value.Where((tagInfo) => TagIsUdt(tagInfo)).Select((tagInfo) => GetUdtId(tagInfo)).Distinct())
                    {
                        using (var udtTag = new Tag<UdtInfoPlcMapper, UdtInfo>()
                        {
                            Gateway = "192.168.5.12",
                            Path = "1,0",
                            PlcType = PlcType.ControlLogix,
                            Protocol = Protocol.ab_eip,
                            Name = $"@udt/{udt}"
                        })
                        {
                            udtTag.Read();

                            foreach (UdtFieldInfo field in udtTag.Value.Fields)
                            {
                            }
                        }
                    }
                }
                using (var tag = new Tag<DintPlcMapper, int>()
                {
                    Name = "Test",
                    Gateway = "192.168.5.11",
                    Path = null,
                    PlcType = PlcType.Micro800,
                    Protocol = Protocol.ab_eip
                })
                {
                    tag.Read();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// The same bit tests as in Logix: the UDT flag must be set and the string flag clear.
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

        private void btnBrowseMicro8xx_Click(object sender, RoutedEventArgs e)
        {
            Micro8xxBrowse.micro8xxBrowse.Show();
        }

        private void btnBrowseLogix_Click(object sender, RoutedEventArgs e)
        {            
            LogixBrowse.logixBrowse.Show();
        }

        /// <summary>
        /// The other windows are closed first so each runs its own closing logic before Shutdown.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            foreach (var window in Application.Current.Windows)
            {
                if (window != this)
                {
                    ((Window)window).Close();
                }
            }

            Application.Current.Shutdown(); //force shutdown, since background threads may be running
        }
        
    }
}
