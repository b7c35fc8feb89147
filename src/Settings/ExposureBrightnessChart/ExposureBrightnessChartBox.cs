/*
 * Provides a Windows Forms control that fills itself with a ZedGraphControl showing only a
 * "Collecting data" title. DrawChart turns on fixed axes and adds the brightness curve, and
 * Refresh must follow to lay out the panes, recompute the axes and repaint. Refresh uses a
 * Graphics object created once in the constructor. User zoom, pan, edit and selection are all
 * disabled, so the chart cannot be changed interactively.
 */
using System;
using System.Drawing;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Forms;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings.Calibration.Intensity;
using ZedGraph;


namespace LiveView.Logic.Settings.ExposureBrightnessChart
{
    public class ExposureBrightnessChartBox : Control
    {
        private ZedGraphControl _zedGraph;
        /// <summary>
        /// Created once from this control's own surface in the constructor and reused by every
        /// Refresh.
        /// </summary>
        private readonly Graphics _graphics;

        public ExposureBrightnessChartBox()
        {
            Initialize();
            _graphics = CreateGraphics();
        }

        private void Initialize()
        {
            _zedGraph = new ZedGraphControl();
            // Layout is suspended while the child is configured and docked. It is resumed without
            // forcing an immediate layout.
            SuspendLayout();

            _zedGraph.Location = new Point(0, 0);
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

            _zedGraph.GraphPane.Margin.All = 0;
            _zedGraph.GraphPane.Legend.IsVisible = false;
            _zedGraph.GraphPane.Title.IsVisible = false;
            _zedGraph.GraphPane.Border.IsVisible = false;
            // Axes stay hidden while waiting; DrawChart makes X and Y visible once data is
            // available.
            _zedGraph.GraphPane.XAxis.IsVisible = false;
            _zedGraph.GraphPane.X2Axis.IsVisible = false;
            _zedGraph.GraphPane.YAxis.IsVisible = false;
            _zedGraph.GraphPane.Y2Axis.IsVisible = false;

            _zedGraph.MasterPane.Margin.All = 0;
            _zedGraph.MasterPane.Legend.IsVisible = false;
            _zedGraph.MasterPane.Title.Text = "Collecting data. Please wait.";
            _zedGraph.MasterPane.Title.IsVisible = true;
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

        public void DrawChart(double[] exposureValues, double[] brightnessValues)
        {
            if (_zedGraph == null || _zedGraph.MasterPane == null) return;

            _zedGraph.MasterPane.Title.IsVisible = false;
            GraphPane pane;
            // Reuses the existing pane if there is one; a new pane is added to MasterPane only
            // after its curve is built.
            if (_zedGraph.MasterPane.PaneList.Count > 0)
            {
                pane = _zedGraph.MasterPane[0];
            }
            else
            {
                _zedGraph.MasterPane.Title.IsVisible = false;
                pane = new GraphPane();
            }
            pane.Title.IsVisible = false;
            pane.XAxis.IsVisible = true;
            // The fixed X range matches the first and last exposures of the sweep. The log axis
            // spreads the dense low range and the sparse high range across the width.
            pane.XAxis.Scale.Min = 2000;
            pane.XAxis.Scale.Max = 150000;
            pane.XAxis.Type = AxisType.Log;
            pane.YAxis.IsVisible = true;
            // Brightness is plotted on a fixed 0–800 scale, so values outside it fall off the
            // chart.
            pane.YAxis.Scale.Min = 0;
            pane.YAxis.Scale.Max = 800;
            pane.Border.IsVisible = false;
            pane.Legend.IsVisible = false;
            pane.Title.IsVisible = false;
            pane.Chart.Border.IsVisible = false;
            // Points are paired by index, so the two arrays are expected to have equal length.
            var points = new PointPairList(exposureValues, brightnessValues);
            // AddCurve appends, so calling DrawChart again on the same pane adds another curve
            // beside the first.
            var curve = pane.AddCurve("", points, Color.Red, ZedGraph.SymbolType.None);
            curve.Line.Width = 1.8f;
            if (_zedGraph.MasterPane.PaneList.Count == 0)
                _zedGraph.MasterPane.Add(pane);
        }

        public override void Refresh()
        {
            if (_zedGraph == null || _zedGraph.MasterPane == null) return;
            // SingleColumn stacks all panes vertically; with one pane it fills the control.
            _zedGraph.MasterPane.SetLayout(_graphics, PaneLayout.SingleColumn);
            // Recalculates the axis scales against the current data before the repaint.
            _zedGraph.MasterPane.AxisChange(_graphics);
            base.Refresh();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _graphics.Dispose();
            base.Dispose(disposing);
        }
    }
}
