/*
 * Tests of the figures shown after an analysis: the results view model's counts, percentage and
 * scores, and the threshold slider's range, default and reset.
 */
using System;
using System.Linq;
using System.Reflection;
using LiveView.Logic.ImageAnalysis;
using LiveView.Logic.ImageAnalysis.Api;
using LiveView.Logic.ImageAnalysis.Results;
using Xunit;

namespace LiveView.Tests.ImageAnalysis
{
    public class AnalysisResultsTests
    {
        [Fact]
        public void Update_CountsCellsAndScoresTheTumorCells()
        {
            var results = new AnalysisResultsViewModel(3, AnalysisMarkerType.ER, () => { });

            results.Update(new[]
            {
                new Cell(150, 120, CellType.ActiveTumor), new Cell(230, 150, CellType.ActiveTumor),
                new Cell(180, 180, CellType.InactiveTumor), new Cell(250, 200, CellType.InactiveNonTumor),
                new Cell(260, 210, CellType.ActiveNonTumor),
            });

            Assert.Equal(2, results.PositiveTumorCellsCount.Value);
            Assert.Equal(1, results.NegativeTumorCellsCount.Value);
            Assert.Equal(2, results.NonTumorCellsCount.Value);
            Assert.Equal(200.0 / 3, results.ProliferationScorePercent, 6);
            Assert.Equal(200.0 / 3, results.TumorsPercentsSet.Items[0].Value, 6);
            Assert.Equal(100.0 / 3, results.TumorsPercentsSet.Items[1].Value, 6);
            Assert.Equal("Positive score", results.ProliferationScoreName);
            Assert.Equal(5, results.ProportionScore);
            Assert.Equal(3, results.IntensityScore);
        }

        [Theory]
        [InlineData(AnalysisMarkerType.ER, 0, 0, 0.0, 0)]
        [InlineData(AnalysisMarkerType.ER, 0, 5, 0.0, 0)]
        [InlineData(AnalysisMarkerType.PR, 1, 199, 0.5, 1)]
        [InlineData(AnalysisMarkerType.PR, 1, 9, 10.0, 2)]
        [InlineData(AnalysisMarkerType.ER, 33, 67, 33.0, 3)]
        [InlineData(AnalysisMarkerType.ER, 66, 34, 66.0, 4)]
        [InlineData(AnalysisMarkerType.Ki67, 3, 1, 75.0, null)]
        public void ProportionScore_FollowsThePercentBands_ForErAndPrOnly(AnalysisMarkerType marker, int positive, int negative, double percent, int? score)
        {
            var results = new AnalysisResultsViewModel(null, marker, () => { });

            results.Update(Enumerable.Repeat(new Cell(0, 0, CellType.ActiveTumor), positive)
                .Concat(Enumerable.Repeat(new Cell(0, 0, CellType.InactiveTumor), negative)).ToArray());

            Assert.Equal(percent, results.ProliferationScorePercent, 6);
            Assert.Equal(score, results.ProportionScore);
            Assert.Equal(marker == AnalysisMarkerType.Ki67 ? "Proliferation score" : "Positive score", results.ProliferationScoreName);
        }

        [Fact]
        public void UnknownMarker_IsRejected()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => new AnalysisResultsViewModel(null, (AnalysisMarkerType)7, () => { }));
        }

        [Theory]
        [InlineData(0.4, 0.19, 0.71, 0.4)]
        [InlineData(0.8, 0.19, 0.71, 0.71)]
        [InlineData(double.NaN, 0.19, 0.71, 0.19)]
        public void Threshold_RangeSpansTheTumorIntensities_AndCapsTheDefault(double threshold, double min, double max, double value)
        {
            var updates = 0;
            var vm = new ThresholdViewModel(() => updates++);

            UpdateValues(vm, new[] { Tumor(0.2), Tumor(0.7), Tumor(0.45), NotTumor(0.95), NotTumor(0.05) }, threshold);

            Assert.Equal(min, vm.MinValue, 6);
            Assert.Equal(max, vm.MaxValue, 6);
            Assert.Equal(value, vm.Value, 6);
            Assert.Equal(0, updates);
        }

        [Fact]
        public void Threshold_WithoutTumorCells_HasTheSmallestRange()
        {
            var vm = new ThresholdViewModel(() => { });

            UpdateValues(vm, new[] { NotTumor(0.6) }, 0.5);

            Assert.Equal(0, vm.MinValue, 6);
            Assert.Equal(0.01, vm.MaxValue, 6);
            Assert.Equal(0.01, vm.Value, 6);
        }

        [Fact]
        public void Threshold_Reset_ReturnsToTheServerDefault_AndReclassifies()
        {
            var updates = 0;
            var vm = new ThresholdViewModel(() => updates++);
            UpdateValues(vm, new[] { Tumor(0.2), Tumor(0.7) }, 0.4);
            Assert.False(vm.ResetCommand.CanExecute(null));

            vm.Value = 0.6;
            Assert.True(vm.ResetCommand.CanExecute(null));
            vm.ResetCommand.Execute(null);

            Assert.Equal(0.4, vm.Value);
            Assert.Equal(2, updates);
            Assert.False(vm.ResetCommand.CanExecute(null));
        }

        [Fact]
        public void Threshold_WithoutAServerThreshold_ResetsToTheStartingValue()
        {
            var vm = new ThresholdViewModel(() => { });
            UpdateValues(vm, new[] { Tumor(0.2), Tumor(0.7) }, double.NaN);
            Assert.False(vm.ResetCommand.CanExecute(null));

            vm.Value = 0.6;
            vm.ResetCommand.Execute(null);

            Assert.Equal(0.19, vm.Value, 6);
        }

        private static AnalysisCell Tumor(double intensity) => new AnalysisCell { Intensity = intensity, Type = AnalysisCellType.Tumor };

        private static AnalysisCell NotTumor(double intensity) => new AnalysisCell { Intensity = intensity, Type = AnalysisCellType.NotTumor };

        /// <summary>
        /// UpdateValues is internal to the program (its owner calls it with each response).
        /// </summary>
        private static void UpdateValues(ThresholdViewModel vm, AnalysisCell[] cells, double threshold) =>
            typeof(ThresholdViewModel).GetMethod("UpdateValues", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(vm, new object[] { cells, threshold });
    }
}
