/*
 * Draws the analyzed cells over the slide view on every paint. Update stores the cells, offset and
 * filter, subscribes to paint events once, and requests a repaint. The filter is applied at paint
 * time, so a new filter shows on the next paint. Clear unsubscribes, drops the cells and repaints
 * to remove the overlay.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Windows.Forms;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.ImageAnalysis.Api;
using LiveView.Logic.Scale;

namespace LiveView.Logic.ImageAnalysis.Results
{
    public class AnalysisResultLayer
    {
        private IDisposable _slideViewPaintedObservable;
        private CellRender _render;
        private Cell[] _cells;
        private int _offsetX;
        private int _offsetY;
        private Func<Cell, bool> _filter;

        public AnalysisResultLayer()
        {
            _render = new CellRender();
        }

        internal void Update(Cell[] cells, int offsetX, int offsetY, Func<Cell, bool> filter)
        {
            _cells = cells;
            _offsetX = offsetX;
            _offsetY = offsetY;
            _filter = filter;

            // The null check stops repeated updates from adding a second paint handler that would
            // draw the cells twice.
            if (_slideViewPaintedObservable == null)
                _slideViewPaintedObservable = EventBus.Instance.SlideViewPainted.Subscribe(OnSlideViewPainted);

            EventBus.Instance.SlideViewInvalidateRequested.OnNext(Unit.Default);
        }

        private void OnSlideViewPainted(PaintEventArgs obj)
        {
            var filteredCells = _cells.Where(_filter);
            _render.RenderCells(obj.Graphics, filteredCells, _offsetX, _offsetY, ScaleMonitor.Instance.CurrentScale);
        }

        internal void Clear()
        {
            _slideViewPaintedObservable?.Dispose();
            _slideViewPaintedObservable = null;

            this._cells = null;

            EventBus.Instance.SlideViewInvalidateRequested.OnNext(Unit.Default);
        }
    }
}
