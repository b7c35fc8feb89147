/*
 * A Windows Forms control that fills itself with a ZedGraph chart with zoom, pan, editing, menus,
 * axes, titles and legends all turned off. It plots histograms as smoothed lines on one shared
 * pane. Callers clear, add one curve per channel, and then call Refresh, which lays the pane out
 * and rescales the axes. The first AddHistogram after a clear builds the pane and fixes its x
 * range, and later calls overlay their curves on that same pane.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using ZedGraph;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using Emgu.Util;

namespace LiveView.Logic.Settings.ColorAdjustment
{
    public class CustomHistogramBox : Control
    {
        private ZedGraphControl _zedGraph;
        private readonly Color _backgroundColor;
        /// <summary>
        /// Created once in the constructor and reused by Refresh for layout and axis scaling.
        /// </summary>
        private readonly Graphics _graphic;

        public CustomHistogramBox()
        {
            Initialize();
            _backgroundColor = Color.FromArgb(213, 218, 232);         
            _graphic = CreateGraphics();
        }

        private void Initialize()
        {
            _zedGraph = new ZedGraphControl();
            SuspendLayout();
            _zedGraph.Location = new Point(0,0);
            _zedGraph.ScrollGrace = 0;
            _zedGraph.ScrollMaxX = 0;
            _zedGraph.ScrollMaxY = 0;
            _zedGraph.ScrollMaxY2 = 0;
            _zedGraph.ScrollMinX = 0;
            _zedGraph.ScrollMinY = 0;
            _zedGraph.ScrollMinY2 = 0;
            _zedGraph.TabIndex = 0;
            _zedGraph.BorderStyle = BorderStyle.None;
            _zedGraph.Top = 0;
          
            //single graph settings
            _zedGraph.GraphPane.Margin.All = 0;
            // Hides everything but the plot area, so the curves fill the whole control.
            _zedGraph.GraphPane.Legend.IsVisible = false;
            _zedGraph.GraphPane.Title.IsVisible = false;
            _zedGraph.GraphPane.Border.IsVisible = false;
            _zedGraph.GraphPane.XAxis.IsVisible = false;
            _zedGraph.GraphPane.X2Axis.IsVisible = false;
            //master pane settings
            _zedGraph.MasterPane.Margin.All = 0;
            _zedGraph.MasterPane.Legend.IsVisible = false;
            _zedGraph.MasterPane.Title.IsVisible = false;
            _zedGraph.MasterPane.Border.IsVisible = false;
           
            _zedGraph.IsShowContextMenu = false;
            _zedGraph.IsEnableWheelZoom = false;
            _zedGraph.IsEnableZoom = false;
            _zedGraph.IsEnableHEdit = false;
            _zedGraph.IsEnableHPan = false;
            _zedGraph.IsEnableHZoom = false;
            _zedGraph.IsEnableVEdit = false;
            _zedGraph.IsEnableVPan = false;
            _zedGraph.IsEnableVZoom = false;
            _zedGraph.IsEnableSelection = false;
           
            _zedGraph.Dock = DockStyle.Fill;
            Controls.Add(_zedGraph);
            ResumeLayout(false);
        }

        public void AddHistogram(System.Drawing.Color color, Mat histogram, int binSize, float[] ranges)
        {
            if (_zedGraph == null || _zedGraph.MasterPane == null) return;
            GraphPane longPane;
            // An existing pane is reused so that all channels share one plot. After ClearHistogram
            // the list is empty, so a fresh pane is built and its x range is set only here.
            if (_zedGraph.MasterPane.PaneList.Count > 0)
            {
                longPane = _zedGraph.MasterPane[0];
            }
            else
            {
                _zedGraph.MasterPane.Title.IsVisible = false;

                longPane = new GraphPane();
                longPane.Title.IsVisible = false;
                longPane.XAxis.IsVisible = false;
                longPane.XAxis.Scale.Min = ranges[0];
                longPane.XAxis.Scale.Max = ranges[1];
                longPane.YAxis.IsVisible = false;
                longPane.YAxis.Scale.MinGrace = 0;
                // A lower grace of zero and an almost-zero upper grace make the y axis run from 0
                // to just above the tallest peak.
                longPane.YAxis.Scale.MaxGrace = 0.0001;
                longPane.Border.IsVisible = false;
                longPane.Legend.IsVisible = false;
                longPane.Title.IsVisible = false;
                longPane.Chart.Border.IsVisible = false;
            }

            var range = new RangeF(ranges[0], ranges[1]);
            // For the range 0 to 255 with 256 bins, the step is about 0.996, so x runs 0, 0.996, …
            // up to about 254.0.
            float step = (range.Max - range.Min) / binSize;
            var currentValue = range.Min;
            var xData = new double[binSize];

            for (int i = 0; i < binSize; i++)
            {
                xData[i] = currentValue;
                currentValue += step;
            }

            // One y value for each histogram row, so a 256 by 1 histogram gives 256 values.
            var yData = new double[histogram.Size.Height];
            // The array is pinned so the Matrix can wrap its memory with an 8-byte row step, one
            // double per row. ConvertTo then writes the counts straight into yData as doubles.
            var handle = GCHandle.Alloc(yData, GCHandleType.Pinned);

            using (var m = new Matrix<double>(yData.Length, 1, handle.AddrOfPinnedObject(), 8))
            {
                histogram.ConvertTo(m, DepthType.Cv64F);
                var list = new PointPairList(xData, yData);
                var line = longPane.AddCurve("", list, color, SymbolType.None);
                line.Line.Width = 1.8f;
                line.Line.IsSmooth = true;
                line.Line.SmoothTension = 1f;
            }

            // The handle is freed only after the Matrix that points into the array has been
            // disposed.
            handle.Free();

            // A newly built pane is attached only now, once its first curve has been added.
            if (_zedGraph.MasterPane.PaneList.Count == 0)
                _zedGraph.MasterPane.Add(longPane);
        }

        public void ClearHistogram()
        {
            if (_zedGraph == null || _zedGraph.MasterPane == null) return;
            // Removing the pane drops all of its curves, so the next AddHistogram starts a new
            // pane.
            _zedGraph.MasterPane.PaneList.Clear();
        }

        public override void Refresh()
        {
            if (_zedGraph == null || _zedGraph.MasterPane == null) return;
            // Layout and axis scaling must run before the repaint, or newly added curves would be
            // drawn on the old scale.
            _zedGraph.MasterPane.SetLayout(_graphic, PaneLayout.SingleColumn);
            _zedGraph.MasterPane.AxisChange(_graphic);
            base.Refresh();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _graphic.Dispose();
            base.Dispose(disposing);
        }
    }
}
