/*
 * Represents one plotted signal read from a PLC or Modbus device. It holds the connection settings
 * (DataType, IPAddress, CpuType, Rack, Slot, RoutePath and modbusItem), converts raw reads into
 * engineering units, and collects them in PointBuffer through AddPoint until SetValues flushes
 * them into the chart series and evaluates the trigger. Changing any of DataLo, DataHi, EULo or
 * EUHi rescales the points already plotted. Open, Save, MakeFromArr and CopyToArr all share one
 * layout: a 700-byte header at fixed offsets, then 16 bytes per point, then a 60-byte trailer that
 * the base class handles.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;

using LightPlot;

using PLCReadLib.Data;

using S7.Net;

using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using TCPModbus;
using WPFTools.Tools;

using static StripchartV.clsSetup;

namespace StripchartV.Data
{
	

	/// <summary>
	/// Class properties to represent a line on the plot.
	/// </summary>
	public class StripPen : PlotPen, ICloneable
	{
		/// <summary>
		/// The enum DataType.
		/// </summary>
		private enumDataType _DataType;

		/// <summary>
		/// The Logix ID.
		/// </summary>
		public int LogixID;

		private string _Tag = "Tag";

		/// <summary>
		/// The Tag.
		/// </summary>
		public string Tag
		{
			get { return _Tag; }
			set
			{
				// The getter is compared with the new value, so assigning the current tag raises
				// no notification and leaves modbusItem unchanged.
				if (Tag == value) { return; }
				int v;
				// This runs for every DataType, so a numeric tag also updates modbusItem.Address
				// on a pen that is not Modbus.
				if (int.TryParse(value, out v)) { modbusItem.Address = v; }
				// Modbus pens keep only integer tags. Text such as "40001" is stored and sets the
				// address to 40001; non-numeric text such as "Tank.Level" falls back to tag "1"
				// and address 1.
				if (isModbusType)
				{
					if (int.TryParse(value, out v))
					{
						_Tag = value;
						modbusItem.Address = v;
					}
					else
					{
						_Tag = "1";
						modbusItem.Address = 1;
					}
				}
				else
				{
					_Tag = value;
				}
				NotifyPropertyChanged("Tag");
			}
		}

		/// <summary>
		/// Gets or sets the DataType.
		/// </summary>
		public enumDataType DataType
		{
			get { return _DataType; }
			set
			{
				if (_DataType == value) { return; }

				_DataType = value;
				// A favourite address is loaded only while IPAddress still holds the initial
				// default, so an address the user already chose is kept when the type changes.
				if (DataType == enumDataType.Logix && IPAddress == "192.168.1.3")
				{
					IPAddress = RegistryTools.GetFavIP("Logix");
				}
				else if (DataType == enumDataType.Micro8xx && IPAddress == "192.168.1.3")
				{
					IPAddress = RegistryTools.GetFavIP("Micro8xx");
				}
				else if (DataType == enumDataType.S7 && IPAddress == "192.168.1.3")
				{
					IPAddress = RegistryTools.GetFavIP("S7");
					CpuType = CpuType.S71200;
					Rack = 0;
					Slot = 1;
				}
				else if (isModbusType)
				{
					// Re-assigning the tag through the setter makes it follow the Modbus integer
					// rule now that the type is Modbus.
					Tag = modbusItem.Address.ToString();
					if (IPAddress == "192.168.1.3") { IPAddress = RegistryTools.GetFavIP("TCPModbus"); }

					// The cast arithmetic relies on the order of the enum: Modbus DataType values
					// map to ModbusType by subtracting 3, and those above 4 are forced to Decimal.
					if ((int)DataType > 4)
					{
						ModFormat = enumModFormat.Decimal;
					}
					modbusItem.ModbusType = (enumModbusType)((int)DataType - 3);
				}
				else if (DataType == enumDataType.SLC500 && IPAddress == "192.168.1.3")
				{
					IPAddress = RegistryTools.GetFavIP("SLC500");
				}
				else if (DataType == enumDataType.PLC5 && IPAddress == "192.168.1.3")
				{
					IPAddress = RegistryTools.GetFavIP("PLC5");
				}

				// IPAddress and isModbusType are both derived from DataType, so the view is told
				// to refresh them as well.
				NotifyPropertyChanged("DataType");
				NotifyPropertyChanged("IPAddress");
				NotifyPropertyChanged("isModbusType");


			}
		}

		/// <summary>
		/// True for the four Modbus register and bit types. Tag coercion, the DataType defaults and
		/// the modbusItem mapping all depend on this test.
		/// </summary>
		public bool isModbusType
		{
			get
			{
				return (DataType == enumDataType.DiscInput |
					DataType == enumDataType.Coil |
					DataType == enumDataType.InputReg |
					DataType == enumDataType.HoldReg);
			}
		}

		private string _IPAddress = "192.168.1.3";
		/// <summary>
		/// Gets or sets the IPAddress.
		/// </summary>
		public string IPAddress
		{
			get
			{
				// OPC pens report an empty address whatever is stored, but the stored value
				// survives switching back to another type.
				if (DataType == enumDataType.OPC)
				{
					return "";
				}
				else
				{
					return _IPAddress;
				}
			}
			set
			{
				// Text that does not parse as an IP address is ignored without error. Parsed text
				// is stored in its normalised ToString form.
				if (System.Net.IPAddress.TryParse(value, out System.Net.IPAddress ip))
				{
					_IPAddress = ip.ToString();
					NotifyPropertyChanged("IPAddress");
				}
			}
		}

		/// <summary>
		/// The RoutePath.
		/// </summary>
		private string _RoutePath = "1,0";

		/// <summary>
		/// Gets or sets the RoutePath.
		/// </summary>
		public string RoutePath
		{
			get { return _RoutePath; }
			set
			{
				// Empty text is rejected, so RoutePath always keeps at least its "1,0" default.
				if (_RoutePath == value || value == "") { return; }
				_RoutePath = value;
				NotifyPropertyChanged("RoutePath");
			}
		}

		/// <summary>
		/// The Format.
		/// </summary>
		private enumFormat _Format;

		/// <summary>
		/// Gets or sets the Format.
		/// </summary>
		public enumFormat Format
		{
			get { return _Format; }
			set
			{
				_Format = value;
				NotifyPropertyChanged("Format");
			}
		}

		private bool _isDataFormat;
		public bool isDataFormat
		{
			get { return _isDataFormat; }
			set
			{
				_isDataFormat = value;
				NotifyPropertyChanged("isDataFormat");
			}
		}
		/// <summary>
		/// Gets the FormatValues.
		/// </summary>
		public System.Collections.Generic.IEnumerable<enumFormat> FormatValues
		{
			get
			{
				return Enum.GetValues(typeof(enumFormat)).Cast<enumFormat>();
			}
		}

		/// <summary>
		/// The Rack.
		/// </summary>
		private short _Rack;

		/// <summary>
		/// Gets or sets the Rack.
		/// </summary>
		public short Rack
		{
			get { return _Rack; }
			set
			{
				_Rack = value;
				NotifyPropertyChanged("Rack");
			}
		}

		/// <summary>
		/// The Slot.
		/// </summary>
		private short _Slot = 1;

		/// <summary>
		/// Gets or sets the Slot.
		/// </summary>
		public short Slot
		{
			get { return _Slot; }
			set
			{
				_Slot = value;
				NotifyPropertyChanged("Slot");
			}
		}

		/// <summary>
		/// The CpuType.
		/// </summary>
		private CpuType _CpuType = CpuType.S71200;

		/// <summary>
		/// Gets or sets the CpuType.
		/// </summary>
		public CpuType CpuType
		{
			get { return _CpuType; }
			set
			{
				_CpuType = value;
				NotifyPropertyChanged("CpuType");
			}
		}

		/// <summary>
		/// Gets the CpuTypeValues.
		/// </summary>
		public System.Collections.Generic.IEnumerable<CpuType> CpuTypeValues
		{
			get
			{
				return Enum.GetValues(typeof(CpuType)).Cast<CpuType>();
			}
		}

		/// <summary>
		/// The ModbusItem.
		/// </summary>
		public TCPModbus.ModbusItem modbusItem = new ModbusItem();

		/// <summary>
		/// Gets or sets the ModFormat.
		/// </summary>
		public enumModFormat ModFormat
		{
			get { return modbusItem.ModFormat; }
			set
			{
				if (modbusItem.ModFormat == value) { return; }
				modbusItem.ModFormat = value;
				NotifyPropertyChanged("ModFormat");
			}
		}

		/// <summary>
		/// Gets or sets the ModSwap.
		/// </summary>
		public enumModSwap ModSwap
		{
			get { return modbusItem.ModSwap; }
			set
			{
				if (modbusItem.ModSwap == value) { return; }
				modbusItem.ModSwap = value;
				NotifyPropertyChanged("ModSwap");
			}
		}

		/// <summary>
		/// The Active.
		/// </summary>
		private bool _Active;

		/// <summary>
		/// Gets or sets the Active.
		/// </summary>
		public bool Active
		{
			get { return _Active; }
			set
			{
				if (_Active == value) { return; }
				_Active = value;
				// Deactivating a pen also sets its read state to Off. Activating it leaves
				// ReadState for the reading code to set.
				if (!value)
				{
					ReadState = enumReadState.Off;
				}
				NotifyPropertyChanged("Active");
			}
		}

		private double _DataHi = 100;
		public double DataHi
		{
			get { return _DataHi; }
			set
			{
				if (_DataHi == value) { return; }
				// RescaleData runs before the field is stored because it reads the old limits
				// through the properties and takes the new limits as arguments.
				RescaleData(DataLo, value, EULo, EUHi);
				_DataHi = value;
				NotifyPropertyChanged("DataHi");
			}
		}

		private double _DataLo;
		public double DataLo
		{
			get { return _DataLo; }
			set
			{
				if (_DataLo == value) { return; }
				RescaleData(value, DataHi, EULo, EUHi);
				_DataLo = value;
				NotifyPropertyChanged("DataLo");
			}
		}

		private double _EUHi = 100;
		public double EUHi
		{
			get { return _EUHi; }
			set
			{
				if (_EUHi == value) { return; }
				RescaleData(DataLo, DataHi, EULo, value);
				_EUHi = value;
				NotifyPropertyChanged("EUHi");
			}
		}

		private double _EULo;
		public double EULo
		{
			get { return _EULo; }
			set
			{
				if (_EULo == value) { return; }
				RescaleData(DataLo, DataHi, value, EUHi);
				_EULo = value;
				NotifyPropertyChanged("EULo");
			}
		}

		/// <summary>
		/// This field is shared by every pen. It holds the largest X flushed by SetValues and is
		/// reset to 0 by New.
		/// </summary>
		public static double XMax;
		private Data.enumTrigger _Trigger;
		public Data.enumTrigger Trigger
		{
			get { return _Trigger; }
			set
			{
				_Trigger = value;
				NotifyPropertyChanged("Trigger");
				// Choosing no trigger also clears any trigger state that is latched.
				if (value == enumTrigger.None) { isTriggered = false; }
			}
		}
		private double _TriggerValue;
		public double TriggerValue
		{
			get { return _TriggerValue; }
			set
			{
				_TriggerValue = value;
				NotifyPropertyChanged("TriggerValue");
			}
		}
		private Boolean _isTriggered;
		public Boolean isTriggered
		{
			get { return _isTriggered; }
			set
			{
				if (_isTriggered != value)
				{
					_isTriggered = value;
					NotifyPropertyChanged("isTriggered");
				}
			}

		}
		public bool isHidden
		{
			get
			{
				if (Group.Length < 1) { return false; }
				// Only collapsed groups hide pens, and the first pen of the group stays visible as
				// the row that expands and collapses the group. Pens without a group are never
				// hidden.
				return !(FirstofGroup) && ExpString == "+";
			}
		}

		/// <summary>
		///  for Expand/Collapse in View
		/// </summary>
		private string _ExpString = "-";

		public string ExpString
		{
			get
			{
				if (Group.Length < 1) { return ""; }
				return _ExpString;
			}
			set
			{
				_ExpString = value; NotifyPropertyChanged("ExpString");
				NotifyPropertyChanged("isHidden");
			}
		}

		public bool FirstofGroup
		{
			get
			{
				if (Group.Length < 1)
				{
					return (false);
				}
				else
				{
					// The first pen in clsSetup.Setup.Pens whose Group matches is compared with
					// this pen using ==, so only one pen per group reports true.
					return this == clsSetup.Setup.Pens.Where(t => t.Group == Group).FirstOrDefault();
				}
			}
		}

		/// <summary>
		/// Force notification
		/// </summary>
		public bool Notify = true;
		#region Constructor
		public StripPen()
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StripPen" /> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		public StripPen(string tag)
		{
			// The tag text is split into a Tag and a display Label.
			SetTag(tag);
		}
		#endregion Constructor

		/// <summary>
		/// The New.
		/// </summary>
		public void New()
		{
			// The tag is set while DataType is still the old value. If that type is Modbus, "Tag"
			// is coerced to "1" before DataType becomes OPC.
			Tag = "Tag";
			Trigger = Data.enumTrigger.None;
			DataType = enumDataType.OPC;
			TriggerValue = 0;
			// Resets the shared XMax for all pens, not only for this one.
			XMax = 0;
			isTriggered = false;
			ModFormat = enumModFormat.Decimal;
		}

		/// <summary>
		/// Sets the tag.
		/// </summary>
		/// <param name="tag">The tag.</param>
		public void SetTag(string tag)
		{
			Label = tag;
			string[] split = null;
			// "tag|;My_Label" stores tag "tag" and, because "My Label" is longer than two
			// characters, uses it as the label. Shorter text after the separator leaves the whole
			// input string as the label.
			if (tag.Contains("|;"))
			{
				split = tag.Split(new string[] { "|;" }, StringSplitOptions.None);
				tag = split[0];
				var label = split[1].Replace("_", " ");

				if (label.Length > 2) { Label = label; }
			}
			// For tags ending in Val the label is the segment before the last one, so
			// "Line1.Temp.Val" gives the label "Temp".
			if (Label.EndsWith("Val"))
			{
				split = tag.Split('.');
				if (split.Length > 1)
				{
					Label = split[split.Length - 2];
				}
				Tag = tag;
				return;
			}
			// For array, timer and input/output member names the label keeps the last two
			// segments, so "Mtr.Timer.ACC" gives "Timer.ACC".
			if (Label.Contains(".Val[") || Label.EndsWith("ACC") || Label.EndsWith("DN")
				|| Label.EndsWith("EN") || Label.EndsWith("TT") || Label.EndsWith("In")
				|| Label.EndsWith("In1") || Label.EndsWith("In2") || Label.EndsWith("Out"))
			{
				split = tag.Split('.');
				if (split.Length > 1)
				{
					Label = split[split.Length - 2] + "." + split[split.Length - 1];
				}
				Tag = tag;
				return;
			}

			// Otherwise the label is whatever follows the last '.', then the last '/', then the
			// last ']', each applied in turn to the tag text.
			if (Label.Contains('.'))
			{
				split = tag.Split('.');
				Label = split.Last();
			}
			if (Label.Contains('/'))
			{
				split = tag.Split('/');
				Label = split.Last();
			}

			if (Label.Contains(']'))
			{
				split = tag.Split(']');
				Label = split.Last();
			}

			// A result shorter than two characters, such as an empty remainder after a trailing
			// '.', falls back to the whole tag.
			if (Label.Length < 2) { Label = tag; }
			Tag = tag;
		}

		/// <summary>
		/// The ReadFails.
		/// </summary>
		public int ReadFails;

		/// <summary>
		/// The Faulted.
		/// </summary>
		public bool Faulted;

		/// <summary>
		/// Adds the point.
		/// </summary>
		/// <param name="RawValue">The RawValue.</param>
		/// <param name="Time">The Time.</param>
		public void AddPoint(double RawValue, double Time)
		{
			// A successful read resets the failure counter.
			ReadFails = 0;
			PointBuffer.Add(new SeriesPoint(Time, FromRaw(RawValue)));
		}

		/// <summary>
		/// The PointBuffer.
		/// </summary>
		public List<SeriesPoint> PointBuffer = new List<SeriesPoint>();

		/// <summary>
		/// Sets the values.
		/// </summary>
		public void SetValues(int Buffer)
		{
			// With nothing buffered, the series, RedValue and trigger state all stay untouched.
			if (PointBuffer.Count > 0)
			{
				ReadState = enumReadState.Data;
				// Both series get the same buffered points, but the zoom series gets them only
				// while the chart is zoomed.
				PointLineSeries.AddPoints(PointBuffer.ToArray(), false);
				if (ChartControl.chartControl.isZoomed)
				{
					ZoomPointLineSeries.AddPoints(PointBuffer.ToArray(), false);
				}
				// Each pass deletes every point whose X lies within 1 of the oldest point in each
				// series. This repeats until the main series holds no more than Buffer points, so
				// one pass can remove more than a single sample.
				while (PointLineSeries.PointCount > Buffer)
				{
					if (PointLineSeries.PointCount > 1)
					{
						PointLineSeries.DeletePointsBeforeX(PointLineSeries.Points[0].X + 1);
					}

					if (ZoomPointLineSeries.PointCount > 1)
					{
						ZoomPointLineSeries.DeletePointsBeforeX(ZoomPointLineSeries.Points[0].X + 1);
					}
				}

				// RedValue becomes the newest scaled value, and the trigger is tested against it.
				RedValue = PointBuffer.Last().Y;
				XMax = Math.Max(XMax, PointBuffer.Last().X);
				// Triggers are tested only once the series holds more than five points.
				if (Trigger != enumTrigger.None && PointLineSeries.PointCount > 5)
				{
					if (Trigger == enumTrigger.Rising)
					{
						// Rising latches once the value reaches TriggerValue and clears only when
						// it drops below. With TriggerValue 10, the values 8, 12, 15, 9 give
						// false, true, true, false.
						if (!isTriggered && RedValue >= TriggerValue)
						{
							isTriggered = true;
						}
						else if (RedValue < TriggerValue)
						{
							isTriggered = false;
						}
					}
					else if (Trigger == enumTrigger.Falling)
					{
						if (!isTriggered && RedValue <= TriggerValue)
						{
							isTriggered = true;
						}
						else if (RedValue > TriggerValue)
						{
							isTriggered = false;
						}
					}
					else
					{
						isTriggered = false;
					}
				}
				PointBuffer.Clear();

			}
		}

		/// <summary>
		/// Convert from raw value to scaled EU value
		/// </summary>
		/// <param name="RawValue"></param>
		/// <returns></returns>
		private double FromRaw(double RawValue)
		{
			// A zero raw span returns 0 instead of dividing by zero.
			if (DataHi == DataLo) { return 0; }
			// Linear map from raw units to EU. With DataLo 4, DataHi 20, EULo 0 and EUHi 100, a
			// raw value of 12 gives (8 / 16) * 100 + 0 = 50.
			return (((RawValue - DataLo) / (DataHi - DataLo)) * (EUHi - EULo)) + EULo;
		}

		/// <summary>
		/// The ClearData.
		/// </summary>
		/// <param name="start">The start.</param>
		/// <param name="end">The end.</param>
		public void ClearData(double start, double end)
		{
			if (PointLineSeries.PointCount < 1) { return; }
			// Only points with X inside [start, end], ends included, are kept, in both the plotted
			// series and the unflushed buffer.
			var buf = PointLineSeries.Points.Where(t => t.X >= start && t.X <= end).ToArray();
			PointBuffer = PointBuffer.Where(t => t.X >= start && t.X <= end).ToList();
			PointLineSeries.Clear();
			PointLineSeries.AddPoints(buf, false);
			if (PointLineSeries.PointCount < 1) { return; }
			// RedValue follows the newest point that survived. If the window keeps nothing, the
			// early return leaves RedValue unchanged.
			RedValue = buf.Last().Y;
		}

		/// <summary>
		/// The clear data.
		/// </summary>
		public void ClearData()
		{
			isTriggered = false;
			PointLineSeries.Clear();
			ZoomPointLineSeries.Clear();
			XYPointLineSeries.Clear();
			XYZoomPointLineSeries.Clear();
			PointBuffer.Clear();
		}

		/// <summary>
		/// Clone the StripPen object
		/// </summary>
		/// <returns>object</returns>
		public object Clone()
		{
			// These property assignments run through their setters. MakeFromArr then overwrites
			// them from this pen's byte image.
			StripPen pen = new StripPen
			{
				Active = Active,
				DataType = DataType,
				Format = Format,
				DataHi = DataHi,
				DataLo = DataLo,
				EUHi = EUHi,
				EULo = EULo,
				ExpString = ExpString,
				Group = Group,
				Label = Label,
				CpuType = CpuType,
				Rack = Rack,
				Slot = Slot,
				RoutePath = RoutePath,
				Tag = Tag
			};
			// The round trip through CopyToArr also copies the plotted points and the base class's
			// 60-byte trailer into the clone.
			pen.MakeFromArr(CopyToArr());
			return pen;
		}

		/// <summary> Open pen and data from the file stream </summary>
		/// <param name="fstream">FileStream  the file stream handle</param>
		/// <returns> void </returns>
		public void Open(FileStream fstream)
		{
			_isTriggered = false;
			BinaryReader binreader = new BinaryReader(fstream);
			byte[] bvals = new byte[700];

			// The fixed 700-byte header comes first. Offsets below match those written by Save.
			bvals = binreader.ReadBytes(700);

			//pen label char[60] offset 0
			Label = Encoding.UTF8.GetString(bvals, 0, 60).TrimEnd('\0');
			// DataType is applied only for values 0 to 9. It is set before Tag so that the Tag
			// setter already applies the Modbus rule.
			int en = BitConverter.ToInt32(bvals, 220);
			if (en >= 0 && en < 10)
			{
				DataType = (enumDataType)en;
			}
			//pen tag char[100] offset 120
			Tag = Encoding.UTF8.GetString(bvals, 120, 100).TrimEnd('\0');
			ModFormat = (enumModFormat)BitConverter.ToInt32(bvals, 224);
			IPAddress = Encoding.UTF8.GetString(bvals, 228, 15).TrimEnd('\0');
			ModSwap = (enumModSwap)BitConverter.ToInt32(bvals, 243);
			Format = (enumFormat)BitConverter.ToInt32(bvals, 247);
			// For files whose recorded Setup.Version is below 10708, Micro8xx pens have their
			// stored Format moved up by one.
			if (Setup.Version < 10708 && DataType == enumDataType.Micro8xx)
			{
				Format = Format + 1;
			}
			CpuType = (CpuType)BitConverter.ToInt16(bvals, 251);
			Rack = BitConverter.ToInt16(bvals, 253);
			Slot = BitConverter.ToInt16(bvals, 255);
			RoutePath = Encoding.UTF8.GetString(bvals, 257, 23).TrimEnd('\0');
			Active = BitConverter.ToBoolean(bvals, 320);
			RedValue = BitConverter.ToDouble(bvals, 321);

			// The scale limits go straight into the backing fields, so loading does not run
			// RescaleData against the pen's previous limits. Text that fails to parse keeps the
			// current value.
			if (Double.TryParse(Encoding.UTF8.GetString(bvals, 330, 20).TrimEnd('\0'), out double v)) { _DataHi = v; }
			if (Double.TryParse(Encoding.UTF8.GetString(bvals, 370, 20).TrimEnd('\0'), out v)) { _DataLo = v; }
			if (Double.TryParse(Encoding.UTF8.GetString(bvals, 410, 20).TrimEnd('\0'), out v)) { _EUHi = v; }
			if (Double.TryParse(Encoding.UTF8.GetString(bvals, 450, 20).TrimEnd('\0'), out v)) { _EULo = v; }
			if (Double.TryParse(Encoding.UTF8.GetString(bvals, 490, 20).TrimEnd('\0'), out v)) { Max = v; }
			if (Double.TryParse(Encoding.UTF8.GetString(bvals, 530, 20).TrimEnd('\0'), out v)) { Min = v; }
			// "Falling" and "None" are matched exactly. Any other text, including empty text,
			// becomes Rising.
			string s = Encoding.UTF8.GetString(bvals, 571, 20).TrimEnd('\0');
			if (s == "Falling")
			{
				Trigger = enumTrigger.Falling;
			}
			else if (s == "None")
			{
				Trigger = enumTrigger.None;
			}
			else
			{
				Trigger = enumTrigger.Rising;
			}
			// Unlike the scale limits, the trigger value is parsed strictly, so text that does not
			// parse throws.
			TriggerValue = Double.Parse(Encoding.UTF8.GetString(bvals, 611, 20).TrimEnd('\0'));
			
			int pts = BitConverter.ToInt32(bvals, 651);
			// The point count must fit in the bytes left in the stream at 16 bytes per point. For
			// example, 1600 remaining bytes allow at most 100 points, which stops a bad count from
			// causing a huge allocation.
			if (pts < 0 || pts > (fstream.Length - fstream.Position) / 16)
			{
				throw new InvalidDataException("Invalid point count in chart file.");
			}

			PointLineSeries.Points = new SeriesPoint[pts];
			Group = Encoding.UTF8.GetString(bvals, 657, 20).TrimEnd('\0');
			bvals = new byte[16 * pts];
			bvals = binreader.ReadBytes(bvals.Length);
			for (int i = 0; i < pts; i++)
			{
				PointLineSeries.Points[i].X = BitConverter.ToDouble(bvals, i * (sizeof(double) * 2));
				PointLineSeries.Points[i].Y = BitConverter.ToDouble(bvals, i * (sizeof(double) * 2) + 8);
			}

			// The zoom series starts as a copy of the full series so both views show the loaded
			// data.
			ZoomPointLineSeries.Points = new SeriesPoint[pts];
			PointLineSeries.Points.CopyTo(ZoomPointLineSeries.Points, 0);

			// The base class reads its own data from the stream position that follows the points.
			base.Open(fstream);
			
		}


		/// <summary>
		/// Save all pen data from the plot, stop saving at 'end'
		/// </summary>
		/// <param name="fstream">FileStream  the .Strp file stream handle</param>
		/// <param name="end">double  stop saving at the end </param>
		/// <returns>void </returns>
		public void Save(FileStream fstream, double start, double end)
		{

			////// Writing to File Elements

			BinaryWriter binwriter = new BinaryWriter(fstream);
			// Unused header bytes stay zero. Open and MakeFromArr strip those zeros with
			// TrimEnd('\0').
			byte[] bvals = new byte[700];

			// Label 
			Encoding.UTF8.GetBytes(Label).CopyTo(bvals, 0);
			// Tag: at most the 100 bytes before DataType
			byte[] tag = Encoding.UTF8.GetBytes(Tag);
			// Only the first 100 bytes of the tag are written, so a long tag cannot run into the
			// DataType field at offset 220.
			Array.Copy(tag, 0, bvals, 120, Math.Min(tag.Length, 100));
			BitConverter.GetBytes((int)DataType).CopyTo(bvals, 220);
			BitConverter.GetBytes((int)ModFormat).CopyTo(bvals, 224);
			Encoding.UTF8.GetBytes(IPAddress).CopyTo(bvals, 228);
			BitConverter.GetBytes((int)ModSwap).CopyTo(bvals, 243);
			BitConverter.GetBytes((int)Format).CopyTo(bvals, 247);
			BitConverter.GetBytes((ushort)CpuType).CopyTo(bvals, 251);
			BitConverter.GetBytes(Rack).CopyTo(bvals, 253);
			BitConverter.GetBytes(Slot).CopyTo(bvals, 255);
			Encoding.UTF8.GetBytes(RoutePath).CopyTo(bvals, 257);
			BitConverter.GetBytes(Active).CopyTo(bvals, 320); //1 byte
			BitConverter.GetBytes(RedValue).CopyTo(bvals, 321); //8 bytes
			
			// Scale values are written as text with ten significant digits, so a small span keeps
			// its limits apart.
			Encoding.UTF8.GetBytes(DataHi.ToString("G10")).CopyTo(bvals, 330);
			Encoding.UTF8.GetBytes(DataLo.ToString("G10")).CopyTo(bvals, 370);
			Encoding.UTF8.GetBytes(EUHi.ToString("G10")).CopyTo(bvals, 410);
			Encoding.UTF8.GetBytes(EULo.ToString("G10")).CopyTo(bvals, 450);
			Encoding.UTF8.GetBytes(Max.ToString("N3")).CopyTo(bvals, 490);
			Encoding.UTF8.GetBytes(Min.ToString("N3")).CopyTo(bvals, 530);
			Encoding.UTF8.GetBytes(Trigger.ToString()).CopyTo(bvals, 571);
			Encoding.UTF8.GetBytes(TriggerValue.ToString()).CopyTo(bvals, 611);

			Encoding.UTF8.GetBytes(Group).CopyTo(bvals, 657);

			int c;
			// An end of 0 saves every point. Any other value saves only the points with X in
			// [start, end], and the header count is written to match.
			if (end != 0)
			{
				List<SeriesPoint> pts = PointLineSeries.Points.Where(t => t.X >= start && t.X <= end).ToList();
				BitConverter.GetBytes(pts.Count).CopyTo(bvals, 651);
				//*********** Write strp header  *******************
				binwriter.Write(bvals);
				c = pts.Count;
				bvals = new byte[c * 16];

				for (int i = 0; i < pts.Count; i++)
				{
					BitConverter.GetBytes(pts[i].X).CopyTo(bvals, i * (16));
					BitConverter.GetBytes(pts[i].Y).CopyTo(bvals, i * (16) + 8);
				}
			}
			else
			{
				c = PointLineSeries.PointCount;
				BitConverter.GetBytes(c).CopyTo(bvals, 651);
				//*********** Write strp header  *******************
				binwriter.Write(bvals);
				bvals = new byte[c * 16];

				for (int i = 0; i < PointLineSeries.PointCount; i++)
				{
					BitConverter.GetBytes(PointLineSeries.Points[i].X).CopyTo(bvals, i * (16));
					BitConverter.GetBytes(PointLineSeries.Points[i].Y).CopyTo(bvals, i * (16) + 8);
				}
			}
			binwriter.Write(bvals);
			// The base class data follows the point block in the same stream.
			base.Save(fstream);

		}




		/// <summary>
		/// The MakeFromArr.
		/// </summary>
		/// <param name="Arr">The Arr.</param>
		public void MakeFromArr(byte[] Arr)
		{

			// Reads the layout written by CopyToArr: the 700-byte header, the points from offset
			// 700, and the 60-byte base trailer.
			Label = Encoding.UTF8.GetString(Arr, 0, 60).TrimEnd('\0');
			int en = BitConverter.ToInt32(Arr, 220);
			if (en >= 0 && en < 10)
			{
				DataType = (enumDataType)en;
			}
			Tag = Encoding.UTF8.GetString(Arr, 120, 100).TrimEnd('\0');
			ModFormat = (enumModFormat)BitConverter.ToInt32(Arr, 224);
			IPAddress = Encoding.UTF8.GetString(Arr, 228, 15).TrimEnd('\0');
			ModSwap = (enumModSwap)BitConverter.ToInt32(Arr, 243);
			Format = (enumFormat)BitConverter.ToInt32(Arr, 247);
			CpuType = (CpuType)BitConverter.ToInt16(Arr, 251);
			Rack = BitConverter.ToInt16(Arr, 253);
			Slot = BitConverter.ToInt16(Arr, 255);
			RoutePath = Encoding.UTF8.GetString(Arr, 257, 23).TrimEnd('\0');
			Active = BitConverter.ToBoolean(Arr, 320);
			RedValue = BitConverter.ToDouble(Arr, 321);
			
			// These go through the property setters, so each one runs RescaleData on this pen's
			// existing data. A limit that does not parse throws FormatException.
			DataHi = double.Parse(Encoding.UTF8.GetString(Arr, 330, 20).TrimEnd('\0'));
			DataLo = double.Parse(Encoding.UTF8.GetString(Arr, 370, 20).TrimEnd('\0'));
			EUHi = double.Parse(Encoding.UTF8.GetString(Arr, 410, 20).TrimEnd('\0'));
			EULo = double.Parse(Encoding.UTF8.GetString(Arr, 450, 20).TrimEnd('\0'));
			Max = double.Parse(Encoding.UTF8.GetString(Arr, 490, 20).TrimEnd('\0'));
			Min = double.Parse(Encoding.UTF8.GetString(Arr, 530, 20).TrimEnd('\0'));
			string s = Encoding.UTF8.GetString(Arr, 571, 20).TrimEnd('\0');
			if (s == "Falling")
			{
				Trigger = enumTrigger.Falling;
			}
			else if (s == "None")
			{
				Trigger = enumTrigger.None;
			}
			else
			{
				Trigger = enumTrigger.Rising;
			}
			TriggerValue = Double.Parse(Encoding.UTF8.GetString(Arr, 611, 20).TrimEnd('\0'));

			int pts = BitConverter.ToInt32(Arr, 651);
			// The count must fit between the header and the 60-byte trailer. For example, an array
			// of 792 bytes allows at most (792 - 760) / 16 = 2 points.
			if (pts < 0 || pts > (Arr.Length - 700 - (540 - 480)) / 16)
			{
				throw new ArgumentException("Invalid point count in pen data.", nameof(Arr));
			}
			Group = Encoding.UTF8.GetString(Arr, 657, 20).TrimEnd('\0');

			PointLineSeries.Points = new SeriesPoint[pts];
			for (int i = 0; i < pts; i++)
			{
				PointLineSeries.Points[i].X = BitConverter.ToDouble(Arr, 700 + i * (sizeof(double) * 2));
				PointLineSeries.Points[i].Y = BitConverter.ToDouble(Arr, 700 + i * (sizeof(double) * 2) + 8);
			}
			// The 60 bytes that follow the points belong to the base class.
			byte[] last = new byte[540-480];
			Array.Copy(Arr, 700 + pts * 16, last, 0, 540-480);
			base.MakeFromArr(last);
		}

		/// <summary>
		/// The CopyToArr.
		/// </summary>
		/// <returns>The <see cref="byte" />.</returns>
		public byte[] CopyToArr()
		{
			// The size is the header, plus 16 bytes per point, plus the 60-byte base trailer. Ten
			// points give 700 + 160 + 60 = 920 bytes.
			byte[] arr = new byte[700 + 16 * PointLineSeries.PointCount + 540 - 480];

			Encoding.UTF8.GetBytes(Label).CopyTo(arr, 0);
			byte[] tag = Encoding.UTF8.GetBytes(Tag);
			Array.Copy(tag, 0, arr, 120, Math.Min(tag.Length, 100));
			BitConverter.GetBytes((int)DataType).CopyTo(arr, 220);
			BitConverter.GetBytes((int)ModFormat).CopyTo(arr, 224);
			Encoding.UTF8.GetBytes(IPAddress).CopyTo(arr, 228);
			BitConverter.GetBytes((int)ModSwap).CopyTo(arr, 243);
			BitConverter.GetBytes((int)Format).CopyTo(arr, 247);
			BitConverter.GetBytes((ushort)CpuType).CopyTo(arr, 251);
			BitConverter.GetBytes(Rack).CopyTo(arr, 253);
			BitConverter.GetBytes(Slot).CopyTo(arr, 255);
			Encoding.UTF8.GetBytes(RoutePath).CopyTo(arr, 257);
			BitConverter.GetBytes(Active).CopyTo(arr, 320);
			BitConverter.GetBytes(RedValue).CopyTo(arr, 321);

			Encoding.UTF8.GetBytes(DataHi.ToString()).CopyTo(arr, 330);
			Encoding.UTF8.GetBytes(DataLo.ToString()).CopyTo(arr, 370);
			Encoding.UTF8.GetBytes(EUHi.ToString()).CopyTo(arr, 410);
			Encoding.UTF8.GetBytes(EULo.ToString()).CopyTo(arr, 450);
			Encoding.UTF8.GetBytes(Max.ToString()).CopyTo(arr, 490);
			Encoding.UTF8.GetBytes(Min.ToString()).CopyTo(arr, 530);
			Encoding.UTF8.GetBytes(Trigger.ToString()).CopyTo(arr, 571);
			Encoding.UTF8.GetBytes(TriggerValue.ToString()).CopyTo(arr, 611);

			BitConverter.GetBytes(PointLineSeries.PointCount).CopyTo(arr, 651);
			Encoding.UTF8.GetBytes(Group).CopyTo(arr, 657);
			for (int i = 0; i < PointLineSeries.PointCount; i++)
			{
				BitConverter.GetBytes(PointLineSeries.Points[i].X).CopyTo(arr, 700 + i * (sizeof(double) * 2));
				BitConverter.GetBytes(PointLineSeries.Points[i].Y).CopyTo(arr, 700 + i * (sizeof(double) * 2) + 8);
			}

			// The base class's bytes go at the end, where MakeFromArr expects to find them.
			Array.Copy(base.CopyToArr(), 0, arr, 700 + 16 * PointLineSeries.PointCount, 540 - 480);
			return arr;
		}

		/// <summary>
		/// The RescaleData.
		/// </summary>
		/// <param name="Dlo">The Dlo.</param>
		/// <param name="Dhi">The Dhi.</param>
		/// <param name="Elo">The Elo.</param>
		/// <param name="Ehi">The Ehi.</param>
		private void RescaleData(double Dlo, double Dhi, double Elo, double Ehi)
		{
			// Returns early if the old EU span or the new raw span is zero, because either would
			// divide by zero.
			if (EUHi == EULo || Dhi == Dlo) { return; }
			// Each value is first turned back into raw units with the old scaling, then forward
			// with the new scaling. With data and EU both 0 to 100 and RedValue 50, raising EUHi
			// to 200 gives raw 50, then 0.5 * 200 = 100.
			double val = ((((RedValue - EULo) / (EUHi - EULo)) * (DataHi - DataLo)) + DataLo - Dlo) / (Dhi - Dlo);
			val = (val * (Ehi - Elo)) + Elo;
			RedValue = val;

			val = ((((BlueValue - EULo) / (EUHi - EULo)) * (DataHi - DataLo)) + DataLo - Dlo) / (Dhi - Dlo);
			val = (val * (Ehi - Elo)) + Elo;
			BlueValue = val;

			// The chart update is suspended while every buffered, plotted and zoomed point is
			// rewritten, and EndUpdate resumes it once afterwards.
			PointLineSeries.OwnerView.OwnerChart.BeginUpdate();
			for (int i = 0; i < PointBuffer.Count; i++)
			{
				val = ((((PointBuffer[i].Y - EULo) / (EUHi - EULo)) * (DataHi - DataLo)) + DataLo - Dlo) / (Dhi - Dlo);
				val = (val * (Ehi - Elo)) + Elo;
				PointBuffer[i] = new SeriesPoint(PointBuffer[i].X, val);
			}
			for (int i = 0; i < PointLineSeries.PointCount; i++)
			{
				val = (((((PointLineSeries.Points[i].Y - EULo) / (EUHi - EULo)) * (DataHi - DataLo)) + DataLo) - Dlo) / (Dhi - Dlo);
				val = (val * (Ehi - Elo)) + Elo;
				PointLineSeries.Points[i].Y = val;
			}
			for (int i = 0; i < ZoomPointLineSeries.PointCount; i++)
			{
				val = (((((ZoomPointLineSeries.Points[i].Y - EULo) / (EUHi - EULo)) * (DataHi - DataLo)) + DataLo) - Dlo) / (Dhi - Dlo);
				val = (val * (Ehi - Elo)) + Elo;
				ZoomPointLineSeries.Points[i].Y = val;
			}

			PointLineSeries.OwnerView.OwnerChart.EndUpdate();

		}

	}
}
