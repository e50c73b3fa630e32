/*
 * A single WPF window for browsing a Modbus TCP device's points and handing them to the rest of
 * the program. It builds a tree with one branch for each of the four Modbus tables, each holding
 * points numbered 1 to 1024. The user can ping the device and connect or disconnect it through the
 * shared tcpModbus object. A double-click raises ItemDoubleClick with one point's code, number and
 * IP, while a drag carries every selected item as comma-separated records. Escape or closing only
 * hides the window, so the one static instance can be shown again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WPFTools.Controls;
using System.Windows.Media.Media3D;

namespace TCPModbus
{
    /// <summary>
    /// Interaction logic for ModbusBrowse.xaml
    /// </summary>
    public partial class ModbusBrowse : Window
    {
        /// <summary>
        /// Created once, when the type is first used; the private constructor stops any other
        /// instance being made.
        /// </summary>
        private static readonly ModbusBrowse instance;
        static ModbusBrowse()
        { instance = new ModbusBrowse(); }
        public static ModbusBrowse modbusBrowse
        {
            get
            {
                return instance;
            }
        }

        public TCPModbus tcpModbus { get; set; }

        /// <summary>
        /// Kept for reuse by every Ping button click.
        /// </summary>
        System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();

        private ModbusBrowse()
        {
            InitializeComponent();

            tcpModbus = new TCPModbus();
            // The IP address, unit address, port and status boxes bind to this object.
            this.DataContext = tcpModbus;

            TVItem root = new TVItem();
            // The label takes the address held at construction and does not follow later changes
            // to ModbusIPAddress.
            root.Label = tcpModbus.ModbusIPAddress;
            root.isItem = false;
            this.KeyDown += ModbusBrowse_KeyDown;

            tvBrowse.ItemDoubleClicked += TvBrowse_MouseDoubleClick;
            tvBrowse.ItemDrag += TvBrowse_ItemDrag;

            TVItem DI = new TVItem("Discrete Inputs", "", false);            
            root.Items.Add(DI);
            TVItem C = new TVItem("Coils", "", false);            
            root.Items.Add(C);
            TVItem IR = new TVItem("Input Registers", "", false);
            root.Items.Add(IR);
            TVItem HR = new TVItem("Holding Registers", "", false);
            root.Items.Add(HR);
            // Builds 1024 one-based leaves for each table, 4096 in all; i = 3 gives leaves such as
            // "Coils 3" with code MODC.
            for (int i = 1; i <= 1024; i++)
            {
                TVItem t = new TVItem("Discrete Inputs " + i.ToString(), i.ToString(), true);
                t.ItemID = "MODDI";
                DI.Items.Add(t);

                t = new TVItem("Coils " + i.ToString(), i.ToString(), true);
                t.ItemID = "MODC";
                C.Items.Add(t);

                t = new TVItem("Input Registers " + i.ToString(), i.ToString(), true);
                t.ItemID = "MODIR";
                IR.Items.Add(t);

                t = new TVItem("Holding Registers " + i.ToString(), i.ToString(), true);
                t.ItemID = "MODHR";
                HR.Items.Add(t);
            }

            // Runs only after the whole tree is filled.
            tvBrowse.Init(root);

        }

        private void btnModbusPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Waits at most 120 ms; a thrown error, such as a bad address, is shown in a
                // message box instead.
                System.Net.NetworkInformation.PingReply pingReply = ping.Send(tcpModbus.ModbusIPAddress, 120);
                tbModbusPing.Text = pingReply.Status.ToString();
                if (pingReply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    tbModbusPing.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    tbModbusPing.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ping Fail");
            }
        }

        private void btnModbusConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button toggles the link. A device that is not connected is pinged first and
                // is connected only on success; a failed ping does nothing and shows no message.
                if (!tcpModbus.Connected)
                {            
                    using System.Net.NetworkInformation.Ping pinger = new System.Net.NetworkInformation.Ping();
                    System.Net.NetworkInformation.PingReply reply = pinger.Send(tcpModbus.ModbusIPAddress, 120);

                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        tcpModbus.Connect();
                    }
                }
                else
                {
                    tcpModbus.Disconnect();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Connect Fail");
            }
        }

        private void ModbusBrowse_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Hide();
                if (this.Owner != null)
                {
                    this.Owner.Focus();
                }
            }
        }

        private void TvBrowse_MouseDoubleClick(object sender, EventArgs e)
        {
            TVItem t = sender as TVItem;
            // Group nodes and senders that are not TVItem are ignored.
            if (t == null || !t.isItem) return;
            // Sends one three-field string such as "MODHR,7,IP", unlike the five-field records
            // used for dragging.
            ItemDoubleClick?.Invoke(t.ItemID + "," + t.PLCTag + "," + tcpModbus.ModbusIPAddress);
        }
        public delegate void ItemDoubleClickHandler(string Item);
        public event ItemDoubleClickHandler ItemDoubleClick;

        private void TvBrowse_ItemDrag(object sender, EventArgs e)
        {
            // This query is deferred and is evaluated again by Count and the loop.
            var sel = tvBrowse.AllItems.Where(t => t.isSelected == true);

            // With nothing selected, no drag starts.
            if (sel.Count() < 1) return;

            string strDrag = "";

            foreach (var item in sel)
            {
                string slc = item.ItemID;
                // An item whose ItemID equals a group name gets that table's code; any other
                // ItemID is used as it is.
                if (item.ItemID == "Discrete Inputs") { slc = "MODDI"; }
                else if (item.ItemID == "Coils") { slc = "MODC"; }
                else if (item.ItemID == "Input Registers") { slc = "MODIR"; }
                else if (item.ItemID == "Holding Registers") { slc = "MODHR"; }

                // Each selected item adds the grid's five-field record "code,,number,IP,"; with two
                // items selected the text is "MODC,,5,IP,,MODHR,,7,IP" once the end commas are trimmed.
                strDrag = strDrag + slc + ",," + item.PLCTag + "," + tcpModbus.ModbusIPAddress + ",,";
            }

            DragDrop.DoDragDrop(tvBrowse, strDrag.TrimEnd(','), DragDropEffects.All);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the window alive so the static instance can be reopened. The flag
            // is set before the base call so that closing handlers see it.
            e.Cancel = true;
            this.Hide();
            base.OnClosing(e);
            if (this.Owner != null)
            {
                this.Owner.Focus();
            }
        }

    }
}
