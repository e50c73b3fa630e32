using Arction.Wpf.Charting;
using LightPlot;
using OPC;
using OPC.DataElements;
using PLCReadLib.Controls;
using PLCReadLib.Data;
using PLCReadLib.Drivers;
using libplctag;
using StripchartV.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WPFTools.Controls;
using WPFTools.Tools;

namespace StripchartV
{
	/// <summary>
	/// The open setup: pens, plots, scan settings, and the drivers that read the active pens.
	/// The first entry of each driver list is the driver its Setup tab shows.
	/// </summary>
	public class clsSetup : INotifyPropertyChanged
	{
		public static clsSetup Setup { get; } = new clsSetup();

		/// <summary>
		/// Version written to .st4 files. Version holds the version of the file last opened; a CSV
		/// has none (0), so MainWindow reads no trailer after it.
		/// </summary>
		public const int FileVersion = 10708;
		/// <summary>
		/// Plot passes without a new point before a pen is reported as not answering.
		/// </summary>
		const int MaxReadFails = 10;

		public event PropertyChangedEventHandler PropertyChanged;
		public delegate void ReadErrorEventHandler(string Tag, string Fault, string Details);
		public event ReadErrorEventHandler ReadError;

		public ObservableCollection<StripPen> Pens = new ObservableCollection<StripPen>();
		public List<PlotTabItem> Plots = new List<PlotTabItem>();
		public IEnumerable<StripPen> ActivePens = Enumerable.Empty<StripPen>();

		public int Version;
		public DateTime TriggerTime;
		public bool isLive, isDirty, isAutoScaleReqd;
		public string CSVExportFileName;

		public List<StripPen> ReadOPCPens, ReadLogixPens, ReadMicro8xxPens, ReadSLC500Pens, ReadPLC5Pens, ReadS7Pens, ReadModbusPens;
		public List<Logix> LogixItems, Micro8xxItems, SLC500Items, PLC5Items;
		public List<S7Driver> S7Items;
		public List<TCPModbus.TCPModbus> tcpModbusItems;

		DateTime _StartTime;
		public DateTime StartTime
		{
			get { return _StartTime; }
			set
			{
				_StartTime = value;
				NotifyPropertyChanged("StartTime");
			}
		}
		int _ScanRate;
		public int ScanRate
		{
			get { return _ScanRate; }
			set
			{
				_ScanRate = value;
				NotifyPropertyChanged("ScanRate");
			}
		}
		int _Buffer;
		/// <summary>
		/// Points kept per pen. StripPen.SetValues needs at least 1, so smaller values are ignored.
		/// </summary>
		public int Buffer
		{
			get { return _Buffer; }
			set
			{
				if (value < 1) { return; }
				_Buffer = value;
				NotifyPropertyChanged("Buffer");
			}
		}
		int _PreTrigger;
		public int PreTrigger
		{
			get { return _PreTrigger; }
			set
			{
				_PreTrigger = value;
				NotifyPropertyChanged("PreTrigger");
			}
		}
		int _PostTrigger;
		public int PostTrigger
		{
			get { return _PostTrigger; }
			set
			{
				_PostTrigger = value;
				NotifyPropertyChanged("PostTrigger");
			}
		}
		string _UnitText;
		public string UnitText
		{
			get { return _UnitText; }
			set
			{
				_UnitText = value;
				NotifyPropertyChanged("UnitText");
			}
		}
		SolidColorBrush _UnitBrush;
		/// <summary>
		/// The colour is also kept as a plain value, so that a log save on a worker thread can
		/// write it without touching the brush.
		/// </summary>
		Color _UnitColor;
		public SolidColorBrush UnitBrush
		{
			get { return _UnitBrush; }
			set
			{
				_UnitColor = value.Color;
				_UnitBrush = value;
				NotifyPropertyChanged("UnitBrush");
			}
		}

		void NotifyPropertyChanged(string PropertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
		}

		clsSetup()
		{
			OPCRead.opcRead.ReadEvent += OPCRead_ReadEvent;
			LogixBrowse.logixBrowse.Logix.DataReceived += Logix_DataReceived;
			Micro8xxBrowse.micro8xxBrowse.Micro8xx.DataReceived += Micro8xx_DataReceived;
			S7Browse.s7Browse.S7.DataReceived += S7_DataReceived;
			// MainWindow shows the errors of the Logix, Micro8xx and S7 tab drivers itself.
			SLC500.slc500.SLC500Logix.DataReceived += SLC500_DataReceived;
			SLC500.slc500.SLC500Logix.ErrorEvent += Driver_ErrorEvent;
			PLC5.plc5.PLC5Logix.DataReceived += PLC5_DataReceived;
			PLC5.plc5.PLC5Logix.ErrorEvent += Driver_ErrorEvent;
			New();
		}

		/// <summary>
		/// Default settings; the driver lists go back to the Setup tab drivers. MainWindow clears
		/// Pens and Plots before it calls this.
		/// </summary>
		public void New()
		{
			Version = FileVersion;
			StartTime = DateTime.Now;
			ScanRate = 100;
			Buffer = 100000;
			PreTrigger = 10;
			PostTrigger = 10;
			UnitText = "";
			UnitBrush = new SolidColorBrush(SystemColors.ControlColor);
			isLive = false;
			isAutoScaleReqd = false;
			isDirty = true;
			ActivePens = Enumerable.Empty<StripPen>();
			ReadOPCPens = new List<StripPen>();
			ReadLogixPens = new List<StripPen>();
			ReadMicro8xxPens = new List<StripPen>();
			ReadSLC500Pens = new List<StripPen>();
			ReadPLC5Pens = new List<StripPen>();
			ReadS7Pens = new List<StripPen>();
			ReadModbusPens = new List<StripPen>();
			LogixItems = new List<Logix> { LogixBrowse.logixBrowse.Logix };
			Micro8xxItems = new List<Logix> { Micro8xxBrowse.micro8xxBrowse.Micro8xx };
			SLC500Items = new List<Logix> { SLC500.slc500.SLC500Logix };
			PLC5Items = new List<Logix> { PLC5.plc5.PLC5Logix };
			S7Items = new List<S7Driver> { S7Browse.s7Browse.S7 };
			tcpModbusItems = new List<TCPModbus.TCPModbus> { TCPModbus.ModbusBrowse.modbusBrowse.tcpModbus };
		}

		#region Subscribe
		public bool OPCSubscribe()
		{
			ReadOPCPens = ActivePens.Where(t => t.DataType == enumDataType.OPC).ToList();
			return OPCRead.opcRead.Run(ReadOPCPens.Select(t => t.Tag).ToList());
		}

		// Without the extended features (MainWindow.ExtendedFeatures, the licence) Logix, Micro8xx, S7
		// and Modbus pens are not subscribed.
		public bool LogixSubscribe() => !MainWindow.ExtendedFeatures || Subscribe(enumDataType.Logix, ref ReadLogixPens, LogixItems, PlcType.ControlLogix, Logix_DataReceived);
		public bool Micro8xxSubscribe() => !MainWindow.ExtendedFeatures || Subscribe(enumDataType.Micro8xx, ref ReadMicro8xxPens, Micro8xxItems, PlcType.Micro800, Micro8xx_DataReceived);
		public bool SLC500Subscribe() => Subscribe(enumDataType.SLC500, ref ReadSLC500Pens, SLC500Items, PlcType.Slc500, SLC500_DataReceived);
		public bool PLC5Subscribe() => Subscribe(enumDataType.PLC5, ref ReadPLC5Pens, PLC5Items, PlcType.Plc5, PLC5_DataReceived);

		/// <summary>
		/// Subscribes each active pen of the type to the driver of its address, adding a driver for
		/// a new address. A tag the driver refuses is reported by the driver and left to
		/// CheckResponse; only an unexpected failure returns false.
		/// </summary>
		bool Subscribe(enumDataType dataType, ref List<StripPen> readPens, List<Logix> items, PlcType plcType, Logix.DataReceivedEventHandler received)
		{
			try
			{
				readPens = ActivePens.Where(t => t.DataType == dataType).ToList();
				// Looked up first: the Logix lookup moves the Logix tab driver to the pen's address.
				foreach (StripPen pen in readPens.Where(t => t.Format == enumFormat.Null || dataType == enumDataType.SLC500 || dataType == enumDataType.PLC5))
				{
					pen.Format = GetFormat(pen);
				}
				foreach (StripPen pen in readPens)
				{
					// Logix drivers are matched by IP and route path, the others by IP only.
					Logix logix = items.FirstOrDefault(t => t.IPAddress == pen.IPAddress && (dataType != enumDataType.Logix || t.RoutePath == pen.RoutePath));
					if (logix == null)
					{
						logix = new Logix();
						logix.PlcType = plcType;
						logix.IPAddress = pen.IPAddress;
						if (dataType == enumDataType.Logix) logix.RoutePath = pen.RoutePath;
						if (dataType == enumDataType.Micro8xx) logix.RoutePath = null;
						logix.DataReceived += received;
						logix.ErrorEvent += Driver_ErrorEvent;
						items.Add(logix);
					}
					if (logix.Tags.All(t => t.Tag != pen.Tag)) logix.Subscribe(pen.Tag, pen.Format);
				}
				return true;
			}
			catch (Exception ex)
			{
				ReadError?.Invoke("", dataType + " Subscribe", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// A pen with no format takes it from its controller: the Logix and Micro8xx browse windows
		/// look the tag up (pointed at the pen's address first, as MainWindow does). SLC 500 and
		/// PLC-5 pens take it from the file letter on every subscribe, as the tag may have changed.
		/// </summary>
		enumFormat GetFormat(StripPen pen)
		{
			if (pen.DataType == enumDataType.Logix)
			{
				LogixBrowse.logixBrowse.Logix.IPAddress = pen.IPAddress;
				LogixBrowse.logixBrowse.Logix.RoutePath = pen.RoutePath;
				return LogixBrowse.logixBrowse.GetFormat(pen.Tag);
			}
			if (pen.DataType == enumDataType.Micro8xx)
			{
				Micro8xxBrowse.micro8xxBrowse.Micro8xx.IPAddress = pen.IPAddress;
				return Micro8xxBrowse.micro8xxBrowse.GetFormat(pen.Tag);
			}
			return pen.DataType == enumDataType.SLC500 ? SLC500.slc500.GetFormat(pen.Tag) : PLC5.plc5.GetFormat(pen.Tag);
		}

		public bool S7Subscribe()
		{
			if (!MainWindow.ExtendedFeatures) return true;
			try
			{
				ReadS7Pens = ActivePens.Where(t => t.DataType == enumDataType.S7).ToList();
				foreach (StripPen pen in ReadS7Pens)
				{
					S7Driver s7 = S7Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.CpuType == pen.CpuType && t.Rack == pen.Rack && t.Slot == pen.Slot);
					if (s7 == null)
					{
						s7 = new S7Driver();
						s7.IPAddress = pen.IPAddress;
						s7.CpuType = pen.CpuType;
						s7.Rack = pen.Rack;
						s7.Slot = pen.Slot;
						s7.DataReceived += S7_DataReceived;
						s7.ErrorEvent += Driver_ErrorEvent;
						S7Items.Add(s7);
					}
					if (s7.Tags.All(t => t.Tag != pen.Tag)) s7.Subscribe(pen.Tag, pen.Format);
				}
				// Start opens the connection and hands it to the subscribed items.
				foreach (S7Driver s7 in S7Items.Where(t => t.Tags.Count > 0))
				{
					s7.Start();
				}
				return true;
			}
			catch (Exception ex)
			{
				ReadError?.Invoke("", "S7 Subscribe", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Rebuilds every client's items from the active Modbus pens (the client then rebuilds its
		/// block reads), adding a client with the Setup tab's port and unit address for a new IP,
		/// and connects the clients in use.
		/// MainWindow also calls this when a pen is switched on while live.
		/// </summary>
		public bool ModBusSubscribe()
		{
			if (!MainWindow.ExtendedFeatures) return true;
			try
			{
				ReadModbusPens = ActivePens.Where(t => t.isModbusType).ToList();
				foreach (TCPModbus.TCPModbus modbus in tcpModbusItems)
				{
					modbus.Items.Clear();
				}
				foreach (StripPen pen in ReadModbusPens)
				{
					TCPModbus.TCPModbus modbus = tcpModbusItems.FirstOrDefault(t => t.ModbusIPAddress == pen.IPAddress);
					if (modbus == null)
					{
						modbus = new TCPModbus.TCPModbus();
						modbus.ModbusIPAddress = pen.IPAddress;
						modbus.ModbusPort = tcpModbusItems[0].ModbusPort;
						modbus.ModbusAddress = tcpModbusItems[0].ModbusAddress;
						tcpModbusItems.Add(modbus);
					}
					modbus.Items.Add(pen.modbusItem);
				}
				// Connect throws when no device answers.
				foreach (TCPModbus.TCPModbus modbus in tcpModbusItems.Where(t => t.Items.Count > 0 && !t.Connected))
				{
					modbus.Connect();
				}
				return true;
			}
			catch (Exception ex)
			{
				ReadError?.Invoke("", "Modbus Subscribe", ex.Message);
				return false;
			}
		}

		public void LogixUnsubscribe() => Unsubscribe(LogixItems, ReadLogixPens);
		public void Micro8xxUnsubscribe() => Unsubscribe(Micro8xxItems, ReadMicro8xxPens);
		public void SLC500Unsubscribe() => Unsubscribe(SLC500Items, ReadSLC500Pens);
		public void PLC5Unsubscribe() => Unsubscribe(PLC5Items, ReadPLC5Pens);

		void Unsubscribe(List<Logix> items, List<StripPen> readPens)
		{
			foreach (Logix logix in items)
			{
				logix.Unsubscribe();
			}
			readPens.Clear();
		}

		public void S7Unsubscribe()
		{
			foreach (S7Driver s7 in S7Items)
			{
				s7.Unsubscribe();
				s7.Stop();
			}
			ReadS7Pens.Clear();
		}

		public void ModbusUnsubscribe()
		{
			foreach (TCPModbus.TCPModbus modbus in tcpModbusItems)
			{
				modbus.Items.Clear();
				modbus.Disconnect();
			}
			ReadModbusPens.Clear();
		}
		#endregion

		#region Read
		/// <summary>
		/// One scan of every driver. OPC, Logix and S7 answer through their events; the Modbus
		/// clients read in place and their items go to the pens here.
		/// </summary>
		public void Read()
		{
			OPCRead.opcRead.Read();
			foreach (Logix logix in LogixItems.Concat(Micro8xxItems).Concat(SLC500Items).Concat(PLC5Items))
			{
				logix.ReadAsync();
			}
			foreach (S7Driver s7 in S7Items)
			{
				s7.ReadAsync();
			}
			// A client that lost its connection faults its items.
			foreach (TCPModbus.TCPModbus modbus in tcpModbusItems.Where(t => t.Items.Count > 0))
			{
				modbus.Read();
			}
			// MainWindow may add a pen that ModBusSubscribe already listed, hence Distinct.
			foreach (StripPen pen in ReadModbusPens.Distinct().Where(t => !t.modbusItem.Faulted))
			{
				pen.AddPoint(pen.modbusItem.Data, (pen.modbusItem.Time - StartTime).TotalSeconds);
			}
		}

		void OPCRead_ReadEvent(List<OPCResult> Results)
		{
			double time = (DateTime.Now - StartTime).TotalSeconds;
			foreach (OPCResult result in Results)
			{
				if (!double.TryParse(result.Value, out double value))
				{
					if (!bool.TryParse(result.Value, out bool b)) continue;
					value = b ? 1 : 0;
				}
				foreach (StripPen pen in ReadOPCPens.Where(t => t.Tag == result.Tag).ToList())
				{
					pen.AddPoint(value, time);
				}
			}
		}

		public void Logix_DataReceived(Logix sender, string PlcAddress, double Value) => AddPoint(ReadLogixPens.Where(t => t.RoutePath == sender.RoutePath), sender.IPAddress, PlcAddress, Value);
		public void Micro8xx_DataReceived(Logix sender, string PlcAddress, double Value) => AddPoint(ReadMicro8xxPens, sender.IPAddress, PlcAddress, Value);
		public void SLC500_DataReceived(Logix sender, string PlcAddress, double Value) => AddPoint(ReadSLC500Pens, sender.IPAddress, PlcAddress, Value);
		public void PLC5_DataReceived(Logix sender, string PlcAddress, double Value) => AddPoint(ReadPLC5Pens, sender.IPAddress, PlcAddress, Value);
		public void S7_DataReceived(S7Driver sender, string PlcAddress, double Value) => AddPoint(ReadS7Pens, sender.IPAddress, PlcAddress, Value);

		void AddPoint(IEnumerable<StripPen> pens, string IPAddress, string Tag, double Value)
		{
			double time = (DateTime.Now - StartTime).TotalSeconds;
			foreach (StripPen pen in pens.Where(t => t.IPAddress == IPAddress && t.Tag == Tag).ToList())
			{
				pen.AddPoint(Value, time);
			}
		}

		void Driver_ErrorEvent(string Tag, string Fault, string Details)
		{
			ReadError?.Invoke(Tag, Fault, Details);
		}

		/// <summary>
		/// Runs before each plot. A pen that is not Faulted counts a fail when no new point came since
		/// the last plot (AddPoint resets the count); at MaxReadFails it is Faulted and reported once, unless its
		/// ReadState already shows the failure (MainWindow's ReadError sets Fail, new data sets Data,
		/// and Sample starts each pen at Normal, not Faulted, with no fails). A pen that answers again is no longer Faulted.
		/// </summary>
		public void CheckResponse()
		{
			foreach (StripPen pen in ActivePens)
			{
				if (pen.PointBuffer.Count > 0)
				{
					pen.Faulted = false;
				}
				else if (!pen.Faulted && ++pen.ReadFails >= MaxReadFails && pen.ReadState != PlotPen.enumReadState.Fail)
				{
					pen.Faulted = true;
					ReadError?.Invoke(pen.Tag, "No Response", "No value read in " + MaxReadFails + " scans");
				}
			}
		}
		#endregion

		#region Files
		/// <summary>
		/// .st4 layout: the setup header (Version, StartTime, ScanRate, Buffer, PreTrigger,
		/// PostTrigger, UnitText, unit colour ARGB), the pen count and each pen (StripPen.Save),
		/// then the plot count and each plot (format, pen setup count, each PlotPenSetup, index of
		/// the XY plot's X pen or -1). Points outside start..end are left out unless end is 0.
		/// MainWindow writes its trailer after this.
		/// </summary>
		public void Save(FileStream fileStream, double start, double end, bool ShowProgress)
		{
			VProgressBar progress = null;
			if (ShowProgress)
			{
				progress = new VProgressBar();
				progress.Show();
			}
			BinaryWriter bw = new BinaryWriter(fileStream);
			bw.Write(FileVersion);
			bw.Write(StartTime.ToBinary());
			bw.Write(ScanRate);
			bw.Write(Buffer);
			bw.Write(PreTrigger);
			bw.Write(PostTrigger);
			bw.Write(UnitText);
			bw.Write(new byte[] { _UnitColor.A, _UnitColor.R, _UnitColor.G, _UnitColor.B });
			bw.Write(Pens.Count);
			for (int i = 0; i < Pens.Count; i++)
			{
				Pens[i].Save(fileStream, start, end);
				progress?.SetValue(100 * (i + 1) / Pens.Count);
			}
			bw.Write(Plots.Count);
			foreach (PlotTabItem plot in Plots)
			{
				bw.Write((int)plot.PlotFormat);
				// Setups of pens deleted or cut since the last MakePlot are left out.
				List<PlotPenSetup> plotPens = plot.PlotPens.Where(t => Pens.Contains((StripPen)t.Pen)).ToList();
				bw.Write(plotPens.Count);
				foreach (PlotPenSetup plotPenSetup in plotPens)
				{
					// Index links the setup back to its pen on Open.
					plotPenSetup.Index = (ushort)Pens.IndexOf((StripPen)plotPenSetup.Pen);
					plotPenSetup.Save(bw);
				}
				bw.Write(plotPens.IndexOf(plot.XPen));
			}
			bw.Flush();
			progress?.Close();
		}

		/// <summary>
		/// Reads what Save writes. MainWindow has cleared the setup first, and its Init shows the
		/// pens and plots read here.
		/// </summary>
		public bool Open(FileStream fileStream)
		{
			BinaryReader br = new BinaryReader(fileStream);
			// StripPen.Open reads Version, so it is set before the pens.
			Version = br.ReadInt32();
			StartTime = DateTime.FromBinary(br.ReadInt64());
			ScanRate = br.ReadInt32();
			Buffer = br.ReadInt32();
			PreTrigger = br.ReadInt32();
			PostTrigger = br.ReadInt32();
			UnitText = br.ReadString();
			byte[] argb = br.ReadBytes(4);
			UnitBrush = new SolidColorBrush(Color.FromArgb(argb[0], argb[1], argb[2], argb[3]));
			int count = br.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				StripPen pen = new StripPen();
				pen.Open(fileStream);
				Pens.Add(pen);
			}
			count = br.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				PlotTabItem plot = new PlotTabItem();
				plot.PlotFormat = (enumPlotFormat)br.ReadInt32();
				int setups = br.ReadInt32();
				for (int k = 0; k < setups; k++)
				{
					PlotPenSetup plotPenSetup = new PlotPenSetup();
					plotPenSetup.Open(br);
					plotPenSetup.Init(Pens[plotPenSetup.Index], plot);
					plot.PlotPens.Add(plotPenSetup);
				}
				int xPen = br.ReadInt32();
				if (xPen >= 0) plot.XPen = plot.PlotPens[xPen];
				Plots.Add(plot);
			}
			// The pens keep the scales saved with them.
			isAutoScaleReqd = false;
			return true;
		}

		/// <summary>
		/// Writes the table that PlotTabItem.bwTable makes: the captions, then the rows (numbers
		/// in invariant culture, empty cells empty).
		/// </summary>
		public void ExportCSV(DataTable table)
		{
			try
			{
				using (StreamWriter sw = new StreamWriter(CSVExportFileName))
				{
					sw.WriteLine(string.Join(",", table.Columns.Cast<DataColumn>().Select(t => t.Caption)));
					foreach (DataRow row in table.Rows)
					{
						sw.WriteLine(string.Join(",", row.ItemArray.Select(t => t is double d ? d.ToString("R", CultureInfo.InvariantCulture) : t.ToString())));
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "File Export Error");
			}
		}

		/// <summary>
		/// A CSV holds no setup, so Version becomes 0 and MainWindow reads no trailer after it.
		/// </summary>
		public bool OpenCSV(FileStream fileStream)
		{
			Version = 0;
			if (!ReadCSV(fileStream, false)) return false;
			Plots.Add(new PlotTabItem());
			return true;
		}

		public bool ImportCSV(FileStream fileStream) => ReadCSV(fileStream, true);

		/// <summary>
		/// Reads a CSV as ExportCSV writes it: either a "Time" column and a value column per pen, or
		/// a "label Time" and "label" column pair per pen. Times are seconds since StartTime or dates
		/// (yyyy/MM/dd HH:mm:ss.fff); on Open the first date becomes StartTime. Open makes an active
		/// pen per value column; Import puts each column into the pen of that label, or a new pen, and
		/// makes it active.
		/// </summary>
		bool ReadCSV(FileStream fileStream, bool import)
		{
			string[] lines;
			using (StreamReader sr = new StreamReader(fileStream))
			{
				lines = sr.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			}
			if (lines.Length < 1) return false;
			string[] head = lines[0].Split(',');
			bool pairs = head.Length % 2 == 0 && Enumerable.Range(0, head.Length / 2).All(i => head[2 * i] == head[2 * i + 1] + " Time");
			Dictionary<int, List<SeriesPoint>> columns = new Dictionary<int, List<SeriesPoint>>();
			for (int c = 1; c < head.Length; c += pairs ? 2 : 1)
			{
				columns[c] = new List<SeriesPoint>();
			}
			DateTime? start = import ? StartTime : (DateTime?)null;
			foreach (string[] fields in lines.Skip(1).Select(t => t.Split(',')))
			{
				foreach (var column in columns.Where(t => t.Key < fields.Length))
				{
					string time = fields[pairs ? column.Key - 1 : 0];
					if (!double.TryParse(fields[column.Key], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)) continue;
					if (!double.TryParse(time, NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
					{
						if (!DateTime.TryParseExact(time, "yyyy/MM/dd HH:mm:ss.fff", CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date)) continue;
						if (start == null) start = StartTime = date;
						x = (date - start.Value).TotalSeconds;
					}
					column.Value.Add(new SeriesPoint(x, y));
				}
			}
			foreach (var column in columns)
			{
				StripPen pen = import ? Pens.FirstOrDefault(t => t.Label == head[column.Key]) : null;
				if (pen == null)
				{
					pen = new StripPen { Label = head[column.Key], Color = ColorTools.FavColorDB(Pens.Count), Active = true };
					Pens.Add(pen);
				}
				pen.Active = true;
				pen.ClearData();
				SeriesPoint[] points = column.Value.ToArray();
				pen.PointLineSeries.AddPoints(points, false);
				pen.ZoomPointLineSeries.AddPoints(points, false);
				if (points.Length > 0) pen.RedValue = points.Last().Y;
			}
			isDirty = true;
			isAutoScaleReqd = true;
			return true;
		}

		/// <summary>
		/// Files of StripchartV 3 (.st3) and .tvd files: their layout is not known here, so they are
		/// not read.
		/// </summary>
		public bool OpenST3(FileStream fileStream) => CannotRead(".st3");
		public bool OpenTVD(FileStream fileStream, string Filename) => CannotRead(".tvd");

		bool CannotRead(string kind)
		{
			MessageBox.Show("StripchartV cannot read " + kind + " files.", "Open");
			return false;
		}
		#endregion
	}
}
