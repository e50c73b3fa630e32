/*
 * Holds one pen's display settings in a plot tab: value range, visibility in the normal, XY and
 * pattern views, selection, pattern angle and whether it serves as the X pen. Setters push values
 * onto the wrapped PlotPen and its chart series, raise PropertyChanged for bound UI, and trigger
 * pattern replots or highlight work on the chart controls. The setters dereference Pen and
 * PlotTabItem, so Init must run before them. The two-argument constructor calls Init and then
 * restores the pen's own range. Open fills only backing fields, so it can run before Init, and
 * Save writes the same fixed-size record back.
 */
using Arction.Wpf.Charting.SeriesXY;
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WPFTools.Tools;

namespace LightPlot
{
    public class PlotPenSetup : INotifyPropertyChanged
    {
        private PlotTabItem PlotTabItem;
        public PlotPen Pen { get; set; }

        public ushort Index;
        public ushort IndexGroup;
        /// <summary>
        /// With _Min starting at 0, a fresh setup has the range 0 to 100.
        /// </summary>
        public double _Max = 100;
        public double _Min;
        public double LastMax;
        public double LastMin;
        /// <summary>
        /// Time of the last AutoScale call, which sets how aggressive the next auto scale is.
        /// </summary>
        public DateTime LastClick = DateTime.Now;
        public double Max
        {
            get
            {
                return _Max;
            }
            set
            {
                if (_Max == value)
                    return;
                _Max = value;
                // Keeps Min below Max by pushing Min 100 under the new value. For example, with
                // Min 50, setting Max to 20 gives Min -80. The Min setter's own check then fails
                // (-80 < 20), so the two setters do not recurse.
                if (Min >= Max)
                    Min = _Max - 100;
                Pen.Max = value;

                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Max"));
            }
        }
        public double Min
        {
            get
            {
                return _Min;
            }
            set
            {
                if (_Min == value)
                    return;
                _Min = value;
                // Mirror of the Max rule: with Max 100, setting Min to 150 moves Max to 250.
                if (Min >= Max)
                    Max = _Min + 100;
                Pen.Min = value;

                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Min"));
            }
        }

        public float _Angle;
        public float Angle
        {
            get
            {
                return _Angle;
            }
            set
            {
                // There is no equality check, so every assignment notifies and, when the tab is
                // shown, redraws the pattern plot.
                _Angle = value;
                {
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("Angle"));

                    if (PlotTabItem.isShown)
                    {
                        PatternPlot.patternPlot.Plot();
                    }
                }
            }
        }

        public bool isShowRow
        {
            get
            {
                // In XY format the pen used as the X axis never gets a row. Otherwise a row shows
                // when the pen is visible or the tab shows all pens.
                if (PlotTabItem.PlotFormat == enumPlotFormat.XY && isXPen)
                {
                    return false;
                }

                return isVisible || PlotTabItem.isShowAll;
            }
        }
        public bool isShowRowPattern
        {
            get
            {
                return PlotTabItem.isShowAllPattern || isVisiblePattern;
            }
        }
        private bool _isVisible;
        public bool isVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                // The X pen's XY series stay hidden, so visibility changes to it are ignored in XY
                // format.
                if (PlotTabItem.PlotFormat == enumPlotFormat.XY && isXPen)
                {
                    return;
                }

                if(_isVisible == value)
                    return;
                _isVisible = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("isVisible"));
                    // isShowRow is derived from isVisible, so bound rows are told to re-read it as
                    // well.
                    PropertyChanged(this, new PropertyChangedEventArgs("isShowRow"));
                }
                // Only the series of the current format are toggled here. SetVals sets both
                // formats at once.
                if (PlotTabItem.PlotFormat == enumPlotFormat.XY)
                {
                    Pen.XYPointLineSeries.Visible = value;
                    Pen.XYZoomPointLineSeries.Visible = value;
                }
                else
                {
                    Pen.PointLineSeries.Visible = value;
                    Pen.ZoomPointLineSeries.Visible = value;
                }
            }
        }

        public bool _isVisiblePattern;
        public bool isVisiblePattern
        {
            get
            {
                return _isVisiblePattern;
            }
            set
            {
                if (_isVisiblePattern == value)
                    return;
                _isVisiblePattern = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("isVisiblePattern"));
                    PropertyChanged(this, new PropertyChangedEventArgs("isShowRowPattern"));
                }

                // SetCount runs before the range copy and the replot.
                PatternPlot.patternPlot.SetCount();
                if (value)
                {
                    // The search also finds this pen, since its flag is already set. If it is the
                    // first pattern-visible pen, it copies its own range. The range is written to
                    // the backing fields, so the Min/Max clamp and the push to Pen.Max/Pen.Min are
                    // skipped, and only bound UI is notified.
                    PlotPenSetup psFirst = PlotTabItem.PlotPens.FirstOrDefault(t => t.isVisiblePattern);

                    if (psFirst != null)
                    {
                        _Max = psFirst.Max;
                        _Min = psFirst.Min;

                        NotifyPropertyChanged("Max");
                        NotifyPropertyChanged("Min");
                    }
                }

                if (PlotTabItem.isShown)
                {
                    PatternPlot.patternPlot.Plot();
                }
            }
        }

        public bool _isSelected;
        public bool isSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if(value == _isSelected)
                    return;
                _isSelected = value;
                    
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("isSelected"));

                if (value)
                {
                    // Selecting a pen also makes it visible.
                    isVisible = true;
                    // Other pens are cleared through the backing field, so they raise no
                    // notification and run none of their own selection logic.
                    foreach (PlotPenSetup ps in PlotTabItem.PlotPens.Where(t => t != this))
                    {
                        ps._isSelected = false;
                    }

                    if (PlotTabItem.PlotFormat == enumPlotFormat.XY)
                    {
                        // A BackgroundWorker throws if started while running, so the highlight
                        // only starts when idle.
                        if (!Pen.XYbwHighlight.IsBusy)
                        {
                            Pen.XYbwHighlight.RunWorkerAsync();
                        }
                        XYChartControl.chartControl.SelectPen(this);
                    }
                    else
                    {
                        if (!Pen.bwHighlight.IsBusy)
                        {
                            Pen.bwHighlight.RunWorkerAsync();
                        }
                        ChartControl.chartControl.SelectPen(this);
                    }
                }
            }
        }

        private bool _isXPen;
        public bool isXPen
        {
            get
            {
                return _isXPen;
            }
            set
            {
                if(_isXPen == value)
                    return;
                _isXPen = value;

                if (value)
                {
                    // The X span takes the tab's XPen, and the X axis title takes this pen's
                    // label.
                    XYChartControl.chartControl.XSpan.Xpen = PlotTabItem.XPen;
                    XYChartControl.chartControl.XAxisPlot.Title = Pen.Label;
                    Pen.XYPointLineSeries.Visible = false;
                    Pen.XYZoomPointLineSeries.Visible = false;
                    // Set without notification or series change, so the pen counts as visible
                    // while its XY series stay hidden.
                    _isVisible = true;
                    // A selected pen that becomes the X pen hands selection on to the next
                    // eligible pen.
                    if (isSelected)
                    {
                        SelectNextPen();
                    }
                }
                else
                {
                    // When the pen stops being the X pen, its XY series return to its stored
                    // visibility.
                    Pen.XYPointLineSeries.Visible = isVisible;
                    Pen.XYZoomPointLineSeries.Visible = isVisible;
                }

                if(PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("isShowRow"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool Loaded;

        public PlotPenSetup() { }

        public PlotPenSetup(PlotPen Pen, PlotTabItem PlotTabItem)
        {
            // The range is read first because Init's SetVals pushes this object's defaults (100/0)
            // onto Pen.Max and Pen.Min. SetRange then restores the captured values.
            var max = Pen.Max;
            var min = Pen.Min;

            Init(Pen, PlotTabItem);

            SetRange(min, max);
        }

        public void Init(PlotPen Pen, PlotTabItem PlotTabItem)
        {
            this.PlotTabItem = PlotTabItem;
            this.Pen = Pen;
            // Only group indexes above 2 that exist in the tab's Groups are reassigned to the pen.
            if (IndexGroup > 2 && (PlotTabItem.Groups.Count > IndexGroup))
            {
                Pen.Group = PlotTabItem.Groups[IndexGroup];
            }
            // These assignments equal the current values, so the setters return at once. SetVals
            // does the actual push to Pen.
            this.Max = Max;
            this.Min = Min;
            SetVals();

            isSelected = false;

            // Loaded stops a second Init on the same object from subscribing the handlers twice.
            if (!Loaded)
            {
                Pen.PropertyChanged += Pen_PropertyChanged;
                Pen.PointLineSeries.MouseClick += PointLineSeries_MouseClick;
                Pen.XYPointLineSeries.MouseClick += XYPointLineSeries_MouseClick;
                Loaded = true;
            }
        }

        public void NotifyPropertyChanged(string PropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
        }

        public void SetVals()
        {
            Pen.Max = Max;
            Pen.Min = Min;

            // The XY series are hidden for the X pen whatever isVisible says.
            Pen.XYPointLineSeries.Visible = isVisible && !isXPen;
            Pen.XYZoomPointLineSeries.Visible = isVisible && !isXPen;

            Pen.PointLineSeries.Visible = isVisible;
            Pen.ZoomPointLineSeries.Visible = isVisible;
        }

        private void Pen_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only stroke changes on a pattern-visible pen, in pattern format on a shown tab,
            // cause a replot.
            if (PlotTabItem.isShown && e.PropertyName == "Stroke" && isVisiblePattern &&
                PlotTabItem.PlotFormat == enumPlotFormat.Pattern)
            {
                PatternPlot.patternPlot.Plot();
            }
        }

        public void Clear()
        {
            if (Pen != null)
            {
                // Detaches the three handlers Init attached.
                Pen.PropertyChanged -= Pen_PropertyChanged;
                Pen.PointLineSeries.MouseClick -= PointLineSeries_MouseClick;
                Pen.XYPointLineSeries.MouseClick -= XYPointLineSeries_MouseClick;
            }
        }

        public void SelectNextPen()
        {
            for (int i = 0; i < PlotTabItem.PlotPens.Count; i++)
            {
                // The scan starts at the next index and wraps. With 4 pens and this one at index
                // 2, it tries 3, 0, 1 and then 2. If no pen is visible and non-X, nothing is
                // selected.
                int selectindex = PlotTabItem.PlotPens.IndexOf(this) + i + 1;
                if(selectindex >= PlotTabItem.PlotPens.Count)
                    selectindex -= PlotTabItem.PlotPens.Count;
                if (PlotTabItem.PlotPens[selectindex].isVisible && ! PlotTabItem.PlotPens[selectindex].isXPen)
                {
                    PlotTabItem.PlotPens[selectindex].isSelected = true;
                    break;
                }
            }
        }

        private void SetRange(double min, double max)
        {
            // The order of the two assignments depends on whether the new max lies above the
            // current Min, which decides which setter's clamp can fire mid-update.
            if (max > Min)
            {
                Max = max;
                Min = min;
            }
            else
            {
                Min = min;
                Max = max;
            }
        }

        public void AutoScale(bool Select)
        {
            // An empty series leaves the range unchanged.
            if(Pen.PointLineSeries.PointCount < 1)
                return;
            // Sentinel bounds that any real Y value replaces. Only the normal PointLineSeries
            // points are scanned.
            double max = -1e+38;
            double min = 1e+38;

            for (int i = 0; i < Pen.PointLineSeries.PointCount; i++)
            {
                max = Math.Max(max, Pen.PointLineSeries.Points[i].Y);
                min = Math.Min(min, Pen.PointLineSeries.Points[i].Y);
            }

            

            // Calls repeated within 1.5 s use High zoom and within 3 s use Medium; otherwise Low.
            // What each level does is up to NumberTools.
            if ((DateTime.Now - LastClick).TotalSeconds < 1.5)
            {
                NumberTools.AutoScale(ref min, ref max, NumberTools.ZoomEnum.High);
            }
            else if ((DateTime.Now - LastClick).TotalSeconds < 3)
            {
                NumberTools.AutoScale(ref min, ref max, NumberTools.ZoomEnum.Medium);
            }
            else
            {
                NumberTools.AutoScale(ref min, ref max, NumberTools.ZoomEnum.Low);
            }

            LastClick = DateTime.Now;

            // Min goes first. If the new min is at or above the old Max, the Min setter lifts Max
            // to min + 100 before Max is overwritten.
            this.Min = min;
            this.Max = max;

            // The X pen's range also becomes the X span of the XY chart.
            if (isXPen)
            {
                XYChartControl.chartControl.XSpan.Min = Min;
                XYChartControl.chartControl.XSpan.Max = Max;
            }

            if (Select)
                isSelected = true;
        }

        private void PointLineSeries_MouseClick(object sender, MouseEventArgs e)
        {
            isSelected = true;
        }

        private void XYPointLineSeries_MouseClick(object sender, MouseEventArgs e)
        {
            isSelected = true;
        }

        public void Open(BinaryReader br)
        {
            // Only backing fields are filled, with no notification and no push to Pen. Init and
            // SetVals apply the values later.
            _Max = br.ReadDouble();
            _Min = br.ReadDouble();
            _isVisible = br.ReadBoolean();
            _isVisiblePattern = br.ReadBoolean();
            _Angle = br.ReadSingle();
            Index = br.ReadUInt16();
            IndexGroup = br.ReadUInt16();
            // Skips the 31 reserved bytes. The record is 8+8+1+1+4+2+2+31 = 57 bytes and must
            // match Save's write order.
            br.ReadBytes(31);
        }

        public void Save(BinaryWriter bw)
        {
            bw.Write(Max);
            bw.Write(Min);
            bw.Write(isVisible);
            bw.Write(isVisiblePattern);
            bw.Write(Angle);
            bw.Write(Index);

            // The group is stored as its index in the tab's Groups, or 0 if not found. On load,
            // Init reapplies it only for indexes above 2.
            if (PlotTabItem.Groups.Contains(Pen.Group))
            {
                bw.Write((ushort)PlotTabItem.Groups.IndexOf(Pen.Group));
            }
            else
            {
                bw.Write((ushort)0);
            }
            // Zero padding that fills the reserved bytes Open skips.
            bw.Write(new byte[31]);
        }
    }

}
