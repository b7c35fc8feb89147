/*
 * Turns classified cells into the counts, chart data and scores shown after an analysis. Update
 * counts each cell type, passes the tumor counts to the stacked chart, then derives the percentage
 * and, for ER and PR, the proportion score. The three visibility flags start true, and each change
 * calls back to the owner so the shown cells can be filtered again.
 */
using System;
using System.Linq;
using LiveCharts.Defaults;
using LiveView.Infrastructure.Controls.StackChartControl;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.ImageAnalysis.Api;

namespace LiveView.Logic.ImageAnalysis.Results
{
    public class AnalysisResultsViewModel : NotificationObject
    {
        private int _positiveNonTumorCellsCount;
        private int _negativeNonTumorCellsCount;

        private bool _isPositiveTumorVisible;
        private bool _isNegativeTumorVisible;
        private bool _isNonTumorVisible;

        private readonly AnalysisMarkerType _markerType;
        private readonly Action _cellsVisibilityChanged;

        public bool IsPositiveTumorVisible
        {
            get { return _isPositiveTumorVisible; }
            // The owner's callback runs after the field is set, so it reads the new value through
            // the getter.
            set
            {
                _isPositiveTumorVisible = value;
                _cellsVisibilityChanged();
                OnPropertyChanged(nameof(IsPositiveTumorVisible));
            }
        }

        public bool IsNegativeTumorVisible
        {
            get { return _isNegativeTumorVisible; }
            set
            {
                _isNegativeTumorVisible = value;
                _cellsVisibilityChanged();
                OnPropertyChanged(nameof(IsNegativeTumorVisible));
            }
        }

        public bool IsNonTumorVisible
        {
            get { return _isNonTumorVisible; }
            set
            {
                _isNonTumorVisible = value;
                _cellsVisibilityChanged();
                OnPropertyChanged(nameof(IsNonTumorVisible));
            }
        }

        public ObservableValue PositiveTumorCellsCount { get; private set; }
        public ObservableValue NegativeTumorCellsCount { get; private set; }
        public ObservableValue NonTumorCellsCount { get; private set; }
        public StackChartControlItemsSet TumorsPercentsSet { get; private set; }

        public string ProliferationScoreName { get; private set; }
        public double ProliferationScorePercent { get; private set; }
        public int? IntensityScore { get; private set; }
        public int? ProportionScore { get; private set; }

        /// <summary>
        /// The score name is chosen here, so a marker type other than Ki67, ER or PR makes the
        /// constructor throw. IntensityScore is set only here; Update never recomputes it.
        /// </summary>
        public AnalysisResultsViewModel(int? intensityScore, AnalysisMarkerType markerType, Action cellsVisibilityChanged)
        {
            IntensityScore = intensityScore;
            _markerType = markerType;
            _cellsVisibilityChanged = cellsVisibilityChanged;
            ProliferationScoreName = GetProliferationScoreName(markerType);
            PositiveTumorCellsCount = new ObservableValue(0);
            NegativeTumorCellsCount = new ObservableValue(0);
            NonTumorCellsCount = new ObservableValue(0);

            _isPositiveTumorVisible = true;
            _isNegativeTumorVisible = true;
            _isNonTumorVisible = true;

            TumorsPercentsSet = new StackChartControlItemsSet(
                new StackChartControlItem("Positive", 0.0),
                new StackChartControlItem("Negative", 0.0));
        }

        /// <summary>
        /// Non-tumor cells are counted as positive and negative but shown as one total, and only
        /// the tumor counts feed the chart and scores. The counts notify through ObservableValue,
        /// while the derived scores need the explicit notifications in CalculateCustom.
        /// </summary>
        public void Update(Cell[] cells)
        {
            PositiveTumorCellsCount.Value = cells.Count(c => c.Type == CellType.ActiveTumor);
            NegativeTumorCellsCount.Value = cells.Count(c => c.Type == CellType.InactiveTumor);
            _positiveNonTumorCellsCount = cells.Count(c => c.Type == CellType.ActiveNonTumor);
            _negativeNonTumorCellsCount = cells.Count(c => c.Type == CellType.InactiveNonTumor);
            NonTumorCellsCount.Value = _positiveNonTumorCellsCount + _negativeNonTumorCellsCount;

            TumorsPercentsSet.Update(PositiveTumorCellsCount.Value, NegativeTumorCellsCount.Value);

            CalculateCustom();
        }

        private void CalculateCustom()
        {
            // The counts are doubles, so this is a true ratio; e.g. 30 positive and 70 negative
            // tumor cells give 30. With no tumor cells the division is 0/0, which yields NaN and
            // is reset to 0.
            ProliferationScorePercent = PositiveTumorCellsCount.Value / (PositiveTumorCellsCount.Value + NegativeTumorCellsCount.Value) * 100d;
            if (Double.IsNaN(ProliferationScorePercent))
                ProliferationScorePercent = 0;

            OnPropertyChanged(nameof(ProliferationScorePercent));

            ProportionScore = GetProportionScore();
            OnPropertyChanged(nameof(ProportionScore));
        }

        private string GetProliferationScoreName(AnalysisMarkerType markerType)
        {
            switch (markerType)
            {
                case AnalysisMarkerType.Ki67:
                    return "Proliferation score";
                case AnalysisMarkerType.ER:
                case AnalysisMarkerType.PR:

                    return "Positive score";
                default:
                    throw new ArgumentOutOfRangeException(nameof(markerType));
            }
        }

        /// <summary>
        /// Maps the positive percentage to a 0–5 band for ER and PR, and returns null for Ki67;
        /// e.g. exactly 0 gives 0, 0.5 gives 1, 10 gives 2, 50 gives 4 and 70 gives 5. The checks
        /// use less-or-equal, so exactly 10 or 33 falls in the lower band.
        /// </summary>
        private int? GetProportionScore()
        {
            if (_markerType != AnalysisMarkerType.ER && _markerType != AnalysisMarkerType.PR)
                return null;

            if (ProliferationScorePercent == 0)
                return 0;
            if (ProliferationScorePercent < 1)
                return 1;
            if (ProliferationScorePercent <= 10)
                return 2;
            if (ProliferationScorePercent <= 33)
                return 3;
            if (ProliferationScorePercent <= 66)
                return 4;
            return 5;
        }
    }
}
