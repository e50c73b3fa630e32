/*
 * Runs a strip-chart recorder. Pens set up in a grid are read from OPC, Logix, Micro8xx, SLC500,
 * PLC5, S7 and Modbus drivers and drawn as time, XY, pattern or table plots, with trigger captures
 * and timed log files. The shared clsSetup.Setup object holds the pens, plots and driver lists,
 * and New, Open and Clear rebuild it; Clear must be followed by Init, which closes the chart
 * updates Clear opens and rehooks the pen handlers. Once sampling starts, Scan raises ScanEvent
 * from a pool thread every ScanRate milliseconds and MainWindow_ScanEvent runs Read and Plot on
 * the UI thread. While live, the pen and collection handlers keep driver subscriptions in step
 * with the grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StripchartV.Data;
using OPC;
using PLCReadLib;
using PLCReadLib.Data;
using PLCReadLib.Drivers;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Views.ViewXY;
using WPFTools.Controls;
using WPFTools.Tools;

using LightPlot;
using WPFTools;
using Clipboard = System.Windows.Clipboard;

namespace StripchartV
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		#region Properties

		/// <summary>
		/// Holds the path of the open setup. The literal "null" marks an unsaved setup; Save and
		/// CheckNag test for it, so code that clears data sets it back to "null".
		/// </summary>
		public string Filename { get => _Filename;
			set
			{
				_Filename = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Filename"));
			}
		}

		/// <summary>
		/// Raised by the bound properties below; with DataContext set to the window, the XAML
		/// bindings refresh from it.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		#endregion
		#region Variables

		/// <summary>
		/// One Ping instance serves every Ping button and the Modbus connect check, and each send
		/// waits at most 120 ms.
		/// </summary>
		System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
		/// <summary>
		/// Both automap reports remap on their own BackgroundWorker. The completion handlers hooked
		/// in the constructor apply the results back onto the pens.
		/// </summary>
		readonly OPC.AutomapReport automapOPCReport = new OPC.AutomapReport();
		readonly PLCReadLib.Controls.AutomapReport automapLogixReport = new PLCReadLib.Controls.AutomapReport();
		readonly WPFTools.Controls.BrowseL5X BrowseL5X = new WPFTools.Controls.BrowseL5X();
		/// <summary>
		/// The error window is reused. ReadError shows it on first use, appends each later fault to
		/// it, and its StopRequest stops sampling.
		/// </summary>
		readonly Controls.ReadErrorWindow readErrorWindow = new Controls.ReadErrorWindow();
		readonly WPFTools.Controls.License License = new WPFTools.Controls.License();
		readonly LicenseNag LicenseNag = new WPFTools.Controls.LicenseNag();
		/// <summary>
		/// Starts as the unsaved sentinel that Save, CheckNag and Open rely on.
		/// </summary>
		string _Filename = "null";

		/// <summary>
		/// Stays false until MainWindow_Loaded has restored the saved placement, so the move, size
		/// and state handlers don't write that restore back to the registry.
		/// </summary>
		bool WinLoaded = false;

		/// <summary>
		/// Set while code adds, removes or moves tabs, so TabMain_SelectionChanged ignores the
		/// selection changes those edits cause.
		/// </summary>
		bool ConfiguringTab = false;
		/// <summary>
		/// True from Clear until Init. While it is set, Pens_CollectionChanged ignores the pens a
		/// loader or New_Executed adds, and Clear skips opening a second BeginUpdate.
		/// </summary>
		bool isOpening = false;
		/// <summary>
		/// A new bar is created for each CSV export; the table worker's progress and completion
		/// handlers use it.
		/// </summary>
		VProgressBar vProgressBar;
		Controls.LogSummary LogSummary = new Controls.LogSummary();
		#endregion

		#region Scan/Plot
		/// <summary>
		/// swScan times the wait between reads in Scan, and swPlot limits Plot to one redraw every
		/// 80 ms at most.
		/// </summary>
		Stopwatch swScan = new Stopwatch();
		Stopwatch swPlot = new Stopwatch();
		/// <summary>
		/// Scan raises this from a pool thread. Its only handler here is MainWindow_ScanEvent,
		/// which passes the work to the UI thread.
		/// </summary>
		event EventHandler ScanEvent;
		
		/// <summary>
		/// Flag values for the Windows SetThreadExecutionState call. ES_CONTINUOUS makes a request
		/// last until it is changed, instead of only resetting the idle timer once.
		/// </summary>
		[Flags]
		public enum EXECUTION_STATE : uint
		{
			ES_AWAYMODE_REQUIRED = 0x00000040,
			ES_CONTINUOUS = 0x80000000,
			ES_DISPLAY_REQUIRED = 0x00000002,
			ES_SYSTEM_REQUIRED = 0x00000001
		}
		/// <summary>
		/// Win32 import, called once in the constructor with ES_CONTINUOUS and ES_SYSTEM_REQUIRED.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);
		#endregion

		#region Import/Export
		#endregion

		public MainWindow()
		{
			// Any exception during setup is shown rather than ending the program, so the window
			// can still open even if setup is only partly done.
			try
			{
				InitializeComponent();

				// Prevent computer sleep while running
				SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED);

				// Binds the window's own properties (Filename, Status, Triggered, LogRemain and
				// others) for the XAML.
				DataContext = this;
				mniUseNags.IsChecked = RegistryTools.GetNag("NorbeVex");

				// These three handlers connect the setup object to the window: its property
				// changes, driver read errors, and pens added to or removed from the grid.
				clsSetup.Setup.PropertyChanged += Setup_PropertyChanged;
				clsSetup.Setup.ReadError += Setup_ReadError;
				clsSetup.Setup.Pens.CollectionChanged += Pens_CollectionChanged;

				// These text boxes bind to the setup object directly rather than to the window.
				tbScan.DataContext = clsSetup.Setup;
				tbBuffer.DataContext = clsSetup.Setup;
				tbPretrigger.DataContext = clsSetup.Setup;
				tbPostTrigger.DataContext = clsSetup.Setup;
				rtbNote.DataContext = clsSetup.Setup;


				// The connection fields on each driver tab bind to the driver object of the shared
				// browse window, so the tab and the browser edit the same address.
				tbLogixIP.DataContext = PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix;
				tbLogixPath.DataContext = PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix;

				tbMicro8xxxIP.DataContext = PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Micro8xx;

				tbPLC5IP.DataContext = PLCReadLib.Data.PLC5.plc5.PLC5Logix;
				tbSLC500IP.DataContext = PLCReadLib.Data.SLC500.slc500.SLC500Logix;

				tbS7IP.DataContext = PLCReadLib.Controls.S7Browse.s7Browse.S7;
				cbS7CPU.DataContext = PLCReadLib.Controls.S7Browse.s7Browse.S7;
				tbS7Rack.DataContext = PLCReadLib.Controls.S7Browse.s7Browse.S7;
				tbS7Slot.DataContext = PLCReadLib.Controls.S7Browse.s7Browse.S7;

				tbModbusIP.DataContext = TCPModbus.ModbusBrowse.modbusBrowse.tcpModbus;
				tbModbusPort.DataContext = TCPModbus.ModbusBrowse.modbusBrowse.tcpModbus;
				tbModbusAddress.DataContext = TCPModbus.ModbusBrowse.modbusBrowse.tcpModbus;

				tbUnit.DataContext = clsSetup.Setup;
				// When the footer colour is picked, ColorPicker_PropertyChanged copies the brush
				// into the setup so it is saved with the file.
				LightPlot.ColorPicker.colorPicker.PropertyChanged += ColorPicker_PropertyChanged;
				tbStartTime.DataContext = clsSetup.Setup;

				// The lines below wire window lifetime events, the license windows and the scan
				// event to their handlers.
				readErrorWindow.StopRequest += ReadErrorWindow_StopRequest;
				LogPath = RegistryTools.GetPath("NorbeVex");
				ScanEvent += MainWindow_ScanEvent;
				License.LicenseChange += License_LicenseChange;
				LicenseNag.ShutdownEvent += LicenseNag_ShutdownEvent;
				Closing += MainWindow_Closing;
				Loaded += MainWindow_Loaded;
				SizeChanged += MainWindow_SizeChanged;
				LocationChanged += MainWindow_LocationChanged;
				StateChanged += MainWindow_StateChanged;

				// Plot
				LightPlot.ChartControl.chartControl.Chart.Title.Visible = false;
				// Both chart controls are shared singletons. Their Sample, Pause and Clear buttons
				// go to the same handlers as the window's own buttons.
				LightPlot.ChartControl.chartControl.ShowGroup = true;
				LightPlot.ChartControl.chartControl.ShowSample = true;
				LightPlot.ChartControl.chartControl.btnSample.Click += ChartControl_SampleEvent;
				LightPlot.ChartControl.chartControl.btnPause.Click += ChartControl_PauseEvent;
				LightPlot.ChartControl.chartControl.btnClearData.Click += ChartControl_ClearEvent;
				LightPlot.ChartControl.chartControl.btnClearOutside.Click += ChartControl_ClearOutside;
				LightPlot.ChartControl.chartControl.XSpan.PropertyChanged += Xspan_PropertyChanged;
				// The saved X span is restored before the check boxes bind to it, so they start
				// from the stored span.
				LightPlot.ChartControl.chartControl.XSpan.Span = RegistryTools.GetFavSpan("StripchartV");
				cbOrdinal.DataContext = LightPlot.ChartControl.chartControl.XSpan;
				cbSingleTime.DataContext = LightPlot.ChartControl.chartControl.XSpan;

				LightPlot.XYChartControl.chartControl.Chart.Title.Visible = false;
				LightPlot.XYChartControl.chartControl.ShowGroup = true;
				LightPlot.XYChartControl.chartControl.ShowSample = true;
				LightPlot.XYChartControl.chartControl.btnSample.Click += ChartControl_SampleEvent;
				LightPlot.XYChartControl.chartControl.btnPause.Click += ChartControl_PauseEvent;
				LightPlot.XYChartControl.chartControl.btnClearData.Click += ChartControl_ClearEvent;

				// Load plot background colors
				byte[] color = RegistryTools.GetColor("BackColor", "StripchartV");
				// Registry colours are four bytes in A, R, G, B order, the order
				// ColorSet_PropertyChanged writes them. If nothing is stored, the default colour
				// in the else branch applies.
				if(color != null)
				{
					LightPlot.ColorSet.colorSet.BackColor = Color.FromArgb(color[0], color[1], color[2], color[3]);
				}
				else
				{
					LightPlot.ColorSet.colorSet.BackColor = Colors.Black;
				}

				color = RegistryTools.GetColor("PlotColor", "StripchartV");
				if(color != null)
				{
					LightPlot.ColorSet.colorSet.PlotColor = Color.FromArgb(color[0], color[1], color[2], color[3]);
				}
				else
				{
					LightPlot.ColorSet.colorSet.PlotColor = Colors.Black;
				}

				color = RegistryTools.GetColor("ForeColor", "StripchartV");
				if(color != null)
				{
					LightPlot.ColorSet.colorSet.ForeColor = Color.FromArgb(color[0], color[1], color[2], color[3]);
				}
				else
				{
					LightPlot.ColorSet.colorSet.ForeColor = Colors.WhiteSmoke;
				}

				// Hooked only after the stored colours are applied, so loading them does not write
				// them straight back to the registry.
				LightPlot.ColorSet.colorSet.PropertyChanged += ColorSet_PropertyChanged;

				FontObject fontObject;
				string font = null;

				// A stored font string rebuilds the FontObject; otherwise the window's current
				// font is used. SetFont then spreads it to both charts and the pen grid.
				font = RegistryTools.GetFont("StripchartV");
				if (font == null)
				{
					fontObject = new FontObject(FontFamily, FontWeight, FontStyle, FontSize); 
				}
				else
				{
					fontObject = new FontObject(font);
				}
				SetFont(fontObject);

				// Fonts chosen in the chart colour picker come back through this event.
				LightPlot.ChartColorPicker.chartColorPicker.FontChanged += CcpColor_FontChanged;

				dgPenSetup.BrowseEvent += DgPenSetup_BrowseEvent;

				// Builds the default 20-pen setup before the tab handler is hooked, so rebuilding
				// the tabs starts no plot work.
				New_Executed(null, null);

				tabMain.SelectionChanged += TabMain_SelectionChanged;

				// The OPC tab binds to the shared OPC reader, so its server list, status and
				// connect button follow that object.
				cbOPCServers.DataContext = OPCRead.opcRead;
				btnBrowse.DataContext = OPCRead.opcRead;
				tbOPCStatus.DataContext = OPCRead.opcRead;
				btnConnect.DataContext = OPCRead.opcRead;
				automapOPCReport.bwMap.RunWorkerCompleted += BwOPCMap_RunWorkerCompleted;

				OPCBrowse.opcBrowse.ItemDoubleClick += OPCBrowse_ItemDoubleClick;
				OPCRead.opcRead.OPCErrorEvent += OPCRead_OPCErrorEvent;
				OPCRead.opcRead.AddItemError += OPCRead_OPCErrorEvent;
				// The OPC browse window's Init runs once, here at startup.
				OPCBrowse.opcBrowse.Init();

				automapLogixReport.bwMap.RunWorkerCompleted += BwCLXMap_RunWorkerCompleted;

				PLCReadLib.Controls.LogixBrowse.logixBrowse.ItemDoubleClick += LogixBrowse_ItemDoubleClick;
				PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.ErrorEvent += Logix_ErrorEvent;

				PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.ItemDoubleClick += Micro8xxBrowse_ItemDoubleClick;
				PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Micro8xx.ErrorEvent += Micro8xx_ErrorEvent;

				PLCReadLib.Controls.S7Browse.s7Browse.ItemDoubleClick += S7Browse_ItemDoubleClick;
				// The S7-only columns start hidden; Init shows them again when any pen is an S7
				// pen.
				dgPenSetup.colCpuType.Visibility = Visibility.Collapsed;
				dgPenSetup.colRack.Visibility = Visibility.Collapsed;
				dgPenSetup.colSlot.Visibility = Visibility.Collapsed;
				dgPenSetup.colDataFormat.Visibility = Visibility.Collapsed;
				PLCReadLib.Controls.S7Browse.s7Browse.S7.ErrorEvent += S7_ErrorEvent;

				tbModbusStatus.DataContext = TCPModbus.ModbusBrowse.modbusBrowse;
				btnModbusConnect.DataContext = TCPModbus.ModbusBrowse.modbusBrowse;
				TCPModbus.ModbusBrowse.modbusBrowse.ItemDoubleClick += ModbusBrowse_ItemDoubleClick;

				BrowseL5X.ItemDoubleClick += BrowseL5X_ItemDoubleClick;

				// The log saver runs Save on the worker's thread; see BwLogSave_DoWork.
				bwLogSave.DoWork += BwLogSave_DoWork;
			}
			catch (Exception e)
			{
				// Some exceptions carry no stack trace, so in that case only the message is shown.
				if(e.StackTrace != null)
				{
					MessageBox.Show(e.Message + e.StackTrace);
				}
				else
				{
					MessageBox.Show(e.Message);
				}
			}
		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Get the DPI and set scaling for use in positioning windows
			RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
			// The device transform gives the DPI scale factors, for example 1.5 for both at 144
			// DPI. Every window placed later divides PointToScreen results, which are device
			// pixels, by Wfct and Hfct to get WPF units.
			Matrix matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
			Misc.Wfct = matrix.M11;
			Misc.Hfct = matrix.M22;

			// Open window for favorites
			if (RegistryTools.GetFavState("StripchartV") == WindowState.Maximized)
			{
				WindowState = WindowState.Maximized;
			}
			else
			{
				WindowState = WindowState.Normal;
				// Saved coordinates below zero are clamped to 0, so the window cannot open past
				// the top or left edge.
				Point windowLocation = RegistryTools.GetFavLocation("StripchartV");
				Left = Math.Max(windowLocation.X, 0);
				Top = Math.Max(windowLocation.Y, 0);
				Size screen = RegistryTools.GetFavSize("StripchartV");
				Width = screen.Width;
				Height = screen.Height;
			}

			// From this point the move, size and state handlers save changes.
			WinLoaded = true;

			// Get command line file name if double click in Windows Explorer
			string[] Parms = Environment.GetCommandLineArgs();
			// Argument 0 is the program path, so a second argument names a file to open, as when a
			// setup file is opened from the shell.
			if (Parms.Length > 1)
			{
				Filename = Parms[1];
				Open();
			}

			// Runs after the window is placed, so the nag window can be centred over it.
			CheckLicense();
			Application.Current.MainWindow = this;
		}

		private void MainWindow_LocationChanged(object sender, EventArgs e)
		{
			// Only the normal-state position is kept, so maximizing does not overwrite the restore
			// bounds.
			if (WindowState == WindowState.Normal && WinLoaded)
			{
				RegistryTools.SetFavLocation("StripchartV", new Point(Left, Top));
			}
		}

		private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (WindowState == WindowState.Normal && WinLoaded)
			{
				RegistryTools.SetFavSize("StripchartV", new Size(Width, Height));
			}
		}

		private void MainWindow_StateChanged(object sender, EventArgs e)
		{
			// Saves the maximized or normal state for the next start.
			if (WinLoaded)
			{
				RegistryTools.SetFavState("StripchartV", WindowState);
			}
		}

		/// <summary>
		/// Builds a fresh default setup: 20 pens labelled Pen 1 to Pen 20 with favourite colours,
		/// plus one plot tab. It gives up without changes when CheckNag is refused.
		/// </summary>
		private void New_Executed(object sender, RoutedEventArgs e)
		{
			// Check for a new file
			if (CheckNag() == false)
			{
				return;
			}

			// Clear everything
			Clear();

			// Marks the new setup as unsaved, so Save goes to Save As.
			Filename = "null";

			// Add readItems for 20 new pens
			for(int i = 0; i < 20; i++)
			{
				// Example: i = 0 gives the label "Pen 1" and the first favourite colour from
				// ColorTools.
				StripPen stripPen = new StripPen();
				stripPen.Label = "Pen " + (i + 1).ToString();
				stripPen.Color = ColorTools.FavColorDB(i);
				clsSetup.Setup.Pens.Add(stripPen);
			}

			// Add a plot tab
			PlotTabItem plotTab = new PlotTabItem();
			// One plot tab is needed, because TabMain_SelectionChanged and MakePlot work from the
			// plot list.
			clsSetup.Setup.Plots.Add(plotTab);

			// Expand all pens on grid view
			dgPenSetup.ExpAllString = "-";

			// Trigger and logging go back to off with a 24 hour interval; the setters refresh the
			// grid columns and the countdown.
			isUseTrigger = false;
			isUseLogging = false;
			LogInterval = 24;

			// Init closes the chart updates Clear opened and hooks the new pens' handlers, so it
			// must follow Clear.
			Init();
		}

		#region File Handling
		/// <summary>
		/// Tears the window down before a new or loaded setup: it stops sampling, drops pen
		/// handlers and data, empties both charts and removes the plot tabs. It leaves both chart
		/// controls inside BeginUpdate and isOpening true, so Init must run next.
		/// </summary>
		private void Clear()
		{
			// The grid is detached first, so clearing the pen list below does not redraw it row by
			// row.
			dgPenSetup.ItemsSource = null;
			tabMain.SelectedIndex = 0;
			Title = "StripchartV";

			// Handlers are removed before the pens are cleared; Init adds them again for whatever
			// pens the next setup holds.
			foreach (StripPen stripPen in clsSetup.Setup.Pens)
			{
				stripPen.PropertyChanged -= Pen_PropertyChanged;
			}

			// Sampling stops before the pens and their drivers go away.
			StopReset();

			LogInterval = 24;
			LogRemain = 0;

			Buffer = 0;

			// The log summary forgets the files listed for the previous setup.
			LogSummary.ClearFiles();
			clsSetup.Setup.Pens.Clear();

			// Where Open gave up, Init never followed the last Clear: its BeginUpdate calls are still
			// open, and this Clear's Init closes them.
			if (isOpening == false)
			{
				LightPlot.ChartControl.chartControl.BeginUpdate();
				LightPlot.XYChartControl.chartControl.BeginUpdate();
			}
			LightPlot.ChartControl.chartControl.Clear();

			LightPlot.XYChartControl.chartControl.Clear();
			// isOpening stays true until Init, which also makes Pens_CollectionChanged ignore the
			// pens a loader adds.
			isOpening = true;

			// Close the dataGrid windows
			BrowseL5X.Hide();
			License.Hide();
			LicenseNag.Hide();
			OPCBrowse.opcBrowse.Hide();
			PLCReadLib.Controls.LogixBrowse.logixBrowse.Hide();
			PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Hide();
			TCPModbus.ModbusBrowse.modbusBrowse.Hide();

			// Removing plot tabs changes the selection; ConfiguringTab keeps
			// TabMain_SelectionChanged from reacting.
			ConfiguringTab = true;

			// Always takes index 0 until the list is empty. Each plot is cleared, its tab removed
			// and its handler dropped before it leaves the list.
			while(clsSetup.Setup.Plots.Count > 0)
			{
				clsSetup.Setup.Plots[0].Clear();
				tabMain.Items.Remove(clsSetup.Setup.Plots[0]);
				clsSetup.Setup.Plots[0].PropertyChanged -= PlotTabItem_PropertyChanged;
				clsSetup.Setup.Plots.RemoveAt(0);
			}
			clsSetup.Setup.New();
		}

		/// <summary>
		/// Asks before discarding unsaved recorded data, stops sampling and lets the user pick a
		/// setup file. A cancelled dialog or an error leaves a fresh default setup instead of a
		/// half-cleared one.
		/// </summary>
		private void Open_Executed(object sender, RoutedEventArgs e)
		{
			if (CheckNag() == false)
			{
				return;
			}

			try
			{
				StopReset();

				// Create the dialog
				Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
				{
					Title = "Open StripchartV File",

					// OPC open filter
					Filter = "StripchartV Open|*.st4;*.st3;*.csv;*.tvd",

					// OPC default extension
					AddExtension = true,
					DefaultExt = ".st4",

					InitialDirectory = RegistryTools.GetPath("NorbeVex")
				};
				// A chosen file sets Filename first, because Open reads the path from that
				// property.
				if (dlg.ShowDialog(this) == true)
				{
					Filename = dlg.FileName;
					Open();
				}
				else
				{
					// Cancelling still builds a new setup, because sampling was already stopped
					// above.
					New_Executed(sender, e);
				}
			}
			catch (Exception err)
			{
				MessageBox.Show(err.Message, "Open Error");
				New_Executed(sender, e);
			}
			// Clears any wait cursor Open or the error path left behind.
			Mouse.OverrideCursor = null;
		}
		/// <summary>
		/// Loads the file named by Filename. It runs Clear, then a loader chosen by extension, then
		/// the extra trigger and logging fields for newer files, then Init. A failing loader falls
		/// back to New_Executed and returns without Init; that New_Executed runs its own Clear,
		/// which is why Clear checks isOpening before opening chart updates.
		/// </summary>
		private void Open()
		{
			FileStream fileStream = null;

			try
			{
				Clear();

				Mouse.OverrideCursor = Cursors.Wait;

				// Get existing open file
				fileStream = File.OpenRead(Filename);
				// The extension test ignores case and only matches the end of the name. A name
				// with none of the four endings reaches the version check with nothing loaded
				// here.
				if(Filename.ToLower().EndsWith("st4"))
				{
					// Open st4
					if (clsSetup.Setup.Open(fileStream) == false)
					{
						New_Executed(this, new RoutedEventArgs());
						return;
					}
				}
				else if(Filename.ToLower().EndsWith("st3"))
				{
					// open StripchartV v3
					if (clsSetup.Setup.OpenST3(fileStream) == false)
					{
						New_Executed(this, new RoutedEventArgs());
						return;
					}
				}
				else if(Filename.ToLower().EndsWith("csv"))
				{
					// Open CSV
					if (clsSetup.Setup.OpenCSV(fileStream) == false)
					{
                        New_Executed(null, null);
						Mouse.OverrideCursor = null;
						return;
					}
				}
				else if (Filename.ToLower().EndsWith("tvd"))
				{
					// Open TVD
					if (clsSetup.Setup.OpenTVD(fileStream, Filename) == false)
					{
                        New_Executed(null, null);
						Mouse.OverrideCursor = null;
						return;
					}
				}

				// Version 1700 and above has three more fields after the setup data, in the order
				// Save writes them: trigger flag, logging flag, then the log interval in hours.
				// Both flags stay off without ExtendedFeatures.
				if(clsSetup.Setup.Version >= 1700)
				{
					// Open v4.3 elements
					BinaryReader binaryReader = new BinaryReader(fileStream);
					
					isUseTrigger = binaryReader.ReadBoolean() && ExtendedFeatures;
					isUseLogging = binaryReader.ReadBoolean() && ExtendedFeatures;
					LogInterval = binaryReader.ReadDouble();
				}

				// Init runs only after a loader succeeded, and ends the chart updates the Clear
				// above opened.
				Init();

				// Remembers the folder for the next dialog. A "\Logs" part of the path is removed,
				// so opening a log file points the next dialog at the folder above it.
				RegistryTools.SetPath(Filename.Replace("\\Logs", ""), "NorbeVex");

				// A CSV is no .st4 file: the setup stays unsaved, so Save goes to Save As.
				if (Filename.ToLower().EndsWith("csv"))
				{
					Filename = "null";
				}

				// When any pen has a group name longer than one character, the grid starts with
				// all groups collapsed.
				if(clsSetup.Setup.Pens.Count(t=>t.Group.Length > 1) > 0)
				{
					// "+" starts every group collapsed, where New_Executed's "-" starts them
					// expanded.
					dgPenSetup.ExpAllString = "+";
				}
			}
			catch (Exception e)
			{
                // On error, the partly loaded setup is replaced by a default one before the
                // message appears.
                New_Executed(null, null);
				MessageBox.Show(e.Message, "Open Error");
			}
			finally
			{
				// The finally closes the stream on every path, including the early returns after a
				// failed loader.
				if (fileStream != null)
				{
					fileStream.Close();
				}
			}

			Mouse.OverrideCursor = null;
		}

		/// <summary>
		/// Finishes a setup after Clear and a loader. It puts the plot tabs back, ends the chart
		/// updates, hooks the pen handlers, works out the X range and buffer size from stored
		/// points, shows only the grid columns the pens need, and marks the setup dirty so the next
		/// MakePlot rebuilds every plot's pen list.
		/// </summary>
		void Init()
		{
			LogSummary.ClearFiles();
			LogSummary.Hide();

			// Assigning the property to itself runs its setter. That sets the trigger columns'
			// visibility and, when the trigger is off, resets PostTimeRemain and Triggered.
			isUseTrigger = isUseTrigger;
			PostTimeRemain = clsSetup.Setup.PostTrigger;

			foreach(PlotTabItem plotTab in clsSetup.Setup.Plots)
			{
				// Each plot goes in just before the last tab, so the pen setup tab stays first and
				// the last tab stays last.
				tabMain.Items.Insert(tabMain.Items.Count - 1, plotTab);
				plotTab.PropertyChanged += PlotTabItem_PropertyChanged;
			}

			// Ends the updates begun in Clear.
			LightPlot.ChartControl.chartControl.EndUpdate();
			LightPlot.XYChartControl.chartControl.EndUpdate();

			// min starts high and max starts at 20, so an empty setup gets a 0 to 20 X range.
			// Example: points spanning 3.2 to 150.7 give Min 3 and Max 151 after the floor and
			// ceiling below.
			double min = 1E+9;
			double max = 20;
			foreach (StripPen stripPen in clsSetup.Setup.Pens)
			{
				stripPen.PropertyChanged += Pen_PropertyChanged;
				if (stripPen.PointLineSeries.PointCount > 0)
				{
					min = Math.Min(min, stripPen.PointLineSeries.Points.First().X);
					max = Math.Max(max, stripPen.PointLineSeries.Points.Last().X);
				}
				// Buffer ends as the largest point count of any pen.
				Buffer = Math.Max(Buffer, stripPen.PointLineSeries.PointCount);
			}

			// Check for visibility of dataType column
			if (clsSetup.Setup.Pens.Count(t => t.DataType != enumDataType.OPC) == 0)
			{
				// Collapsed only when every pen is OPC, since only the other driver types use an
				// address.
				dgPenSetup.colIPAddress.Visibility = Visibility.Collapsed;
			}
			else
			{
				dgPenSetup.colIPAddress.Visibility = Visibility.Visible;
			}

			// Check for visibility of routepath column
			if (clsSetup.Setup.Pens.Count(t => t.DataType == enumDataType.Logix) == 0)
			{
				// The route path column is only for Logix pens.
				dgPenSetup.colRoutePath.Visibility = Visibility.Collapsed;
			}
			else
			{
				dgPenSetup.colRoutePath.Visibility = Visibility.Visible;
			}

			// Check for visibility of S7 columns
			if (clsSetup.Setup.Pens.Count(t => t.DataType == enumDataType.S7) == 0)
			{
				// The CPU type, rack, slot and data format columns only apply to S7 pens.
				dgPenSetup.colCpuType.Visibility = Visibility.Collapsed;
				dgPenSetup.colRack.Visibility = Visibility.Collapsed;
				dgPenSetup.colSlot.Visibility = Visibility.Collapsed;
				dgPenSetup.colDataFormat.Visibility = Visibility.Collapsed;
			}
			else
			{
				dgPenSetup.colCpuType.Visibility = Visibility.Visible;
				dgPenSetup.colRack.Visibility = Visibility.Visible;
				dgPenSetup.colSlot.Visibility = Visibility.Visible;
				dgPenSetup.colDataFormat.Visibility = Visibility.Visible;
			}

			// Check for visibility of modbus columns
			if (clsSetup.Setup.Pens.Count(t => t.isModbusType) == 0)
			{
				// Format and swap columns show as soon as any pen has a Modbus data type.
				dgPenSetup.colModFormat.Visibility = Visibility.Collapsed;
				dgPenSetup.colModSwap.Visibility = Visibility.Collapsed;
			}
			else
			{
                dgPenSetup.colModFormat.Visibility = Visibility.Visible;
				dgPenSetup.colModSwap.Visibility = Visibility.Visible;
			}

			// If min still holds its start value, no pen had points.
			if (min == 1E+9)
			{
				min = 0;
			}

			// Plot startup
			LightPlot.XSpan.StartTime = clsSetup.Setup.StartTime;
			// The span is widened to whole numbers around the stored data.
			LightPlot.ChartControl.chartControl.XSpan.Max = Math.Ceiling(max);
			LightPlot.ChartControl.chartControl.XSpan.Min = Math.Floor(min);

			Status = enumStatus.Stopped;

			// Unit
			sbFooter.Background = clsSetup.Setup.UnitBrush;
			// A unit text needs more than one non-space character to replace the window title.
			if (clsSetup.Setup.UnitText.Replace(" ", "").Length > 1)
			{
				Title = clsSetup.Setup.UnitText;
			}

			// Clears the flags Clear set, so tab changes and pen list changes are handled again
			// from here.
			ConfiguringTab = false;
			isOpening = false;
			// Forces MakePlot to rebuild each plot's pen list on first display.
			clsSetup.Setup.isDirty = true;
			tabMain.SelectedIndex = 0;
			// The grid is attached last, once all pens are in place.
			dgPenSetup.ItemsSource = clsSetup.Setup.Pens;
		}

		void Save_Executed(object sender, RoutedEventArgs e)
		{
			Mouse.OverrideCursor = Cursors.Wait;

			// Check is true, so an unsaved or deleted file goes to Save As; 0 and 0 are passed as
			// the time range, with progress shown.
			Save(true, Filename, 0, 0, true);

			Mouse.OverrideCursor = null;
		}
		/// <summary>
		/// Writes the setup for the time range start to end, then the three trailing fields that
		/// Open reads for version 1700 and later. With Check set, a missing file goes to Save As;
		/// the "null" name always does.
		/// </summary>
		void Save(bool Check, string filename, double start, double end, bool ShowProgress)
		{
			FileStream fileStream = null;

			try
			{
				// Check if new file
				if (Check == true && File.Exists(filename) == false || filename == "null")
				{
					// && binds tighter than ||, so the test reads as (Check and the file is
					// missing) or the name is "null". Example: a trigger capture passes Check
					// false and a real name, so it writes even when the file is new.
					SaveAs_Executed(this, new RoutedEventArgs());
					return;
				}

				// Get existing open file
				fileStream = File.OpenWrite(filename);

				// Setup.Save writes first; the three values below must follow it in this order for
				// Open to read them back.
				clsSetup.Setup.Save(fileStream, start, end, ShowProgress);

				// Write v4.3 elements
				BinaryWriter binaryWriter = new BinaryWriter(fileStream);

				binaryWriter.Write(isUseTrigger);
				binaryWriter.Write(isUseLogging);
				binaryWriter.Write(LogInterval);

				// Closing the stream here ends the write on success; the catch closes it on
				// failure.
				fileStream.Close();
			}
			catch (Exception e)
			{
				// Errors are only shown; the caller gets no result, so log and trigger saves carry
				// on regardless.
				MessageBox.Show(e.Message, "Save Error");
				if (fileStream != null)
				{
					fileStream.Close();
				}
			}
			
		}
		/// <summary>
		/// Asks for a target name, remembers its folder and saves to it. A cancelled dialog saves
		/// nothing.
		/// </summary>
		void SaveAs_Executed(object sender, RoutedEventArgs e)
		{
			try
			{
				// Create the dialog
				Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog()
				{
					Title = "Save StripchartV File",

					// NorbeVex save filter
					Filter = "StripchartV Save (*.st4)|*.st4",

					// NorbeVex default extension
					AddExtension = true,
					DefaultExt = ".st4",

					InitialDirectory = RegistryTools.GetPath("NorbeVex")
				};
				if (dlg.ShowDialog(this) == true)
				{
					Filename = dlg.FileName;
					// The chosen path becomes the start folder of later dialogs.
					RegistryTools.SetPath(dlg.FileName, "NorbeVex");
					Mouse.OverrideCursor = Cursors.Wait;
					// Check is false because the chosen file may not exist yet.
					Save(false, Filename, 0, 0, true);
				}
			}
			catch (Exception err)
			{
				MessageBox.Show(err.Message, "Save As Error");
			}

			Mouse.OverrideCursor = null;
		}
		#endregion

		#region Cut/Copy/Paste
		/// <summary>
		/// Asks before discarding unsaved data, stops all drivers, then ends the application.
		/// </summary>
		void Exit_Executed(object sender, RoutedEventArgs e)
		{
			if(CheckNag() == false)
			{
				return;
			}
			StopReset();
			Application.Current.Shutdown();
		}
		void Cut_Executed(object sender, RoutedEventArgs e)
		{
			// Clipboard commands act on the pen grid only while the setup tab, index 0, is
			// selected.
			if(tabMain.SelectedIndex == 0)
			{
				dgPenSetup.Cut();
			}
		}
		void Copy_Executed(object sender, RoutedEventArgs e)
		{
			if (tabMain.SelectedIndex == 0)
			{
				dgPenSetup.Copy();
			}
		}
		void Paste_Executed(object sender, RoutedEventArgs e)
		{

			if (tabMain.SelectedIndex == 0)
			{
				dgPenSetup.Paste();
			}
		}
		void Delete_Executed(object sender, RoutedEventArgs e)
		{
			if (tabMain.SelectedIndex == 0)
			{
				dgPenSetup.Delete();
			}
		}
		void Replace_Executed(object sender, RoutedEventArgs e)
		{
			// Find and replace opens only when the grid is showing.
			if(dgPenSetup.IsVisible == true)
			{
				dgPenSetup.FindReplace_Click(sender, e);
			}
		}
		#endregion

		#region Maintenance
		/// <summary>
		/// Collects the active OPC pens into ReadOPCPens and starts the report's remap on their
		/// tags; BwOPCMap_RunWorkerCompleted applies the results.
		/// </summary>
		private void MenuItem_AutomapOPC_Click(object sender, RoutedEventArgs e)
		{
			clsSetup.Setup.ReadOPCPens = clsSetup.Setup.Pens.Where(t => t.Active && t.DataType == enumDataType.OPC).ToList();

			if (clsSetup.Setup.ReadOPCPens.Count < 1)
			{
				MessageBox.Show("No OPC pens are active", "Automap OPC");
				return;
			}

			// Centres the report horizontally, 150 units below the window top. Dividing by Wfct
			// and Hfct turns device pixels into WPF units.
			Point tbPoint = PointToScreen(new Point(ActualWidth / 2, 150));
			automapOPCReport.Show();
			automapOPCReport.Owner = this;
			automapOPCReport.Left = (tbPoint.X - automapOPCReport.ActualWidth / 2) / Misc.Wfct;
			automapOPCReport.Top = tbPoint.Y / Misc.Hfct;
			automapOPCReport.Remap(clsSetup.Setup.ReadOPCPens.Select(t => t.Tag).ToList());
		}
		/// <summary>
		/// Results come back in the order the tags were sent, so the k-th result belongs to the
		/// k-th active OPC pen in grid order. This pairing only holds if the active OPC pens have
		/// not changed since Remap started. Fail turns the pen off, Near replaces its tag with the
		/// suggested one, and any other result leaves the pen alone.
		/// </summary>
		void BwOPCMap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			List<ResultItem> resultItems = e.Result as List<ResultItem>;
			if (resultItems == null)
			{
				return;
			}

			int k = 0;
			foreach (StripPen item in clsSetup.Setup.Pens.Where(t => t.Active && t.DataType == enumDataType.OPC))
			{
				// Fewer results than pens ends the loop and leaves the remaining pens unchanged.
				if (k >= resultItems.Count)
				{
					return;
				}
				if (resultItems[k].Result == ResultItem.enumResult.Fail)
				{
					item.Active = false;
				}
				else if (resultItems[k].Result == ResultItem.enumResult.Near)
				{
					item.Tag = resultItems[k].NewTag;
				}
				k++;
			}
		}
		/// <summary>
		/// Works like the OPC automap for Logix pens. The remap uses the first driver in
		/// LogixItems, so that list must not be empty here.
		/// </summary>
		private void MenuItem_AutomapLogix_Click(object sender, RoutedEventArgs e)
		{
			clsSetup.Setup.ReadLogixPens = clsSetup.Setup.Pens.Where(t => t.Active && t.DataType == enumDataType.Logix).ToList();
			if (clsSetup.Setup.ReadLogixPens.Count < 1)
			{
				MessageBox.Show("No Logix pens are active", "Automap Logix");
				return;
			}

			Point tbPoint = PointToScreen(new Point(ActualWidth / 2, 150));
			automapLogixReport.Show();
			automapLogixReport.Owner = this;
			automapLogixReport.Left = (tbPoint.X - automapLogixReport.ActualWidth / 2) / Misc.Wfct;
			automapLogixReport.Top = tbPoint.Y / Misc.Hfct;
			automapLogixReport.Remap(clsSetup.Setup.ReadLogixPens.Select(t => t.Tag).ToList(), clsSetup.Setup.LogixItems[0]);
		}
		/// <summary>
		/// Same order-based pairing as the OPC handler: Fail turns the pen off, Near takes the new
		/// tag.
		/// </summary>
		void BwCLXMap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			List<PLCReadLib.Controls.ResultItem> resultItems = e.Result as List<PLCReadLib.Controls.ResultItem>;
			if (resultItems == null)
			{
				return;
			}

			int k = 0;
			foreach (StripPen item in clsSetup.Setup.Pens.Where(t => t.Active && t.DataType == enumDataType.Logix))
			{
				if (k >= resultItems.Count)
				{
					return;
				}
				if (resultItems[k].Result == PLCReadLib.Controls.ResultItem.enumResult.Fail)
				{
					item.Active = false;
				}
				else if (resultItems[k].Result == PLCReadLib.Controls.ResultItem.enumResult.Near)
				{
					item.Tag = resultItems[k].NewTag;
				}
				k++;
			}
		}
		/// <summary>
		/// Init runs on every click. The window is only placed when it was hidden; otherwise it is
		/// brought forward.
		/// </summary>
		private void MenuItem_BrowseL5X_Click(object sender, RoutedEventArgs e)
		{
			BrowseL5X.Init();
			if (BrowseL5X.IsVisible == false)
			{
				BrowseL5X.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth / 2, 150));
				BrowseL5X.Show();
				BrowseL5X.Left = (tbPoint.X - BrowseL5X.ActualWidth / 2) / Misc.Wfct;
				BrowseL5X.Top = tbPoint.Y / Misc.Hfct;
			}
			else
			{
				BrowseL5X.Focus();
			}
			BrowseL5X.WindowState = WindowState.Normal;
		}
		/// <summary>
		/// Builds the CSV table on the first plot's worker. The handlers are attached for each
		/// export and detached in BwTable_RunWorkerCompleted, so a second export does not run them
		/// twice.
		/// </summary>
		private void MenuItem_Export_Click(object sender, RoutedEventArgs e)
		{
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export CSV",
                Filter = "Comma Separated Values (*.csv)|*.csv",
                AddExtension = true,
                DefaultExt = ".csv",
                InitialDirectory = WPFTools.Tools.RegistryTools.GetPath("NorbeVex")
            };
            if (dlg.ShowDialog(this) == true)
			{
				try
				{
					Mouse.OverrideCursor = Cursors.Wait;
					clsSetup.Setup.CSVExportFileName = dlg.FileName;
					PlotTabItem plotTabItem = clsSetup.Setup.Plots[0];
					if (plotTabItem != null)
					{
						plotTabItem.bwTable.ProgressChanged += BwTable_ProgressChanged;
						plotTabItem.bwTable.RunWorkerCompleted += BwTable_RunWorkerCompleted;
						vProgressBar = new VProgressBar();
						// The worker gets true as its argument. The modal progress bar below
						// blocks here until the completion handler closes it.
						plotTabItem.bwTable.RunWorkerAsync(true);
						Point tbPoint = PointToScreen(new Point(ActualWidth / 4, 100));
						vProgressBar.Left = tbPoint.X / Misc.Wfct;
						vProgressBar.Top = tbPoint.Y / Misc.Hfct;

						vProgressBar.ShowDialog();
					}
				}
				catch (Exception file)
				{
					MessageBox.Show(file.Message, "File Export Error");
				}
				Mouse.OverrideCursor = null;
			}
		}

		private void MenuItem_Import_Click(object sender, RoutedEventArgs e)
		{
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import CSV",
                Filter = "Comma Separated Values (*.csv)|*.csv",
                AddExtension = true,
                DefaultExt = ".csv",
                InitialDirectory = WPFTools.Tools.RegistryTools.GetPath("NorbeVex")
            };
            if (dlg.ShowDialog(this) == true)
			{
				try
				{
					Mouse.OverrideCursor = Cursors.Wait;
					FileStream fileStream = File.OpenRead(dlg.FileName);
					// After the import, the X span is rescaled to fit the new points.
					clsSetup.Setup.ImportCSV(fileStream);
					LightPlot.ChartControl.chartControl.XSpan.AutoScale();
				}
				catch (Exception file)
				{
					MessageBox.Show(file.Message, "File Import Error");
				}
				Mouse.OverrideCursor = null;
			}
		}
		void BwTable_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Forwards the worker's percentage to the bar.
			vProgressBar.SetValue(e.ProgressPercentage);
		}
		void BwTable_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Closing the bar ends its ShowDialog in MenuItem_Export_Click. e.Result is the
			// DataTable the worker built, which ExportCSV writes to CSVExportFileName.
			vProgressBar.Close();
			clsSetup.Setup.Plots[0].bwTable.ProgressChanged -= BwTable_ProgressChanged;
			clsSetup.Setup.Plots[0].bwTable.RunWorkerCompleted -= BwTable_RunWorkerCompleted;
			clsSetup.Setup.ExportCSV((System.Data.DataTable)e.Result);
		}
		#endregion

		#region Options and Help
		void mniUseNags_Checked(object sender, RoutedEventArgs e)
		{
			// Stores the menu choice, which the constructor reads back at the next start.
			RegistryTools.SetNag(mniUseNags.IsChecked, "NorbeVex");
		}

		void MenuItemColors_Click(object sender, RoutedEventArgs e)
		{
			LightPlot.ChartColorPicker.chartColorPicker.Owner = this;
			// The picker starts from the grid's current font.
			LightPlot.ChartColorPicker.chartColorPicker.Init(new FontObject(dgPenSetup.FontFamily, dgPenSetup.FontWeight, dgPenSetup.FontStyle, dgPenSetup.FontSize));
			Point tbPoint = PointToScreen(new Point(200, 50));
			LightPlot.ChartColorPicker.chartColorPicker.Left = tbPoint.X / Misc.Wfct;
			LightPlot.ChartColorPicker.chartColorPicker.Top = tbPoint.Y / Misc.Hfct;
			LightPlot.ChartColorPicker.chartColorPicker.Show();
		}

		/// <summary>
		/// Stores each changed colour as A, R, G, B bytes, the order the constructor reads them
		/// back.
		/// </summary>
		void ColorSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "BackColor")
			{
				Color c = LightPlot.ColorSet.colorSet.BackColor;
				RegistryTools.SetColor(new byte[] { c.A, c.R, c.G, c.B }, "BackColor", "StripchartV");
			}
			if (e.PropertyName == "PlotColor")
			{
				Color c = LightPlot.ColorSet.colorSet.PlotColor;
				RegistryTools.SetColor(new byte[] { c.A, c.R, c.G, c.B }, "PlotColor", "StripchartV");
			}
			if (e.PropertyName == "ForeColor")
			{
				Color c = LightPlot.ColorSet.colorSet.ForeColor;
				RegistryTools.SetColor(new byte[] { c.A, c.R, c.G, c.B }, "ForeColor", "StripchartV");
			}
		}

		void CcpColor_FontChanged(object sender, EventArgs e)
		{
			// The picker sends the chosen font as the sender; anything else is ignored.
			FontObject fontObject = sender as FontObject;
			if (fontObject != null)
			{
				SetFont(fontObject);
				RegistryTools.SetFont("StripchartV", fontObject.ToString());
			}
		}

		/// <summary>
		/// Applies one font to both chart controls and the pen grid, so they stay alike.
		/// </summary>
		void SetFont(FontObject fontObject)
		{
			LightPlot.ChartControl.chartControl.FontObject = fontObject;
			LightPlot.XYChartControl.chartControl.FontObject = fontObject;
			dgPenSetup.FontFamily = fontObject.FontFamily;
			dgPenSetup.FontSize = fontObject.FontSize;
			dgPenSetup.FontStyle = fontObject.FontStyle;
			dgPenSetup.FontWeight = fontObject.FontWeight;
		}

		void MenuItem_Help_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Starts the help document through the shell, looked up in the program's own
				// folder.
				Process.Start(new ProcessStartInfo("StripchartV Help.PDF")
				{
					WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Help Error");
			}
		}

		void MenuItem_About_Click(object sender, RoutedEventArgs e)
		{
			ImageSource icon = new ImageSourceConverter().ConvertFromString("pack://application:,,,/NorbeVex Icon.ico") as ImageSource;
			// The version shown comes from the running assembly.
			string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			About.about.Init("StripchartV", "NorbeVex, LLC, all rights reserved", "Version: " + version, "2019", icon);

			if (About.about.IsVisible == false)
			{
				About.about.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth / 2, 150));
				About.about.Show();
				About.about.Left = (tbPoint.X - About.about.ActualWidth / 2) / Misc.Wfct;
				About.about.Top = tbPoint.Y / Misc.Hfct;
			}
			else
			{
				About.about.Focus();
			}
			About.about.WindowState = WindowState.Normal;
		}
		#endregion

		/// <summary>
		/// Static switch for licensed features. LicenseNag_ShutdownEvent sets it false; after that,
		/// Logix, Micro8xx and S7 pens are not subscribed when turned on, and trigger and logging
		/// flags read from files stay off.
		/// </summary>
		public static bool ExtendedFeatures = true;

		#region External properties
		/// <summary>
		/// Status drives bound UI, and Scan raises ScanEvent only while it is Running.
		/// </summary>
		public enumStatus Status { get => _Status;
			set
			{
				_Status = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status"));
			}
		}
		enumStatus _Status;

		/// <summary>
		/// TriggerCheck sets this when all trigger pens fire. Plot then runs TriggerLogData, which
		/// clears it once the post-trigger time has passed.
		/// </summary>
		public bool Triggered { get => _Triggered;
			set
			{
				_Triggered = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Triggered"));
			}
		}
		bool _Triggered = false;

		/// <summary>
		/// Turning the trigger off hides the three trigger columns (Hidden keeps their layout
		/// space) and resets the countdown and Triggered.
		/// </summary>
		public bool isUseTrigger { get => _isUseTrigger;
			set
			{
				_isUseTrigger = value;
				if(value == true)
				{
					dgPenSetup.colTrigger.Visibility = Visibility.Visible;
					dgPenSetup.colTriggerValue.Visibility = Visibility.Visible;
					dgPenSetup.colTriggerStatus.Visibility = Visibility.Visible;
				}
				else
				{
					PostTimeRemain = clsSetup.Setup.PostTrigger;
					Triggered = false;
					dgPenSetup.colTrigger.Visibility = Visibility.Hidden;
					dgPenSetup.colTriggerValue.Visibility = Visibility.Hidden;
					dgPenSetup.colTriggerStatus.Visibility = Visibility.Hidden;
				}
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isUseTrigger"));
			}
		}
		bool _isUseTrigger = false;

		/// <summary>
		/// Seconds left in the post-trigger window. TriggerLogData and Setup_PropertyChanged count
		/// it down from PostTrigger.
		/// </summary>
		public int PostTimeRemain { get => _PostTimeRemain;
			set
			{
				_PostTimeRemain = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PostTimeRemain"));
			}
		}
		int _PostTimeRemain = 0;

		/// <summary>
		/// Setting the same value again returns early, so the countdown only restarts on a real
		/// change. The countdown is in seconds: LogInterval 24 gives 86400.
		/// </summary>
		public bool isUseLogging { get => _isUseLogging;
			set
			{
				if(_isUseLogging == value)
				{
					return;
				}
				_isUseLogging = value;
				LogRemain = (int)(LogInterval * 3600);
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isUseLogging"));
			}
		}
		bool _isUseLogging = false;

		/// <summary>
		/// LogInterval is in hours; zero or less is ignored. While live, the countdown keeps the
		/// time already spent: an interval of 2 with 1800 s since LastLog gives 7200 - 1800 = 5400.
		/// </summary>
		public double LogInterval { get => _LogInterval;
			set
			{
				if(value > 0)
				{
                    _LogInterval = value;
                    if (clsSetup.Setup.isLive == false)
                    {
                        LogRemain = (int)(LogInterval * 3600);
                    }
                    else
                    {
                        LogRemain = (int)((LogInterval * 3600) - (DateTime.Now - LastLog).TotalSeconds);
                    }
                    
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LogInterval"));
				}
			}
		}
		double _LogInterval = 24;

		/// <summary>
		/// Seconds left until the next full log save, shown in the UI.
		/// </summary>
		public int LogRemain { get => _LogRemain;
			set
			{
				_LogRemain = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LogRemain"));
			}
		}
		int _LogRemain = 0;
		/// <summary>
		/// LastLog marks the start of the current log interval and names its file; LastLogSave
		/// marks the last interim save.
		/// </summary>
		DateTime LastLog = DateTime.Now;
		DateTime LastLogSave = DateTime.Now;

		/// <summary>
		/// Null or empty paths are ignored, so a missing registry value leaves the current path.
		/// </summary>
		public string LogPath { get => _LogPath;
			set
			{
				if(value != null && value != "")
				{
					_LogPath = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LogPath"));
				}				
			}
		}
		string _LogPath = "";

		/// <summary>
		/// Largest point count of any pen, shown in the UI.
		/// </summary>
		public int Buffer {	get => _Buffer;
			set
			{
				_Buffer = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Buffer"));
			}
		}
		int _Buffer = 0;
		#endregion

		#region Logging

		/// <summary>
		/// Its DoWork is hooked in the constructor. LogData and Plot start it, and IsBusy keeps two
		/// saves from overlapping.
		/// </summary>
		BackgroundWorker bwLogSave = new BackgroundWorker();

		#endregion

		#region Event Handlers
		void MenuItem_License_Click(object sender, RoutedEventArgs e)
		{
			ImageSource icon = new ImageSourceConverter().ConvertFromString("pack://application:,,,/NorbeVex Icon.ico") as ImageSource;
			// The license window is filled in again on every click, then placed or focused like
			// the other tool windows.
			License.Init("StripchartV", icon);

			if (License.IsVisible == false)
			{
				License.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth / 2, 150));
				License.Show();
				License.Left = (tbPoint.X - License.ActualWidth / 2) / Misc.Wfct;
				License.Top = tbPoint.Y / Misc.Hfct;
			}
			else
			{
				License.Focus();
			}
			License.WindowState = WindowState.Normal;
		}
		/// <summary>
		/// An installed license stops the nag. Otherwise the nag opens modally over the window and
		/// blocks until it is closed.
		/// </summary>
		void CheckLicense()
		{
			if (Licensing.CheckInstall("StripchartV"))
			{
				LicenseNag.Stop();
			}
			else
			{
				ImageSource icon = new ImageSourceConverter().ConvertFromString("pack://application:,,,/NorbeVex Icon.ico") as ImageSource;
				LicenseNag.Init("StripchartV", icon);
				LicenseNag.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth / 2, 150));
				LicenseNag.Left = (tbPoint.X - LicenseNag.ActualWidth / 2) / Misc.Wfct;
				LicenseNag.Top = tbPoint.Y / Misc.Hfct;
				LicenseNag.ShowDialog();
			}
		}
		void License_LicenseChange(object sender, EventArgs e)
		{
			// A license change checks again, which can stop the nag.
			CheckLicense();
		}

		/// <summary>
		/// Runs when the nag ends the extended features. It turns off and disables logging,
		/// triggers, the tools menu and the logging, Logix and Modbus tabs, resets the chart
		/// colours, and drops the Logix, Micro8xx, S7 and Modbus subscriptions.
		/// </summary>
		void LicenseNag_ShutdownEvent(object sender, EventArgs e)
		{
			ExtendedFeatures = false;
			mniTools.IsEnabled = false;

			isUseLogging = false;
			cbisUseLogging.IsEnabled = false;

			isUseTrigger = false;
			cbisUseTrigger.IsEnabled = false;

            // These go through ColorSet_PropertyChanged, so they are also stored as the saved
            // colours.
            LightPlot.ColorSet.colorSet.BackColor = Colors.Black;
            LightPlot.ColorSet.colorSet.PlotColor = Colors.Black;
            LightPlot.ColorSet.colorSet.ForeColor = Colors.White;

			tabLogging.IsEnabled = false;

			tabLogix.IsEnabled = false;
			tabModbus.IsEnabled = false;

			clsSetup.Setup.LogixUnsubscribe();
			clsSetup.Setup.Micro8xxUnsubscribe();
			clsSetup.Setup.S7Unsubscribe();
			clsSetup.Setup.ModbusUnsubscribe();
		}
		#endregion

		#region Events
		/// <summary>
		/// Keeps the drivers in step with one pen's edits. "Active" subscribes or unsubscribes the
		/// pen while live, "isTriggered" checks the trigger, "DataType" resets the pen and grid
		/// columns, "ModFormat" and "ModSwap" copy to pens of the same type and address, and "Tag"
		/// and "Format" refresh the driver's item list while live. Exceptions are reported through
		/// ReadError.
		/// </summary>
		private void Pen_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			StripPen stripPen = null;
            try
            {
				if (e.PropertyName == "Active")
				{
					// Turning a pen on or off counts as a pen change, so the next MakePlot
					// rebuilds the plot pen lists.
					clsSetup.Setup.isDirty = true;
					stripPen = sender as StripPen;
					// A pen turned off is marked Offline at once. Driver removal is only done
					// while live, because StopReset drops all subscriptions otherwise.
					if (stripPen.Active == false)
					{
						// Disable
						stripPen.ReadState = LightPlot.PlotPen.enumReadState.Offline;
						if (clsSetup.Setup.isLive == true)
						{
							// Each driver is found by the pen's address, plus the route path for
							// Logix. If no driver matches, the pen is only taken out of its read
							// list.
							if (stripPen.DataType == enumDataType.OPC)
							{
								clsSetup.Setup.ReadOPCPens.Remove(stripPen);
								OPCRead.opcRead.RemoveItems(new List<string>() { stripPen.Tag });
							}
							else if (stripPen.DataType == enumDataType.Logix)
							{
								clsSetup.Setup.ReadLogixPens.Remove(stripPen);
								Logix logix = clsSetup.Setup.LogixItems.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress && t.RoutePath == stripPen.RoutePath);
								if (logix != null)
								{
									logix.Unsubscribe(stripPen.Tag);
								}
							}
							else if (stripPen.DataType == enumDataType.Micro8xx)
							{
								clsSetup.Setup.ReadMicro8xxPens.Remove(stripPen);
								Logix logix = clsSetup.Setup.Micro8xxItems.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
								if (logix != null)
								{
									logix.Unsubscribe(logix.Tags.FirstOrDefault(t => t.Tag == stripPen.Tag));
								}
							}
							else if (stripPen.DataType == enumDataType.SLC500)
							{
								clsSetup.Setup.ReadSLC500Pens.Remove(stripPen);
								Logix logix = clsSetup.Setup.SLC500Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
								if (logix != null)
								{
									logix.Unsubscribe(logix.Tags.FirstOrDefault(t => t.Tag == stripPen.Tag));
								}
							}
							else if (stripPen.DataType == enumDataType.PLC5)
							{
								clsSetup.Setup.ReadPLC5Pens.Remove(stripPen);
								Logix logix = clsSetup.Setup.PLC5Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
								if (logix != null)
								{
									logix.Unsubscribe(logix.Tags.FirstOrDefault(t => t.Tag == stripPen.Tag));
								}
							}
							else if (stripPen.DataType == enumDataType.S7)
							{
								clsSetup.Setup.ReadS7Pens.Remove(stripPen);
								S7Driver s7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
								if (s7 != null)
								{
									s7.Unsubscribe(s7.Tags.FirstOrDefault(t => t.Tag == stripPen.Tag));
								}
							}
							else if (clsSetup.Setup.ReadModbusPens.Contains(stripPen))
							{
								// Modbus pens are matched by membership in ReadModbusPens, because
								// several Modbus data types share this branch.
								clsSetup.Setup.ReadModbusPens.Remove(stripPen);
								TCPModbus.TCPModbus tcpModbus = clsSetup.Setup.tcpModbusItems.FirstOrDefault(t => t.ModbusIPAddress == stripPen.IPAddress);
								if (tcpModbus != null)
								{
									tcpModbus.Items.Remove(stripPen.modbusItem);
								}
							}
						}
					}
					else
					{
						if (clsSetup.Setup.isLive == true)
						{
							// Enable. Without the extended features (the licence) Logix, Micro8xx and S7 pens
							// stay unsubscribed, as clsSetup's subscribes leave them.
							stripPen.ReadState = LightPlot.PlotPen.enumReadState.Normal;
							// Old points are dropped, so the restarted pen does not join across
							// the gap.
							stripPen.ClearData();
							if (stripPen.DataType == enumDataType.OPC)
							{
								clsSetup.Setup.ReadOPCPens.Add(stripPen);
								// The first OPC pen starts the reader with the whole list;
								// AddItems then adds this pen's tag.
								if (clsSetup.Setup.ReadOPCPens.Count == 1)
								{
									OPCRead.opcRead.Run(clsSetup.Setup.ReadOPCPens.Select(t => t.Tag).ToList());
								}
								OPCRead.opcRead.AddItems(new List<string>() { stripPen.Tag });
							}
							else if (stripPen.DataType == enumDataType.Logix && ExtendedFeatures)
							{
								clsSetup.Setup.ReadLogixPens.Add(stripPen);

								Logix logix = clsSetup.Setup.LogixItems.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress && t.RoutePath == stripPen.RoutePath);
								// A Logix driver is keyed by address and route path. A new pair
								// gets its own driver, whose data goes to the setup's handler.
								if (logix == null)
								{
									logix = new Logix();
									logix.IPAddress = stripPen.IPAddress;
									logix.RoutePath = stripPen.RoutePath;
									clsSetup.Setup.LogixItems.Add(logix);
									logix.DataReceived += clsSetup.Setup.Logix_DataReceived;
								}

								// A pen with no format borrows the shared Logix browser, pointed
								// at the pen's address and route, to look up the format from its
								// tag.
								if (stripPen.Format == enumFormat.Null)
								{
									PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.IPAddress = stripPen.IPAddress;
									PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.RoutePath = stripPen.RoutePath;
									stripPen.Format = PLCReadLib.Controls.LogixBrowse.logixBrowse.GetFormat(stripPen.Tag);
								}

								logix.Subscribe(stripPen.Tag, stripPen.Format);
							}
							else if (stripPen.DataType == enumDataType.Micro8xx && ExtendedFeatures)
							{
								clsSetup.Setup.ReadMicro8xxPens.Add(stripPen);

								Logix logix = clsSetup.Setup.Micro8xxItems.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
								if (logix == null)
								{
									logix = new Logix();
									// Micro8xx drivers use no route path and are keyed by address
									// alone.
									logix.PlcType = libplctag.PlcType.Micro800;
									logix.IPAddress = stripPen.IPAddress;
									logix.RoutePath = null;
									clsSetup.Setup.Micro8xxItems.Add(logix);
									logix.DataReceived += clsSetup.Setup.Micro8xx_DataReceived;
								}

								logix.Subscribe(stripPen.Tag, stripPen.Format);
							}
							else if (stripPen.DataType == enumDataType.SLC500)
							{
								// SLC500 and PLC5 pens are subscribed here whether or not
								// ExtendedFeatures is set.
								clsSetup.Setup.ReadSLC500Pens.Add(stripPen);

								Logix logix = clsSetup.Setup.SLC500Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
								if (logix == null)
								{
									logix = new Logix();
									logix.PlcType = libplctag.PlcType.Slc500;
									logix.IPAddress = stripPen.IPAddress;
									clsSetup.Setup.SLC500Items.Add(logix);
									logix.DataReceived += clsSetup.Setup.SLC500_DataReceived;
								}

								logix.Subscribe(stripPen.Tag, stripPen.Format);
							}
							else if (stripPen.DataType == enumDataType.PLC5)
							{
								clsSetup.Setup.ReadPLC5Pens.Add(stripPen);
								
								Logix logix = clsSetup.Setup.PLC5Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
								if (logix == null)
								{
									logix = new Logix();
									logix.PlcType = libplctag.PlcType.Plc5;
									logix.IPAddress = stripPen.IPAddress;
									clsSetup.Setup.PLC5Items.Add(logix);
									logix.DataReceived += clsSetup.Setup.PLC5_DataReceived;
								}

								logix.Subscribe(stripPen.Tag, stripPen.Format);
							}
							else if (stripPen.DataType == enumDataType.S7 && ExtendedFeatures)
							{
								clsSetup.Setup.ReadS7Pens.Add(stripPen);

								// S7 drivers are keyed by address, CPU type, rack and slot. A new
								// driver is subscribed and then started; an existing one only gets
								// the new tag.
								S7Driver s7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress && t.CpuType == stripPen.CpuType && t.Rack == stripPen.Rack && t.Slot == stripPen.Slot);
								if (s7 == null)
								{
									s7 = new S7Driver();
									s7.IPAddress = stripPen.IPAddress;
									s7.CpuType = stripPen.CpuType;
									s7.Rack = stripPen.Rack;
									s7.Slot = stripPen.Slot;
									clsSetup.Setup.S7Items.Add(s7);
									s7.DataReceived += clsSetup.Setup.S7_DataReceived;
									s7.Subscribe(stripPen.Tag, stripPen.Format);
									s7.Start();
								}
								else
								{
									s7.Subscribe(stripPen.Tag, stripPen.Format);
								}
							}
							else if (stripPen.isModbusType)
							{
								// With no driver for the pen's address, ModBusSubscribe sets the
								// Modbus connections up from the setup. With one, the pen's item
								// is added, and ModBusSubscribe runs only if that driver is
								// disconnected.
								TCPModbus.TCPModbus tcpModbus = clsSetup.Setup.tcpModbusItems.FirstOrDefault(t => t.ModbusIPAddress == stripPen.IPAddress);
								if (tcpModbus == null)
								{
									tcpModbus = new TCPModbus.TCPModbus();
									tcpModbus.ModbusIPAddress = stripPen.IPAddress;

									clsSetup.Setup.ModBusSubscribe();
								}
								else
								{
									tcpModbus.Items.Add(stripPen.modbusItem);

									if (tcpModbus.Connected == false)
									{
										clsSetup.Setup.ModBusSubscribe();
									}
								}
								clsSetup.Setup.ReadModbusPens.Add(stripPen);
							}
						}
					}
				}
				else if (clsSetup.Setup.isLive == true && Triggered == false && e.PropertyName == "isTriggered")
				{
					// Pen trigger receiverd while live
					TriggerCheck();
				}
				else if (e.PropertyName == "DataType")
				{
					// Changed the datatype
					// This should only be allowed when the pen is off
					StripPen pen = (StripPen)sender;
					if (pen == null)
					{
						return;
					}
					// A live pen whose type changes is turned off, which runs the Active branch
					// above and unsubscribes it from its old driver.
					if (clsSetup.Setup.isLive)
					{
						pen.Active = false;
					}
					// The pen shows Offline until it is turned on again under its new type.
					pen.ReadState = LightPlot.PlotPen.enumReadState.Offline;

					// Check for visibility of dataType column
					if (clsSetup.Setup.Pens.Count(t => t.DataType != enumDataType.OPC) == 0)
					{
						dgPenSetup.colIPAddress.Visibility = Visibility.Collapsed;
					}
					else
					{
						dgPenSetup.colIPAddress.Visibility = Visibility.Visible;
					}

					// Check for visibility of routepath column
					if (clsSetup.Setup.Pens.Count(t => t.DataType == enumDataType.Logix) == 0)
					{
						dgPenSetup.colRoutePath.Visibility = Visibility.Collapsed;
					}
					else
					{
						dgPenSetup.colRoutePath.Visibility = Visibility.Visible;
					}

					// Set default IP
					if (pen.DataType == enumDataType.Logix)
					{
						// A pen switched to a PLC type takes the address of the first driver of
						// that type, so that list must hold at least one driver.
						pen.IPAddress = clsSetup.Setup.LogixItems[0].IPAddress;
					}
					if (pen.DataType == enumDataType.Micro8xx)
					{
						pen.IPAddress = clsSetup.Setup.Micro8xxItems[0].IPAddress;
					}
					if (pen.DataType == enumDataType.SLC500)
					{
						pen.IPAddress = clsSetup.Setup.SLC500Items[0].IPAddress;
					}
					if (pen.DataType == enumDataType.PLC5)
					{
						pen.IPAddress = clsSetup.Setup.PLC5Items[0].IPAddress;
					}
					if (pen.DataType == enumDataType.S7)
					{
						pen.IPAddress = clsSetup.Setup.S7Items[0].IPAddress;
					}

					// Check for visibility of S7 columns
					if (clsSetup.Setup.Pens.Count(t => t.DataType == enumDataType.S7) == 0)
					{
						dgPenSetup.colCpuType.Visibility = Visibility.Collapsed;
						dgPenSetup.colRack.Visibility = Visibility.Collapsed;
						dgPenSetup.colSlot.Visibility = Visibility.Collapsed;
						dgPenSetup.colDataFormat.Visibility = Visibility.Collapsed;
					}
					else
					{
						dgPenSetup.colCpuType.Visibility = Visibility.Visible;
						dgPenSetup.colRack.Visibility = Visibility.Visible;
						dgPenSetup.colSlot.Visibility = Visibility.Visible;
						dgPenSetup.colDataFormat.Visibility = Visibility.Visible;
					}

					// Check for visibility of modbus columns
					List<StripPen> modPens = clsSetup.Setup.Pens.Where(t => t.isModbusType).ToList();
					// modPens keeps grid order and includes the changed pen if its new type is a
					// Modbus type.
					if (modPens.Count() == 0)
					{
						dgPenSetup.colModFormat.Visibility = Visibility.Collapsed;
						dgPenSetup.colModSwap.Visibility = Visibility.Collapsed;
					}
					else
					{
                        dgPenSetup.colModFormat.Visibility = Visibility.Visible;
						dgPenSetup.colModSwap.Visibility = Visibility.Visible;

						// Use existing parameters
						for (int i = 0; i < modPens.Count - 1; i++)
						{
							// Start at the pen before the new one to find a modtype/ipaddress match
							int k = clsSetup.Setup.Pens.Where(t => t.isModbusType).ToList().IndexOf(pen) - 1 - i;
							// k walks backwards through the Modbus pens, starting at the one
							// before this pen and wrapping past the start, so each other Modbus
							// pen is checked once. Example: with Modbus pens A, B, C, D and this
							// pen as C, i = 0 gives B, i = 1 gives A, and i = 2 gives -1 + 4 = 3,
							// which is D.
							if(k < 0)
							{
								// Wrap search
								k += modPens.Count;
							}
							// The first pen with the same Modbus type and address lends its format
							// and swap. Notify is off while copying, so the ModFormat branch below
							// does not spread them again.
							if (modPens[k].DataType == pen.DataType && modPens[k].IPAddress == pen.IPAddress)
							{
								// Set parms and no propagate
								pen.Notify = false;
								pen.ModFormat = modPens[k].ModFormat;
								pen.ModSwap = modPens[k].ModSwap;
								pen.Notify = true;
								break;
							}
						}
					}
				}
				else if (e.PropertyName == "ModFormat" || e.PropertyName == "ModSwap")
				{
					// Found modbus parameter change
					StripPen pr = sender as StripPen;
					// Only a change made with Notify on spreads. The copies below turn Notify off,
					// so their own change events stop here and the spread does not recurse.
					if (pr.Notify == true)
					{
						foreach (StripPen item in clsSetup.Setup.Pens.Where(t => t.DataType == pr.DataType && t.IPAddress == pr.IPAddress))
						{
							item.Notify = false;
							item.ModFormat = pr.ModFormat;
							item.ModSwap = pr.ModSwap;
							item.Notify = true;
						}
					}
				}
				else if (clsSetup.Setup.isLive == true && e.PropertyName == "Tag")
				{
					// Tag changed
					stripPen = sender as StripPen;
					// An inactive pen has no subscription to refresh.
					if (stripPen == null || stripPen.Active == false)
					{
						return;
					}
					// The pen's old points are dropped, because they belong to the previous tag.
					stripPen.ClearData();
					stripPen.ReadState = LightPlot.PlotPen.enumReadState.Normal;
					if (stripPen.DataType == enumDataType.OPC)
					{
						// OPC and the PLC drivers compare the full tag list of their read pens
						// with what they hold, so the changed tag is picked up without a restart.
						OPCRead.opcRead.CheckItems(clsSetup.Setup.ReadOPCPens.Select(t => t.Tag).ToList());
					}
					if (stripPen.DataType == enumDataType.Logix)
					{
						Logix logix = clsSetup.Setup.LogixItems.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress && t.RoutePath == stripPen.RoutePath);
						if (logix != null)
						{
							logix.CheckItems(clsSetup.Setup.ReadLogixPens.Select(t => t.Tag).ToList(), clsSetup.Setup.ReadLogixPens.Select(t => t.Format).ToList());
						}
					}
					else if (stripPen.DataType == enumDataType.Micro8xx)
					{
						Logix logix = clsSetup.Setup.Micro8xxItems.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
						if (logix != null)
						{
							logix.CheckItems(clsSetup.Setup.ReadMicro8xxPens.Select(t => t.Tag).ToList(), clsSetup.Setup.ReadMicro8xxPens.Select(t => t.Format).ToList());
						}
					}
					else if (stripPen.DataType == enumDataType.SLC500)
					{
						Logix logix = clsSetup.Setup.SLC500Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
						if (logix != null)
						{
							logix.CheckItems(clsSetup.Setup.ReadSLC500Pens.Select(t => t.Tag).ToList(), clsSetup.Setup.ReadSLC500Pens.Select(t => t.Format).ToList());
						}
					}
					else if (stripPen.DataType == enumDataType.PLC5)
					{
						Logix logix = clsSetup.Setup.PLC5Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
						if (logix != null)
						{
							logix.CheckItems(clsSetup.Setup.ReadPLC5Pens.Select(t => t.Tag).ToList(), clsSetup.Setup.ReadPLC5Pens.Select(t => t.Format).ToList());
						}
					}
					else if (stripPen.DataType == enumDataType.S7)
					{
						S7Driver s7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress);
						if (s7 != null)
						{
							s7.CheckItems(clsSetup.Setup.ReadS7Pens.Select(t => t.Tag).ToList(), clsSetup.Setup.ReadS7Pens.Select(t => t.Format).ToList());
						}
					}
				}
				else if (clsSetup.Setup.isLive == true && e.PropertyName == "Format")
				{
					// Format changed
					stripPen = sender as StripPen;
					if (stripPen == null)
                    {
						return;
					}
					// Only S7 pens react to a live format change: the driver's item for this tag
					// takes the new format and is flagged ReadReady.
					if (stripPen.DataType == enumDataType.S7)
					{
						stripPen.ClearData();
						stripPen.ReadState = LightPlot.PlotPen.enumReadState.Normal;
						
						// Here the S7 driver is found by address and slot.
						S7Driver s7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == stripPen.IPAddress && t.Slot == stripPen.Slot);
						if (s7 != null)
						{
							S7ReadItem s7ReadItem = s7.Tags.FirstOrDefault(t => t.Tag == stripPen.Tag);
							if (s7ReadItem != null)
							{
								s7ReadItem.Format = stripPen.Format;
								s7ReadItem.ReadReady = true;
							}							
						}
					}
				}
			}
			catch(Exception e2)
            {
				// stripPen is null in branches that don't set it, so ReadError then marks no pen.
				ReadError(stripPen, "Property Change", e2.Message);
            }
		}
		/// <summary>
		/// Handles pens added to or removed from the grid outside of opening. Removed pens leave
		/// every chart, free their chart series and, while live, their driver subscriptions. Added
		/// pens get the property handler. Changes during Clear and Init are skipped, because Init
		/// hooks every pen itself.
		/// </summary>
		void Pens_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			StripPen stripPen = null;
            try
            {
				// If newly opening a file, do nothing
				if (isOpening == true)
				{
					return;
				}
				if (e.OldItems != null)
				{
					// Item was removed
					clsSetup.Setup.isDirty = true;

					// OPC tags are gathered here and removed together in one call after the loop.
					List<string> reads = new List<string>();
					foreach (StripPen pen in e.OldItems)
					{
						stripPen = pen;

						// Remove the plot pens
						foreach (PlotTabItem plotTabItem in clsSetup.Setup.Plots)
						{
							PlotPenSetup plotPenSetup = plotTabItem.PlotPens.FirstOrDefault(t => t.Pen == pen);
							if (plotPenSetup != null)
							{
								// A removed pen is taken off all three plot controls, whichever
								// plot format it was used in.
								LightPlot.ChartControl.chartControl.RemovePen(plotPenSetup);
								LightPlot.XYChartControl.chartControl.RemovePen(plotPenSetup);
								LightPlot.PatternPlot.patternPlot.RemovePen(plotPenSetup);
							}

						}

						// Remove handlers
						pen.PropertyChanged -= Pen_PropertyChanged;


						// Remove plot objects
						pen.PointLineSeries.Dispose();
						pen.ZoomPointLineSeries.Dispose();
						pen.AxisY.Dispose();
						pen.ZoomAxisY.Dispose();

						// Outside sampling, StopReset has already dropped the subscriptions, so
						// only live removals need this.
						if (clsSetup.Setup.isLive == true)
						{
							if (pen.DataType == enumDataType.OPC)
							{
								clsSetup.Setup.ReadOPCPens.Remove(pen);
								reads.Add(pen.Tag);
							}
							else if (pen.DataType == enumDataType.Logix)
							{
								clsSetup.Setup.ReadLogixPens.Remove(pen);
								Logix logix = clsSetup.Setup.LogixItems.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.RoutePath == pen.RoutePath);
								if (logix != null)
								{
									logix.Unsubscribe(pen.Tag);
								}
							}
							else if (pen.DataType == enumDataType.Micro8xx)
							{
								clsSetup.Setup.ReadMicro8xxPens.Remove(pen);
								Logix logix = clsSetup.Setup.Micro8xxItems.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
								if (logix != null)
								{
									logix.Unsubscribe(logix.Tags.FirstOrDefault(t => t.Tag == pen.Tag));
								}
							}
							else if (pen.DataType == enumDataType.SLC500)
							{
								clsSetup.Setup.ReadSLC500Pens.Remove(pen);
								Logix logix = clsSetup.Setup.SLC500Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
								if (logix != null)
								{
									logix.Unsubscribe(logix.Tags.FirstOrDefault(t => t.Tag == pen.Tag));
								}
							}
							else if (pen.DataType == enumDataType.PLC5)
							{
								clsSetup.Setup.ReadPLC5Pens.Remove(pen);
								Logix logix = clsSetup.Setup.PLC5Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
								if (logix != null)
								{
									logix.Unsubscribe(logix.Tags.FirstOrDefault(t => t.Tag == pen.Tag));
								}
							}
							else if (pen.DataType == enumDataType.S7)
							{
								clsSetup.Setup.ReadS7Pens.Remove(pen);
								S7Driver s7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
								if (s7 != null)
								{
									s7.Unsubscribe(s7.Tags.FirstOrDefault(t => t.Tag == pen.Tag));
								}
							}
							else if (pen.isModbusType)
							{
								clsSetup.Setup.ReadModbusPens.Remove(pen);
								TCPModbus.TCPModbus modbus = clsSetup.Setup.tcpModbusItems.FirstOrDefault(t => t.ModbusIPAddress == pen.IPAddress);
								if (modbus != null)
								{
									modbus.Items.Remove(pen.modbusItem);
								}
							}
						}
					}

					// Unsubscribe the OPC items
					OPCRead.opcRead.RemoveItems(reads);
					reads.Clear();
				}

				if (e.NewItems != null)
				{
					// Items were added
					foreach (StripPen pen in e.NewItems)
					{
						stripPen = pen;
						// Add event handlers
						pen.PropertyChanged += Pen_PropertyChanged;
						// An active pen added while live is announced as "Active", so
						// Pen_PropertyChanged subscribes it just as if it had been turned on.
						if (pen.Active == true && clsSetup.Setup.isLive == true)
						{
							pen.NotifyPropertyChanged("Active");
						}
					}
				}
			}
			catch (Exception e1)
            {
				ReadError(stripPen, "Add remove pen", e1.Message);
            }
		}
		/// <summary>
		/// While live, a changed post-trigger time counts from the trigger: PostTrigger 30 with 12
		/// s since TriggerTime gives 18. When stopped, the full value shows.
		/// </summary>
		private void Setup_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "PostTrigger")
			{
				if (clsSetup.Setup.isLive)
				{
					PostTimeRemain = (int)(clsSetup.Setup.PostTrigger - (DateTime.Now - clsSetup.Setup.TriggerTime).TotalSeconds);
				}
				else
				{
					PostTimeRemain = clsSetup.Setup.PostTrigger;
				}
			}
			else if (e.PropertyName == "UnitText" && clsSetup.Setup.UnitText.Replace(" ", "").Length > 1)
			{
				// The title changes only for a unit text with more than one non-space character,
				// the same rule Init uses.
				Title = clsSetup.Setup.UnitText;
			}
		}

		/// <summary>
		/// Selects the pen's row, opens the browser for its data type and fills the browser's
		/// connection fields from the pen. A tag picked there then lands on this row through the
		/// ItemDoubleClick handlers, which start from the selected cell.
		/// </summary>
		private void DgPenSetup_BrowseEvent(StripPen StripPen)
		{
			dgPenSetup.SelectedCells.Clear();
			dgPenSetup.SelectedItem = StripPen;

			if(StripPen.DataType == enumDataType.OPC)
			{
				btnOPCBrowseItems_Click(StripPen, null);
				return;
			}
			else if (StripPen.DataType == enumDataType.Logix)
			{
				btnLogixBrowse_Click(StripPen, null);
				PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.IPAddress = StripPen.IPAddress;
				PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.RoutePath = StripPen.RoutePath;
				return;
			}
			else if (StripPen.DataType == enumDataType.Micro8xx)
			{
				btnMicro8xxBrowse_Click(StripPen, null);
				PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Micro8xx.IPAddress = StripPen.IPAddress;
				return;
			}
			else if (StripPen.DataType == enumDataType.S7)
			{
				btnS7Browse_Click(StripPen, null);
				PLCReadLib.Controls.S7Browse.s7Browse.S7.IPAddress = StripPen.IPAddress;
				PLCReadLib.Controls.S7Browse.s7Browse.S7.CpuType = StripPen.CpuType;
				PLCReadLib.Controls.S7Browse.s7Browse.S7.Rack = StripPen.Rack;
				PLCReadLib.Controls.S7Browse.s7Browse.S7.Slot = StripPen.Slot;
				return;
			}
			else if (StripPen.isModbusType)
			{
				btnModbusBrowseItems_Click(StripPen, null);
				TCPModbus.ModbusBrowse.modbusBrowse.tcpModbus.ModbusIPAddress = StripPen.IPAddress;
			}

		}

		private void btnBrowseLogs_Click(object sender, RoutedEventArgs e)
		{
			// The folder is set on every click, so the summary follows a changed log path.
			LogSummary.Folder = LogPath;
			if (LogSummary.IsVisible == false)
			{
				LogSummary.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth / 2, 100));
				LogSummary.Show();
				LogSummary.Left = (tbPoint.X - LogSummary.ActualWidth / 2) / Misc.Wfct;
				LogSummary.Top = tbPoint.Y / Misc.Hfct;
			}
			else
			{
				LogSummary.Focus();
			}
			LogSummary.WindowState = WindowState.Normal;
		}
		void btnSetLogPath_Click(object sender, RoutedEventArgs e)
		{
			// Create directory if not exist
			if(Directory.Exists(LogPath) == false)
			{
				// The folder is created first, so the dialog can start in it.
				Directory.CreateDirectory(LogPath);
			}

			// Let user browse
			System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog
			{
				Description = "Select a folder to save automatically created log files...",
				SelectedPath = LogPath
			};
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				LogPath = dlg.SelectedPath;
			}
		}
		/// <summary>
		/// Tab 0 is the pen setup, tabs 1 to n are the plots (Plots index = tab index - 1), and the
		/// last tab adds a plot. Example: with two plots the tabs are setup, plot 1, plot 2 and the
		/// add tab; choosing index 3 gives newIndex 2, equal to the plot count, so a new plot is
		/// created at tab 3.
		/// </summary>
		private void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged bubbles up from grids and combo boxes inside the tabs, so only the
			// tab control's own changes count, and only outside tab edits.
			if (!(e.OriginalSource is TabControl) || ConfiguringTab == true)
			{
				return;
			}

			ConfiguringTab = true;

			int newIndex = tabMain.SelectedIndex - 1;
			// Going back to the setup tab marks every plot hidden, so Plot draws none of them.
			if(newIndex < 0)
			{
				ConfiguringTab = false;
				foreach (PlotTabItem plotTab in clsSetup.Setup.Plots)
				{
					plotTab.isShown = false;
				}
				return;
			}
			// A plot tab needs at least one active pen; otherwise the selection returns to the
			// setup tab.
			if (clsSetup.Setup.Pens.Count(t => t.Active == true) < 1)
			{
				ConfiguringTab = false;
				MessageBox.Show("No pens are active", "Plot");
				tabMain.SelectedIndex = 0;
				return;
			}
			if(e.RemovedItems.Count > 0)
            {
				PlotTabItem prior = e.RemovedItems[0] as PlotTabItem;
				// Leaving a pattern plot resets the shared chart's cursor selection.
				if(prior != null && prior.PlotFormat == LightPlot.enumPlotFormat.Pattern)
                {
					LightPlot.ChartControl.chartControl.CursorSelect.Reset();
				}
            }

			PlotTabItem plotTabItem = null;
			if (newIndex < clsSetup.Setup.Plots.Count)
			{
				// Use this plot for display
				plotTabItem = clsSetup.Setup.Plots[newIndex]; 
			}
			else if(newIndex == clsSetup.Setup.Plots.Count)
			{
				// Add new PlotTabItem
				clsSetup.Setup.isDirty = true;
				plotTabItem = new PlotTabItem();
				clsSetup.Setup.Plots.Add(plotTabItem);
				plotTabItem.PropertyChanged += PlotTabItem_PropertyChanged;
				tabMain.Items.Insert(tabMain.Items.Count - 1, plotTabItem);
				// Selecting the new tab raises SelectionChanged again, which is ignored because
				// ConfiguringTab is still set.
				plotTabItem.IsSelected = true;
			}

			// MakePlot runs only here and on a format change, under a wait cursor.
			Mouse.OverrideCursor = Cursors.Wait;
			MakePlot();
			Mouse.OverrideCursor = null;
			ConfiguringTab = false;
		}

		/// <summary>
		/// Handles requests a plot tab raises about itself: delete, move left, move right and a
		/// change of plot format. Exceptions are swallowed.
		/// </summary>
		private void PlotTabItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
            try
            {
				if (e.PropertyName == "Delete")
				{
					ConfiguringTab = true;
					PlotTabItem p = sender as PlotTabItem;
					// x is the deleted plot's Plots index, so selecting tab x afterwards shows the
					// plot to its left, or the setup tab when x is 0.
					int x = clsSetup.Setup.Plots.IndexOf(p);
					p.Clear();
					clsSetup.Setup.Plots.Remove(p);
					tabMain.Items.Remove(p);
					p.PropertyChanged -= PlotTabItem_PropertyChanged;
					// A setup always keeps one plot. When the last one goes, a new one takes tab 1
					// and the setup tab is selected.
					if (clsSetup.Setup.Plots.Count < 1)
					{
						// Add new PlotTabItem
						clsSetup.Setup.isDirty = true;
						p = new PlotTabItem();
						p.PropertyChanged += PlotTabItem_PropertyChanged;
						clsSetup.Setup.Plots.Add(p);
						tabMain.Items.Insert(1, p);
						x = 0;
					}
					ConfiguringTab = false;
					tabMain.SelectedIndex = x;
				}
				else if (e.PropertyName == "Left")
				{
					PlotTabItem plotTab = sender as PlotTabItem;
					// Plot index n moves to n - 1. Tab indexes are one higher, so the tab goes
					// back in at index n. Example: the plot at index 2 (tab 3) moves to index 1
					// (tab 2).
					int newIndex = clsSetup.Setup.Plots.IndexOf(plotTab);
					if (newIndex == 0)
					{
						return;
					}
					ConfiguringTab = true;
					clsSetup.Setup.Plots.Remove(plotTab);
					tabMain.Items.Remove(plotTab);
					clsSetup.Setup.Plots.Insert(newIndex - 1, plotTab);
					tabMain.Items.Insert(newIndex, plotTab);
					ConfiguringTab = false;
					tabMain.SelectedIndex = newIndex;
				}
				else if (e.PropertyName == "Right")
				{
					PlotTabItem plotTab = sender as PlotTabItem;
					// Plot index n moves to n + 1, whose tab index is n + 2.
					int newIndex = clsSetup.Setup.Plots.IndexOf(plotTab);
					if (newIndex == clsSetup.Setup.Plots.Count - 1)
					{
						return;
					}
					ConfiguringTab = true;
					clsSetup.Setup.Plots.Remove(plotTab);
					tabMain.Items.Remove(plotTab);
					clsSetup.Setup.Plots.Insert(newIndex + 1, plotTab);
					tabMain.Items.Insert(newIndex + 2, plotTab);
					ConfiguringTab = false;
					tabMain.SelectedIndex = newIndex + 2;
				}
				else if (e.PropertyName == "PlotFormat")
				{
					// A format change redraws the selected tab through MakePlot.
					MakePlot();
				}
			}
			catch
            {

            }
		}

		/// <summary>
		/// Marks every plot hidden. When the setup is dirty, it rebuilds each plot's pen list from
		/// the active pens, reusing the existing PlotPenSetup of any pen still active and clearing
		/// those of pens no longer active. It then hands the selected tab's pens to the chart its
		/// format needs and draws it, and clears isDirty so the next visit skips the rebuild.
		/// </summary>
		void MakePlot()
		{
			foreach (PlotTabItem item in clsSetup.Setup.Plots)
			{
				item.isShown = false;
			}

			LightPlot.ChartControl.chartControl.BeginUpdate();
			LightPlot.XYChartControl.chartControl.BeginUpdate();

			// Check for changes to pens
			if (clsSetup.Setup.isDirty == true)
			{
				// The charts let go of their pen lists before those lists are rebuilt.
				LightPlot.ChartControl.chartControl.Pens = null;
				LightPlot.XYChartControl.chartControl.Pens = null;
				
				foreach (PlotTabItem item in clsSetup.Setup.Plots)
				{
					List<PlotPenSetup> containedPlotPens = item.PlotPens.ToList();
					item.PlotPens.Clear();

					foreach (StripPen pen in clsSetup.Setup.Pens.Where(t => t.Active == true))
					{
						PlotPenSetup plotPenSetup = containedPlotPens.FirstOrDefault(t => t.Pen == pen);
						if (plotPenSetup == null)
						{
							plotPenSetup = new PlotPenSetup(pen, item);
						}
						else
						{
							containedPlotPens.Remove(plotPenSetup);
						}
						item.PlotPens.Add(plotPenSetup);

						// Pens are autoscaled only when the setup asks for it; the flag is cleared
						// below once every plot is done.
						if (clsSetup.Setup.isAutoScaleReqd == true)
						{
							plotPenSetup.AutoScale(false);
						}
					}
					foreach (PlotPenSetup plotPenSetup in containedPlotPens)
					{
						plotPenSetup.Clear();
					}
				}
			}

			clsSetup.Setup.isAutoScaleReqd = false;

			PlotTabItem plotTabItem = tabMain.SelectedItem as PlotTabItem;
			// The selected item is a plot tab here, because callers only get this far with a plot
			// tab chosen.
			if (plotTabItem.PlotFormat == enumPlotFormat.TimeStrip)
			{
				LightPlot.ChartControl.chartControl.Pens = plotTabItem.PlotPens;
				if(clsSetup.Setup.isLive == false)
                {
					// While stopped, a time chart whose X span ends below 1 is autoscaled to its
					// data.
					if(LightPlot.ChartControl.chartControl.XSpan.Max < 1)
                    {
						LightPlot.ChartControl.chartControl.XSpan.AutoScale();
					}					
				}
			}
			else if (plotTabItem.PlotFormat == enumPlotFormat.XY)
			{
				LightPlot.XYChartControl.chartControl.Pens = plotTabItem.PlotPens;
			}
			else if (plotTabItem.PlotFormat == enumPlotFormat.Pattern)
			{
				LightPlot.PatternPlot.patternPlot.Pens = plotTabItem.PlotPens;
				// Pattern plots use the time chart for picking points; when stopped, the cursor
				// switches to Point mode.
				LightPlot.ChartControl.chartControl.CursorSelect.Reset();
				if (clsSetup.Setup.isLive == false)
				{
					LightPlot.ChartControl.chartControl.CursorSelect.CursorMode = CursorSelect.enumCursorMode.Point;
				}

				// Must set these after above due to X scale switch
				LightPlot.ChartControl.chartControl.Pens = plotTabItem.PlotPens;
			}
			LightPlot.ChartControl.chartControl.EndUpdate();
			LightPlot.XYChartControl.chartControl.EndUpdate();

			// The plot draws only after both chart updates have ended.
			plotTabItem.Plot();
			clsSetup.Setup.isDirty = false;
		}
		#endregion

		#region OPC Driver Events

		private void btnBrowse_Click(object sender, RoutedEventArgs e)
		{
			Mouse.OverrideCursor = Cursors.Wait;

			// Browse servers
			OPCRead.opcRead.BrowseServers();

			Mouse.OverrideCursor = null;
		}
		
		/// <summary>
		/// The OPC browser opens near the right edge, 100 units below the top; if already open it
		/// is brought forward.
		/// </summary>
		private void btnOPCBrowseItems_Click(object sender, RoutedEventArgs e)
		{
			if (OPCBrowse.opcBrowse.IsVisible == false)
			{
				OPCBrowse.opcBrowse.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth - OPCBrowse.opcBrowse.Width, 100));
				OPCBrowse.opcBrowse.Left = (tbPoint.X) / Misc.Wfct;
				OPCBrowse.opcBrowse.Top = tbPoint.Y / Misc.Hfct;
				OPCBrowse.opcBrowse.Show();
			}
			else
			{
				OPCBrowse.opcBrowse.Focus();
			}
			OPCBrowse.opcBrowse.WindowState = WindowState.Normal;
		}

		void btnConnect_Click(object sender, RoutedEventArgs e)
		{
			// Connect or Disconnect
			if (OPCRead.opcRead.Connected == false)
			{
				OPCRead.opcRead.Connect();
			}
			else
			{
				OPCRead.opcRead.Disconnect();
			}
		}

		/// <summary>
		/// Puts a browsed OPC tag on a pen. With a selected cell it reuses that pen if inactive,
		/// else the next pen if inactive, else it inserts a new pen after it in the same group;
		/// with no selection it takes the first inactive pen or appends one. The tag is the third
		/// comma field.
		/// </summary>
		void OPCBrowse_ItemDoubleClick(string AddTagString)
		{
            try
            {
				StripPen stripPen = null;

				if (dgPenSetup.SelectedCells.Count > 0)
				{
					// Find new pen
					StripPen cellPen = dgPenSetup.SelectedCells[0].Item as StripPen;
					int k = clsSetup.Setup.Pens.IndexOf(cellPen);
					if (cellPen.Active == false)
					{
						stripPen = cellPen;
					}
					else if (k < clsSetup.Setup.Pens.Count - 1 && clsSetup.Setup.Pens[k + 1].Active == false)
					{
						stripPen = clsSetup.Setup.Pens[k + 1];
					}
					else
					{
						// Add a new pen if none are available after current
						stripPen = new StripPen();
						clsSetup.Setup.Pens.Insert(k + 1, stripPen);
					}

					// Keep the same group
					stripPen.Group = cellPen.Group;
				}
				else
				{
					// Look for an inactive pen
					StripPen cellPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Active == false);
					if (cellPen != null)
					{
						stripPen = cellPen;
					}
					else
					{
						// Add a new pen if none are available
						stripPen = new StripPen();
						clsSetup.Setup.Pens.Add(stripPen);
					}
				}

				string[] values = AddTagString.Split(',');
				stripPen.SetTag(values[2]);
				stripPen.DataType = enumDataType.OPC;
				// Active is set last, so while live Pen_PropertyChanged subscribes the pen with
				// its new tag and type.
				stripPen.Active = true;

				// Show as selected
				dgPenSetup.UnselectAll();
				dgPenSetup.UnselectAllCells();
				dgPenSetup.SelectedItem = stripPen;
			}
			catch (Exception ex)
            {
				MessageBox.Show(ex.Message, "OPC Add Item");
            }
		}

		private void OPCRead_OPCErrorEvent(string Tag, string Fault, string Details)
		{
			// The pen is the first one whose tag matches the failing tag.
			StripPen stripPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
			ReadError(stripPen, Fault, Details);
		}

		/// <summary>
		/// Tags picked from the L5X browser go to OPC when the current pen (or, with none, the
		/// first active pen) is OPC or missing; otherwise they go to the Logix handler unchanged.
		/// </summary>
		void BrowseL5X_ItemDoubleClick(string AddTagString)
		{
            try
            {
				// Decode as default
				StripPen stripPen = dgPenSetup.CurrentItem as StripPen;
				if (stripPen == null)
				{
					stripPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Active == true);
				}
				if (stripPen == null || stripPen.DataType == enumDataType.OPC)
				{
					string[] values = AddTagString.Split(',');
					// Example: field "Motor.Speed" becomes "[Topic]Motor.Speed" and is sent on as
					// "OPC,,[Topic]Motor.Speed,,", so the OPC handler finds it in field 2. For the
					// server name prefix tested below, program-scoped tags also get "::" in front.
					string tag = "[Topic]" + values[2];
					if (OPCRead.opcRead.OPCServer.StartsWith("FactoryTalk") == true && tag.Contains("Program:")== true)
					{
						tag = "::" + tag;
					}

					// Send the READ code to the trigger browser
					AddTagString = "OPC,," + tag + ",,";
					OPCBrowse_ItemDoubleClick(AddTagString);
				}
				else
				{
					LogixBrowse_ItemDoubleClick(AddTagString);
				}
			}
			catch(Exception e)
            {
				MessageBox.Show(e.Message,"BrowseL5X Add Item");
            }
		}
		#endregion

		#region Logix Events

		private void btnLogixBrowse_Click(object sender, RoutedEventArgs e)
		{
			// Browse windows open near the right edge of this window, 100 units below its top, or
			// are brought forward if already open.
			if (PLCReadLib.Controls.LogixBrowse.logixBrowse.IsVisible == false)
			{
				PLCReadLib.Controls.LogixBrowse.logixBrowse.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth - PLCReadLib.Controls.LogixBrowse.logixBrowse.Width, 100));
				PLCReadLib.Controls.LogixBrowse.logixBrowse.Left = tbPoint.X / Misc.Wfct;
				PLCReadLib.Controls.LogixBrowse.logixBrowse.Top = tbPoint.Y / Misc.Hfct;
				PLCReadLib.Controls.LogixBrowse.logixBrowse.Show();
			}
			else
			{
				PLCReadLib.Controls.LogixBrowse.logixBrowse.Focus();
			}
			PLCReadLib.Controls.LogixBrowse.logixBrowse.WindowState = WindowState.Normal;
		}

		/// <summary>
		/// Chooses the pen the same way as the OPC handler. Field 2 is the tag and field 4 a
		/// numeric data type code that Format.GetFormat turns into a format; the address and route
		/// come from the shared Logix browser. A non-numeric code makes ushort.Parse throw, which
		/// is shown as a message.
		/// </summary>
		private void LogixBrowse_ItemDoubleClick(string AddTagString)
		{
            try
            {
				StripPen stripPen = null;

				if (dgPenSetup.SelectedCells.Count > 0)
				{
					// Find new pen
					StripPen cellPen = dgPenSetup.SelectedCells[0].Item as StripPen;
					int k = clsSetup.Setup.Pens.IndexOf(cellPen);
					if (cellPen.Active == false)
					{
						stripPen = cellPen;
					}
					else if (k < clsSetup.Setup.Pens.Count - 1 && clsSetup.Setup.Pens[k + 1].Active == false)
					{
						stripPen = clsSetup.Setup.Pens[k + 1];
					}
					else
					{
						// Add a new pen if none are available after current
						stripPen = new StripPen();
						clsSetup.Setup.Pens.Insert(k + 1, stripPen);
					}

					// Keep the same group
					stripPen.Group = cellPen.Group;
				}
				else
				{
					// Look for an inactive pen
					StripPen cellPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Active == false);
					if (cellPen != null)
					{
						stripPen = cellPen;
					}
					else
					{
						// Add a new pen if none are available
						stripPen = new StripPen();
						clsSetup.Setup.Pens.Add(stripPen);
					}
				}

				stripPen.DataType = enumDataType.Logix;
				string[] values = AddTagString.Split(',');
				string tag = values[2];
				stripPen.IPAddress = PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.IPAddress;
				stripPen.RoutePath = PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.RoutePath;
				ushort dataType = ushort.Parse(values[4]);
				stripPen.Format = PLCReadLib.Data.Format.GetFormat(dataType);
				stripPen.SetTag(tag);
				stripPen.Active = true;

				// Show as selected
				dgPenSetup.UnselectAll();
				dgPenSetup.UnselectAllCells();
				dgPenSetup.SelectedItem = stripPen;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Logix Tag Add");
			}

		}

		/// <summary>
		/// Maps a driver error to the first pen with the same tag.
		/// </summary>
		private void Logix_ErrorEvent(string Tag, string Fault, string Details)
		{
			StripPen stripPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
			ReadError(stripPen, Fault, Details);
		}

		private void btnLogixPing_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// One ping with a 120 ms timeout; the status shows green on success and red
				// otherwise, and an exception such as a bad address is shown as a message.
				PingReply pingReply = ping.Send(PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.IPAddress, 120);
				tbLogixPing.Text = pingReply.Status.ToString();
				if (pingReply.Status == IPStatus.Success)
				{
					tbLogixPing.Foreground = new SolidColorBrush(Colors.Green);
				}
				else
				{
					tbLogixPing.Foreground = new SolidColorBrush(Colors.Red);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Ping Fail");
			}
		}
		#endregion

		#region Micro8xx Events

		private void btnMicro8xxBrowse_Click(object sender, RoutedEventArgs e)
		{
			if (PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.IsVisible == false)
			{
				PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth - PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Width, 100));
				PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Left = tbPoint.X / Misc.Wfct;
				PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Top = tbPoint.Y / Misc.Hfct;
				PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Show();
			}
			else
			{
				PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Focus();
			}
			PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.WindowState = WindowState.Normal;
		}

		/// <summary>
		/// Same pen choice as the Logix handler, except the address comes from field 3 of the
		/// string instead of the browser.
		/// </summary>
		private void Micro8xxBrowse_ItemDoubleClick(string AddTagString)
		{
            try
            {
				StripPen stripPen = null;

				if (dgPenSetup.SelectedCells.Count > 0)
				{
					// Find new pen
					StripPen cellPen = dgPenSetup.SelectedCells[0].Item as StripPen;
					int k = clsSetup.Setup.Pens.IndexOf(cellPen);
					if (cellPen.Active == false)
					{
						stripPen = cellPen;
					}
					else if (k < clsSetup.Setup.Pens.Count - 1 && clsSetup.Setup.Pens[k + 1].Active == false)
					{
						stripPen = clsSetup.Setup.Pens[k + 1];
					}
					else
					{
						// Add a new pen if none are available after current
						stripPen = new StripPen();
						clsSetup.Setup.Pens.Insert(k + 1, stripPen);
					}

					// Keep the same group
					stripPen.Group = cellPen.Group;
				}
				else
				{
					// Look for an inactive pen
					StripPen cellPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Active == false);
					if (cellPen != null)
					{
						stripPen = cellPen;
					}
					else
					{
						// Add a new pen if none are available
						stripPen = new StripPen();
						clsSetup.Setup.Pens.Add(stripPen);
					}
				}

				stripPen.DataType = enumDataType.Micro8xx;
				string[] values = AddTagString.Split(',');
				string tag = values[2];
				stripPen.IPAddress = values[3];
				ushort dataType = ushort.Parse(values[4]);
				stripPen.Format = PLCReadLib.Data.Format.GetFormat(dataType);
				stripPen.SetTag(tag);
				stripPen.Active = true;
				
				// Show as selected
				dgPenSetup.UnselectAll();
				dgPenSetup.UnselectAllCells();
				dgPenSetup.SelectedItem = stripPen;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Micro8xx Tag Add");
			}
		}

		private void Micro8xx_ErrorEvent(string Tag, string Fault, string Details)
		{
			StripPen stripPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
			ReadError(stripPen, Fault, Details);
		}

		private void btnMicro8xxPing_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				PingReply pingReply = ping.Send(PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Micro8xx.IPAddress, 120);
				tbMicro8xxPing.Text = pingReply.Status.ToString();
				if (pingReply.Status == IPStatus.Success)
				{
					tbMicro8xxPing.Foreground = new SolidColorBrush(Colors.Green);
				}
				else
				{
					tbMicro8xxPing.Foreground = new SolidColorBrush(Colors.Red);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Ping Fail");
			}
		}
		#endregion

		#region SLC 500

		private void btnSLC500Ping_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				PingReply pingReply = ping.Send(PLCReadLib.Data.SLC500.slc500.SLC500Logix.IPAddress, 120);
				tbSLC500Ping.Text = pingReply.Status.ToString();
				if (pingReply.Status == IPStatus.Success)
				{
					tbSLC500Ping.Foreground = new SolidColorBrush(Colors.Green);
				}
				else
				{
					tbSLC500Ping.Foreground = new SolidColorBrush(Colors.Red);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Ping Fail");
			}
		}

		#endregion

		#region PLC 5
		private void btnPLC5Ping_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				PingReply pingReply = ping.Send(PLCReadLib.Data.PLC5.plc5.PLC5Logix.IPAddress, 120);
				tbPLC5Ping.Text = pingReply.Status.ToString();
				if (pingReply.Status == IPStatus.Success)
				{
					tbPLC5Ping.Foreground = new SolidColorBrush(Colors.Green);
				}
				else
				{
					tbPLC5Ping.Foreground = new SolidColorBrush(Colors.Red);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Ping Fail");
			}
		}
		#endregion

		#region S7 Events
		private void btnS7Browse_Click(object sender, RoutedEventArgs e)
		{
			if (PLCReadLib.Controls.S7Browse.s7Browse.IsVisible == false)
			{
				PLCReadLib.Controls.S7Browse.s7Browse.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth - PLCReadLib.Controls.S7Browse.s7Browse.Width, 100));
				PLCReadLib.Controls.S7Browse.s7Browse.Left = tbPoint.X / Misc.Wfct;
				PLCReadLib.Controls.S7Browse.s7Browse.Top = tbPoint.Y / Misc.Hfct;
				PLCReadLib.Controls.S7Browse.s7Browse.Show();
			}
			else
			{
				PLCReadLib.Controls.S7Browse.s7Browse.Focus();
			}
			PLCReadLib.Controls.S7Browse.s7Browse.WindowState = WindowState.Normal;
		}

		/// <summary>
		/// Same pen choice again. Field 1 becomes the label, field 2 the tag (set directly rather
		/// than through SetTag), field 3 the address and field 4 the format code.
		/// </summary>
		private void S7Browse_ItemDoubleClick(string AddTagString)
		{
            try
            {
				StripPen stripPen = null;

				if (dgPenSetup.SelectedCells.Count > 0)
				{
					// Find new pen
					StripPen cellPen = dgPenSetup.SelectedCells[0].Item as StripPen;
					int k = clsSetup.Setup.Pens.IndexOf(cellPen);
					if (cellPen.Active == false)
					{
						stripPen = cellPen;
					}
					else if (k < clsSetup.Setup.Pens.Count - 1 && clsSetup.Setup.Pens[k + 1].Active == false)
					{
						stripPen = clsSetup.Setup.Pens[k + 1];
					}
					else
					{
						// Add a new pen if none are available after current
						stripPen = new StripPen();
						clsSetup.Setup.Pens.Insert(k + 1, stripPen);
					}

					// Keep the same group
					stripPen.Group = cellPen.Group;
				}
				else
				{
					// Look for an inactive pen
					StripPen cellPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Active == false);
					if (cellPen != null)
					{
						stripPen = cellPen;
					}
					else
					{
						// Add a new pen if none are available
						stripPen = new StripPen();
						clsSetup.Setup.Pens.Add(stripPen);
					}
				}

				stripPen.DataType = enumDataType.S7;
				string[] values = AddTagString.Split(',');
				stripPen.Label = values[1];
				stripPen.Tag = values[2];
				stripPen.IPAddress = values[3];
				ushort dataType = ushort.Parse(values[4]);
				stripPen.Format = PLCReadLib.Data.Format.GetFormat(dataType);
				stripPen.Active = true;

				// Show as selected
				dgPenSetup.UnselectAll();
				dgPenSetup.UnselectAllCells();
				dgPenSetup.SelectedItem = stripPen;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "S7 Tag Add");
			}
		}

		private void S7_ErrorEvent(string Tag, string Fault, string Details)
		{
			StripPen stripPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
			ReadError(stripPen, Fault, Details);
		}

		private void btnS7Ping_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				PingReply pingReply = ping.Send(PLCReadLib.Controls.S7Browse.s7Browse.S7.IPAddress, 120);
				tbS7Ping.Text = pingReply.Status.ToString();
				if (pingReply.Status == IPStatus.Success)
				{
					tbS7Ping.Foreground = new SolidColorBrush(Colors.Green);
				}
				else
				{
					tbS7Ping.Foreground = new SolidColorBrush(Colors.Red);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Ping Fail");
			}
		}
		#endregion

		#region Modbus Events

		private void btnModbusBrowseItems_Click(object sender, RoutedEventArgs e)
		{
			if (TCPModbus.ModbusBrowse.modbusBrowse.IsVisible == false)
			{
				TCPModbus.ModbusBrowse.modbusBrowse.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth - TCPModbus.ModbusBrowse.modbusBrowse.Width, 100));
				TCPModbus.ModbusBrowse.modbusBrowse.Left = tbPoint.X / Misc.Wfct;
				TCPModbus.ModbusBrowse.modbusBrowse.Top = tbPoint.Y / Misc.Hfct;
				TCPModbus.ModbusBrowse.modbusBrowse.Show();
			}
			else
			{
				TCPModbus.ModbusBrowse.modbusBrowse.Focus();
			}
			TCPModbus.ModbusBrowse.modbusBrowse.WindowState = WindowState.Normal;
		}

		/// <summary>
		/// The string's prefix picks the Modbus data type, and no match leaves Coil. Field 1 is the
		/// tag and field 2 the address.
		/// </summary>
		private void ModbusBrowse_ItemDoubleClick(string AddTagString)
		{
			StripPen stripPen = null;
			enumDataType dataType = enumDataType.Coil;
			if (AddTagString.StartsWith("MODDI") == true)
			{
				dataType = enumDataType.DiscInput;
			}
			else if (AddTagString.StartsWith("MODC") == true)
			{
				dataType = enumDataType.Coil;
			}
			else if (AddTagString.StartsWith("MODIR") == true)
			{
				dataType = enumDataType.InputReg;
			}
			else if (AddTagString.StartsWith("MODHR") == true)
			{
				dataType = enumDataType.HoldReg;
			}

			if (dgPenSetup.SelectedCells.Count > 0)
			{
				// Find new pen
				StripPen cellPen = dgPenSetup.SelectedCells[0].Item as StripPen;
				int k = clsSetup.Setup.Pens.IndexOf(cellPen);
				if (cellPen.Active == false)
				{
					stripPen = cellPen;
				}
				else if (k < clsSetup.Setup.Pens.Count - 1 && clsSetup.Setup.Pens[k + 1].Active == false)
				{
					stripPen = clsSetup.Setup.Pens[k + 1];
				}
				else
				{
					// Add a new pen if none are available after current
					stripPen = new StripPen();
					clsSetup.Setup.Pens.Insert(k + 1, stripPen);
				}

				// Keep the same group
				stripPen.Group = cellPen.Group;
			}
			else
			{
				// Look for an inactive pen
				bool found = false;
				foreach (StripPen p in clsSetup.Setup.Pens)
				{
					if (p.Active == false)
					{
						found = true;
						stripPen = p;
						break;
					}
				}
				if (found == false)
				{
					// Add a new pen if none are available
					stripPen = new StripPen();
					// When no row is selected, SelectedIndex is -1, so the new pen goes in at the
					// top.
					clsSetup.Setup.Pens.Insert(dgPenSetup.SelectedIndex + 1, stripPen);
				}
			}

			stripPen.DataType = dataType;
			stripPen.Active = true;
			string[] values = AddTagString.Split(',');
			string tag = values[1];
			stripPen.IPAddress = values[2];
			stripPen.SetTag(tag);

			// Show as selected
			dgPenSetup.UnselectAll();
			dgPenSetup.UnselectAllCells();
			dgPenSetup.SelectedItem = stripPen;
		}

		/// <summary>
		/// Checks the first driver's connection, so tcpModbusItems must not be empty. It connects
		/// the browser's driver only after a successful ping; otherwise it disconnects it.
		/// </summary>
		void btnModbusConnect_Click(object sender, RoutedEventArgs e)
		{
            try
            {
				// Connect or Disconnect
				if (clsSetup.Setup.tcpModbusItems[0].Connected == false)
				{
					PingReply pingReply = ping.Send(TCPModbus.ModbusBrowse.modbusBrowse.tcpModbus.ModbusIPAddress, 120);
					if (pingReply.Status == IPStatus.Success)
					{
						TCPModbus.ModbusBrowse.modbusBrowse.tcpModbus.Connect();
					}
				}
				else
				{
					TCPModbus.ModbusBrowse.modbusBrowse.tcpModbus.Disconnect();
				}
			}
			catch(Exception ex)
            {
				MessageBox.Show(ex.Message, "Ping Fail");
            }

		}

		private void btnModbusPing_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				PingReply pingReply = ping.Send(TCPModbus.ModbusBrowse.modbusBrowse.tcpModbus.ModbusIPAddress, 120);
				tbModbusPing.Text = pingReply.Status.ToString();
				if (pingReply.Status == IPStatus.Success)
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
		#endregion

		#region Button handling
		/// <summary>
		/// Starts or stops sampling. Starting needs at least one active pen, clears old data,
		/// subscribes each driver type in turn and stops everything on the first failure, then sets
		/// isLive, does a first read and starts the scan loop.
		/// </summary>
		private void btnSample_Click(object sender, RoutedEventArgs e)
		{
            try
            {
				if (clsSetup.Setup.isLive == false)
				{
					// Start
					clsSetup.Setup.ActivePens = clsSetup.Setup.Pens.Where(t => t.Active == true);
					
					// ActivePens is a deferred LINQ query, so each enumeration sees the pens
					// active at that moment, including pens turned on later.
					if(clsSetup.Setup.ActivePens.Count() < 1)
                    {
						MessageBox.Show("No pens are active", "StripchartV Start Sampling");
						return;
                    }

					ClearData();
					Status = enumStatus.Starting;
					Mouse.OverrideCursor = Cursors.Wait;
					
					// Disable re-mapping OPC and Logix pens during live mode
					mniOPCAutomap.IsEnabled = false;
					mniLogixAutomap.IsEnabled = false;
					
					LightPlot.ChartControl.chartControl.btnSample.Content = "Stop";
					LightPlot.ChartControl.chartControl.CursorSelect.Reset();
					LightPlot.ChartControl.chartControl.ShowValue = true;
					// The live window runs from minus Span to 0, with the newest sample at the
					// right edge.
					LightPlot.ChartControl.chartControl.XSpan.Min = -LightPlot.ChartControl.chartControl.XSpan.Span;
					LightPlot.ChartControl.chartControl.XSpan.Max = 0;
					LightPlot.XYChartControl.chartControl.ShowValue = true;

					// Subscribe to OPC pens
					if (clsSetup.Setup.OPCSubscribe() == false)
					{
						// Only an OPC failure is reported here, naming the server.
						ReadError(null, "Sample Error", "OPC Server '" + OPCRead.opcRead.OPCServer + "' Subscribe Error");
						StopReset();
						return;
					}

					// Subscribe to logix pens
					if (clsSetup.Setup.LogixSubscribe() == false)
					{
						StopReset();
						return;
					}
					if (clsSetup.Setup.Micro8xxSubscribe() == false)
					{
						StopReset();
						return;
					}
					// Subscribe to S7 pens
					if (clsSetup.Setup.S7Subscribe() == false)
					{
						StopReset();
						return;
					}
					// Subscribe to ModbusTCP pens
					if (clsSetup.Setup.ModBusSubscribe() == false)
					{
						StopReset();
						return;
					}
					// Subscribe to SLC 500 pens
					if (clsSetup.Setup.SLC500Subscribe() == false)
					{
						StopReset();
						return;
					}
					// Subscribe to PLC 5 pens
					if (clsSetup.Setup.PLC5Subscribe() == false)
					{
						StopReset();
						return;
					}
					// A new run starts untriggered.
					Triggered = false;

					// Set pen review state
					foreach (StripPen stripPen in clsSetup.Setup.ActivePens)
					{
						// Each active pen starts the run with no faults and no failed reads.
						stripPen.ReadState = LightPlot.PlotPen.enumReadState.Normal;
						stripPen.Faulted = false;
						stripPen.ReadFails = 0;
					}

					// Set running state
					Status = enumStatus.Running;

					// Set start time and plot
					clsSetup.Setup.StartTime = DateTime.Now;
					LightPlot.XSpan.StartTime = DateTime.Now;
					LightPlot.ChartControl.chartControl.btnPause.IsEnabled = true;

					// isLive is set only after every subscription succeeded; Scan and the live
					// branches of the pen handlers depend on it.
					clsSetup.Setup.isLive = true;

					// Do the initial read
					clsSetup.Setup.Read();

					swScan.Start();
					swPlot.Start();
					Scan();

					// Logging counts its first interval from the start of sampling.
					if(isUseLogging)
					{
						LastLog = DateTime.Now;
						LastLogSave = DateTime.Now;
					}
				}
				else
				{
					StopReset();
				}
			}
			catch (Exception err)
			{
				StopReset();
				MessageBox.Show(err.Message,"Sample Error");
			}
			Mouse.OverrideCursor = null;
		}

		/// <summary>
		/// On a pool thread, polls every 1 ms until ScanRate ms have passed since swScan last
		/// restarted, raises ScanEvent while Running, then calls itself. The call only queues a new
		/// task, so the stack does not grow; the loop ends once isLive is false. Example: a
		/// ScanRate of 100 gives an event about every 100 ms, and while Paused the timing runs on
		/// but no event is raised.
		/// </summary>
		void Scan()
		{
			Task.Run(()=>
			{
				while (clsSetup.Setup.isLive == true && swScan.ElapsedMilliseconds < clsSetup.Setup.ScanRate)
				{
					System.Threading.Thread.Sleep(1);
				}
				if(clsSetup.Setup.isLive == true)
				{
					swScan.Restart();
					if (Status == enumStatus.Running)
					{
						ScanEvent?.Invoke(this, EventArgs.Empty);
					}
					Scan();
				}
				else
				{
					swScan.Stop();
					return;
				}
			});
		}

		void MainWindow_ScanEvent(object sender, EventArgs e)
		{
			// ScanEvent arrives off the UI thread. BeginInvoke queues Read and Plot onto it
			// without holding up the scan loop.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				clsSetup.Setup.Read();
				Plot();
			}));
		}

		/// <summary>
		/// Ends sampling. isLive goes false first, so the scan loop and the live handlers stop;
		/// after that the buttons, drivers and pen states are reset. ActivePens becomes an empty
		/// sequence, so Plot has no pens to update.
		/// </summary>
		void StopReset()
		{
			Mouse.OverrideCursor = null;

			// turn off the readers
			clsSetup.Setup.isLive = false;

			swPlot.Stop();
			// Wait plot to complete
			System.Threading.Thread.Sleep(200);

			// Re-enable OPC and Logix mapping
			LightPlot.ChartControl.chartControl.btnSample.Content = "Sample";
			mniOPCAutomap.IsEnabled = true;
			mniLogixAutomap.IsEnabled = true;
			LightPlot.ChartControl.chartControl.btnPause.Content = "Pause";
			LightPlot.ChartControl.chartControl.btnPause.IsEnabled = false;
			LightPlot.ChartControl.chartControl.ShowValue = false;
			LightPlot.XYChartControl.chartControl.ShowValue = false;
			Status = enumStatus.Stopped;

			// Disconnect and unsubscribe all drivers
			if (OPCRead.opcRead.Connected == true)
			{
				OPCRead.opcRead.Disconnect();
			}
			clsSetup.Setup.LogixUnsubscribe();
			clsSetup.Setup.Micro8xxUnsubscribe();
			clsSetup.Setup.S7Unsubscribe();
			clsSetup.Setup.ModbusUnsubscribe();
			clsSetup.Setup.SLC500Unsubscribe();
			clsSetup.Setup.PLC5Unsubscribe();

			// Set all pens offline
			foreach (StripPen stripPen in clsSetup.Setup.Pens)
			{
				stripPen.ReadState = LightPlot.PlotPen.enumReadState.Offline;
			}

			clsSetup.Setup.ActivePens = Enumerable.Empty<StripPen>();
		}

		private void btnPause_Click(object sender, RoutedEventArgs e)
		{
			// Pause only switches Status. The scan loop keeps its timing but raises no reads while
			// Paused.
			if(clsSetup.Setup.isLive == false)
			{
				return;
			}
			if (Status == enumStatus.Running)
			{
				LightPlot.ChartControl.chartControl.btnPause.Content = "Resume";
				Status = enumStatus.Paused;
			}
			else
			{
				LightPlot.ChartControl.chartControl.btnPause.Content = "Pause";
				Status = enumStatus.Running;
			}
		}

		void btnClearData_Click(object sender, RoutedEventArgs e)
		{
			// No need to repaint
			ClearData();
		}

		/// <summary>
		/// Returns false only when nags are on, the setup is unsaved ("null"), some pen holds
		/// points, and the user picks Cancel.
		/// </summary>
		bool CheckNag()
		{
			bool ok = true;
			// Check for a new file
			if (mniUseNags.IsChecked == true && Filename == "null")
			{
				bool found = false;
				foreach (StripPen pen in clsSetup.Setup.Pens)
				{
					if (pen.PointLineSeries.PointCount > 0)
					{
						found = true;
						break;
					}
				}
				if (found == true)
				{
					if(MessageBox.Show("Previously recorded data will be lost", "Data Delete", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                    {
						ok = false;
                    }
				}
			}

			return ok;
		}

		/// <summary>
		/// Empties every pen and restarts the time base after CheckNag allows it. While live,
		/// swScan is stopped for the duration, so the scan loop waits instead of reading into pens
		/// being cleared.
		/// </summary>
		public bool ClearData()
		{
			// Check for a new file
			if (CheckNag() == false)
			{
				return false;
			}

			// Stop the readers
			if (clsSetup.Setup.isLive == true)
			{
				swScan.Stop();
			}

			// Wait if a plot is occuring, then suppress plot
			System.Threading.Thread.Sleep(Math.Min(50, clsSetup.Setup.ScanRate));
			// PlotBusy makes Plot return at once while the pens are emptied. The wait before it is
			// min(50, ScanRate) ms, so a ScanRate of 20 waits 20 ms.
			PlotBusy = true;

			// Cleared data counts as a new, unsaved recording.
			Filename = "null";

			// Clear x scale
			StripPen.XMax = 0;

			Buffer = 0;

			foreach (StripPen stripPen in clsSetup.Setup.Pens)
			{
				stripPen.ClearData();
			}

			// Clear plot
			clsSetup.Setup.StartTime = DateTime.Now;

			// With no points left, the span autoscales around the new start.
			LightPlot.ChartControl.chartControl.XSpan.AutoScale();

			PlotBusy = false;

			// Restart if needed
			if (clsSetup.Setup.isLive == true)
			{
				// Restarting the stopwatch releases the scan loop's wait.
				swScan.Start();
			}

			return true;
		}

		#endregion

		#region Error reporting

		/// <summary>
		/// Driver errors can arrive off the UI thread, so the pen lookup and window update are
		/// queued to it; the pen is the first one with a matching tag.
		/// </summary>
		void Setup_ReadError(string Tag, string Fault, string Details)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				StripPen stripPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
				ReadError(stripPen, Fault, Details);
			}));

		}
		/// <summary>
		/// Ignored until the window has loaded. Marks the given pen Fail, shows the error window
		/// centred 150 units below the top or focuses it, and adds the entry.
		/// </summary>
		void ReadError(StripPen Pen, string Fault, string Details)
		{
			if (IsLoaded == false)
			{
				return;
			}
			if (Pen != null)
			{
				Pen.ReadState = LightPlot.PlotPen.enumReadState.Fail;
			}
			if (readErrorWindow.IsVisible == false)
			{
				readErrorWindow.Owner = this;
				Point tbPoint = PointToScreen(new Point(ActualWidth / 2, 150));
				readErrorWindow.Show();
				readErrorWindow.Topmost = true;
				readErrorWindow.Left = (tbPoint.X - readErrorWindow.ActualWidth / 2) / Misc.Wfct;
				readErrorWindow.Top = tbPoint.Y / Misc.Hfct;
			}
			else
			{
				readErrorWindow.Focus();
			}
			readErrorWindow.WindowState = WindowState.Normal;
			readErrorWindow.AddItem(Pen, Fault, Details);
		}
		private void ReadErrorWindow_StopRequest(object sender, EventArgs e)
		{
			StopReset();
		}

		#endregion

		#region Plotting
		/// <summary>
		/// Set during a redraw and during ClearData, so Plot skips overlapping work.
		/// </summary>
		bool PlotBusy = false;
		/// <summary>
		/// Runs on the UI thread after each read but redraws at most every 80 ms, so a ScanRate of
		/// 20 gives about four reads per redraw. It checks driver responses, pushes buffered values
		/// into the active pens, updates the shown chart inside Begin and EndUpdate, then drives
		/// trigger capture and logging.
		/// </summary>
		void Plot()
		{
			if (PlotBusy == true || swPlot.ElapsedMilliseconds < 80)
			{
				return;
			}

			PlotBusy = true;
			swPlot.Restart();
			try
			{
				// Check for communications responses
				clsSetup.Setup.CheckResponse();
				// Plot stripchart
				PlotTabItem plotTab = clsSetup.Setup.Plots.FirstOrDefault(t => t.isShown == true);

				// Only update to the tab being displayed
				if (plotTab != null && (plotTab.PlotFormat == LightPlot.enumPlotFormat.TimeStrip || plotTab.PlotFormat == LightPlot.enumPlotFormat.Pattern))
				{
					LightPlot.ChartControl.chartControl.BeginUpdate();
				}
				else if (plotTab != null && plotTab.PlotFormat == LightPlot.enumPlotFormat.XY)
				{
					LightPlot.XYChartControl.chartControl.BeginUpdate();
				}
				// SetValues moves buffered values into each pen's series, limited by the setup's
				// Buffer.
				foreach (StripPen pen in clsSetup.Setup.ActivePens)
				{
					pen.SetValues(clsSetup.Setup.Buffer);
					Buffer = Math.Max(Buffer, pen.PointLineSeries.PointCount);
				}
				if (plotTab != null)
				{
					// The time strip branch stands apart from the chain below, which starts with
					// Table; the Table view only moves the X span and needs no chart update block.
					if (plotTab.PlotFormat == LightPlot.enumPlotFormat.TimeStrip)
					{
						LightPlot.ChartControl.chartControl.XSpan.LiveUpdate(StripPen.XMax);
						LightPlot.ChartControl.chartControl.EndUpdate();
					}
					if (plotTab.PlotFormat == LightPlot.enumPlotFormat.Table)
					{
						LightPlot.ChartControl.chartControl.XSpan.LiveUpdate(StripPen.XMax);
					}
					else if (plotTab.PlotFormat == LightPlot.enumPlotFormat.XY)
					{
						plotTab.PlotXY();
						LightPlot.XYChartControl.chartControl.EndUpdate();
					}
					else if (plotTab.PlotFormat == LightPlot.enumPlotFormat.Pattern)
					{
						LightPlot.ChartControl.chartControl.XSpan.LiveUpdate(StripPen.XMax);
						LightPlot.ChartControl.chartControl.EndUpdate();
						// The pattern cursor sits at the newest X, so the pattern plot shows the
						// latest values.
						LightPlot.ChartControl.chartControl.Chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis = LightPlot.ChartControl.chartControl.XSpan.Max;
						LightPlot.PatternPlot.patternPlot.Plot();
					}
				}

				// Check for trigger
				if (isUseTrigger == true && Triggered == true && TriggerLogging == false)
				{
					// A capture runs once Triggered is set and no capture is in progress.
					TriggerLogData();
				}

				// Check for logging
				if (isUseLogging == true)
				{
					// The countdown is in seconds, floored at 0: LogInterval 1 with 3000 s since
					// LastLog gives 600.
					LogRemain = Math.Max(0, (int)((LogInterval * 3600) - (DateTime.Now - LastLog).TotalSeconds));

					if (LogRemain == 0)
					{
						// A zero countdown ends the interval and writes its full log file.
						LogData();
					}

					// Save log file if needed
					else if ((DateTime.Now - LastLogSave).TotalMinutes > 10)
					{
						// Every 10 minutes between full logs, the current interval's file, named
						// from LastLog, is saved again with the data so far; LogData later writes
						// the same name one last time.
						LastLogSave = DateTime.Now;
						string filename = LogPath + @"\" + LastLog.ToString("yyyyMMdd_HHmmss") + "_Log.st4";
						// A save still running means this one is skipped.
						if (bwLogSave.IsBusy == false)
						{
							bwLogSave.RunWorkerAsync(filename);
						}
					}
				}
			}
			catch (Exception err)
			{
				MessageBox.Show(err.Message, "Scan/Plot Error");
			}
			PlotBusy = false;
		}
		#endregion

		#region Trigger and Logging

		/// <summary>
		/// Set while a trigger capture is being saved; Plot starts no new capture while it is set.
		/// </summary>
		bool TriggerLogging = false;

		/// <summary>
		/// Sets Triggered only when every active pen with a trigger reports isTriggered; with no
		/// such pens the result stays true. The trigger time set here is what the PostTrigger
		/// countdown runs from.
		/// </summary>
		void TriggerCheck()
		{
			bool isTriggered = true;
			foreach (StripPen stripPen in clsSetup.Setup.ActivePens.Where(t => t.Trigger != enumTrigger.None))
			{
				isTriggered &= stripPen.isTriggered;
			}
			if (isTriggered == true)
			{
				clsSetup.Setup.TriggerTime = DateTime.Now;
				Triggered = true;
			}
		}

		/// <summary>
		/// Called from Plot while Triggered. It counts down the post-trigger window; once
		/// PostTrigger seconds have passed since the trigger, it saves from PreTrigger plus
		/// PostTrigger seconds before now to 10 s after, and lists the file in the log summary.
		/// </summary>
		void TriggerLogData()
		{
			// Update time countdown
			PostTimeRemain = (int)(clsSetup.Setup.PostTrigger - (DateTime.Now - clsSetup.Setup.TriggerTime).TotalSeconds);

			// Check for enough post time collected
			if (TriggerLogging == false)
			{
				if((DateTime.Now - clsSetup.Setup.TriggerTime).TotalSeconds >= clsSetup.Setup.PostTrigger)
				{
					// Start background save
					TriggerLogging = true;

					// Reset flag in case the trigger is re-triggered before this save is done
					// The trigger will not respond until the flag updates
					Triggered = false;

					// Make the log browser visible
					if (LogSummary.IsVisible == false)
					{
						LogSummary.Owner = this;
						Point tbPoint = PointToScreen(new Point(ActualWidth / 2, 100));
						LogSummary.Show();
						LogSummary.Left = (tbPoint.X - LogSummary.ActualWidth / 2) / Misc.Wfct;
						LogSummary.Top = tbPoint.Y / Misc.Hfct;
					}
					else
					{
						LogSummary.Focus();
					}
					LogSummary.Folder = LogPath;
					LogSummary.WindowState = WindowState.Normal;

					// Select begin time
					double startTime = (DateTime.Now - clsSetup.Setup.StartTime).TotalSeconds - clsSetup.Setup.PreTrigger - clsSetup.Setup.PostTrigger;
					// Example: 600 s after StartTime, with PreTrigger 30 and PostTrigger 20, the
					// range is 550 to 610 s, and the file name comes from StartTime plus 550 s.
					double endTime = (DateTime.Now - clsSetup.Setup.StartTime).TotalSeconds + 10;  // 10 to ensure endtime is after the second save

					// Save the trigger capture
					string filename = LogPath + @"\" + clsSetup.Setup.StartTime.AddSeconds(startTime).ToString("yyyyMMdd_HHmmss") + "_Trigger.st4";
					LogSummary.AddFile(filename);
					// Check is false, so the new file is written without going to Save As, and the
					// save runs on the UI thread before this method returns.
					Save(false, filename, startTime, endTime, false);
				}
				
				// The flag is cleared after the synchronous save, so Plot can start the next
				// capture.
				TriggerLogging = false;
			}
		}

		/// <summary>
		/// Ends one log interval. The file is named after LastLog, the interval's start, before
		/// LastLog moves to now, and the worker saves it. A busy worker skips the call; since
		/// LastLog then stays put, LogRemain stays 0 and Plot tries again on its next pass.
		/// </summary>
		void LogData()
		{
			if (isUseLogging == true && bwLogSave.IsBusy == false)
			{
				LogRemain = (int)(LogInterval * 3600);
				string filename = LogPath + @"\" + LastLog.ToString("yyyyMMdd_HHmmss") + "_Log.st4";
				LastLog = DateTime.Now;
				LastLogSave = DateTime.Now;

				// Add filename to report
				LogSummary.AddFile(filename);

				// Start background save
				bwLogSave.RunWorkerAsync(filename);
			}
		}

		/// <summary>
		/// On the worker's thread, saves the last LogInterval hours up to 10 s past now. Example:
		/// 90000 s after StartTime with a 24 hour interval saves 3600 to 90010.
		/// </summary>
		private void BwLogSave_DoWork(object sender, DoWorkEventArgs e)
		{
            try
            {
				double startTime = (DateTime.Now - clsSetup.Setup.StartTime).TotalSeconds - (LogInterval * 3600);
				double endTime = (DateTime.Now - clsSetup.Setup.StartTime).TotalSeconds + 10;  // 10 to ensure endtime is after the second save

				// The interim saves from Plot pass the same LastLog-based name, so they overwrite
				// the growing file of the current interval.
				Save(false, (string)e.Argument, startTime, endTime, false);
			}
			catch
            {
				// Saving a log file failed - but want to ignore it
            }
		}
		#endregion

		#region Event Handling
		private void OPCRead_Disconnected(object sender, EventArgs e)
		{
			StopReset();
		}

		private void ChartControl_SampleEvent(object sender, EventArgs e)
		{
			// The chart control's buttons reuse the window's handlers.
			btnSample_Click(sender, new RoutedEventArgs());
		}

		private void ChartControl_PauseEvent(object sender, EventArgs e)
		{
			btnPause_Click(sender, new RoutedEventArgs());
		}

		private void ChartControl_ClearEvent(object sender, EventArgs e)
		{
			// The cursor selection is reset only when the clear went ahead.
			if (ClearData() == true)
			{
				LightPlot.ChartControl.chartControl.CursorSelect.Reset();
			}
		}

		/// <summary>
		/// Keeps only the visible range. The points keep their X and StartTime stays, so samples
		/// taken afterwards follow on.
		/// </summary>
		private void ChartControl_ClearOutside(object sender, EventArgs e)
		{
			foreach (StripPen stripPen in clsSetup.Setup.Pens)
			{
				stripPen.ClearData(LightPlot.ChartControl.chartControl.XAxis.Minimum, LightPlot.ChartControl.chartControl.XAxis.Maximum);
			}

			// The span is matched to the kept range so the view does not jump.
			LightPlot.ChartControl.chartControl.XSpan.Max = LightPlot.ChartControl.chartControl.XAxis.Maximum;
			LightPlot.ChartControl.chartControl.XSpan.Min = LightPlot.ChartControl.chartControl.XAxis.Minimum;
			LightPlot.ChartControl.chartControl.CursorSelect.Reset();
		}
		#endregion

		private void Xspan_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// A changed span is stored for the next start, and the single-time box follows the
			// span's own flag.
			if (e.PropertyName == "Span")
			{
				RegistryTools.SetFavSpan(LightPlot.ChartControl.chartControl.XSpan.Span, "StripchartV");
			}
            else if(e.PropertyName=="isSingleTime")
            {
				cbSingleTime.IsChecked = LightPlot.ChartControl.chartControl.XSpan.isSingleTime;
            }
		}

		private void tbUnit_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// The picker opens just above the unit box, moved up by its own height, and edits the
			// footer's brush.
			LightPlot.ColorPicker.colorPicker.Init(sbFooter);
			Point tbPoint = tbUnit.PointToScreen(new Point(0, 0));
			LightPlot.ColorPicker.colorPicker.Left = tbPoint.X / Misc.Wfct;
			LightPlot.ColorPicker.colorPicker.Top = (tbPoint.Y - LightPlot.ColorPicker.colorPicker.Height) / Misc.Hfct;
			LightPlot.ColorPicker.colorPicker.Show();
		}

		private void ColorPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Copies the picked footer brush into the setup, so it is saved with the file.
			clsSetup.Setup.UnitBrush = (SolidColorBrush)sbFooter.Background;
		}

		/// <summary>
		/// A Cancel on the data-loss prompt keeps the window open. Otherwise sampling stops, every
		/// other window closes and the application shuts down.
		/// </summary>
		private void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			// Check for a new file
			if (CheckNag() == false)
			{
				e.Cancel = true;
				return;
			}

			StopReset();

			// Close the windows
			foreach (Window window in Application.Current.Windows)
			{
				if (window != this)
				{
					window.Close();
				}
			}

			// Close this application
			Application.Current.Shutdown();
		}
	}
}
