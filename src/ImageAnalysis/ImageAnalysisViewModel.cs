/*
 * Drives the tissue-analysis panel: the user draws a region, the region and the last camera frame
 * go to the analyzer client, and the returned cells are classified against an adjustable intensity
 * threshold and drawn as an overlay. Showing the panel first requires accepting a
 * not-for-medical-use notice and creates the cancellation source every request uses, so IsVisible
 * must be set true before any analysis runs. Hiding the panel cancels that source and clears
 * everything. Access comes from a licence feature or a counted trial. The raw response is kept so
 * threshold changes and visibility toggles recompute the overlay locally without another request.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Emgu.CV;
using log4net;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.Logging;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.ImageAnalysis.Api;
using LiveView.Logic.ImageAnalysis.Results;
using LiveView.Logic.ImageAnalysis.Selection;
using LiveView.Logic.Scale;
using LiveView.Logic.Tools;
using LiveView.License;
using Newtonsoft.Json;
using OneOf;

namespace LiveView.Logic.ImageAnalysis
{
    public class ImageAnalysisViewModel : NotificationObject
    {
        /// <summary>
        /// Total trial analyses allowed without the licence feature; CheckAccess compares the
        /// persisted run counter against it.
        /// </summary>
        private const int TrialAnalysisLimit = 100;
        
        private readonly ILicenseManager _licenseManager;
        private readonly IAnalyzerClient _analyzerClient;
        private readonly AnalysisResultLayer _imageAnalysisResultLayer;

        private bool _isVisible;
        private bool _isBusy;
        /// <summary>
        /// Raw server response kept so threshold changes can reclassify cells without a new
        /// request; while it is null, the overlay is built from an empty cell list.
        /// </summary>
        private AnalysisResponse _lastResponse;
        /// <summary>
        /// Top-left of the analysed polygon's extent, handed to the result layer with the cells on
        /// every redraw.
        /// </summary>
        private PointF _areaOffset;
        /// <summary>
        /// Cells classified at the current threshold, cached so visibility toggles only redraw
        /// instead of remapping.
        /// </summary>
        private Cell[] _mappedCells;
        /// <summary>
        /// Created each time the panel is shown and cancelled when it is hidden; its token goes to
        /// every analysis request.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly ILog _log = LogManager.GetLogger("ImageAnalysisViewModel");

        public AnalysisMarkerType _selectedMarker;
        /// <summary>
        /// Polygon of the last accepted selection; while it is null, AnalyzeCommand cannot execute.
        /// </summary>
        private List<PointF> _selectedArea;

        public SelectRegionTool SelectRegionTool { get; }
        public AnalysisMarkerType[] Markers { get; }
        public ThresholdViewModel ThresholdViewModel { get; }

        public AnalysisMarkerType SelectedMarker
        {
            get => _selectedMarker;
            set
            {
                _selectedMarker = value;
                OnPropertyChanged(nameof(SelectedMarker));

                // Results belong to the marker they were requested for, so changing the marker
                // discards them.
                ClearResults();
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // If the notice is declined, the setter returns early and leaves the value and
                // bindings unchanged.
                if (value && !CheckNotForMedicalPurposeShown())
                {
                    return;
                }

                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
                OnShowHide();
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public bool HasResult => Result != null;

        public AnalysisResultsViewModel Result { get; private set; }

        public RelayCommand AnalyzeCommand { get; }

        public ImageAnalysisViewModel(IToolManager toolManager, ILicenseManager licenseManager, IAnalyzerClient analyzerClient)
        {
            this._licenseManager = licenseManager;
            _analyzerClient = analyzerClient;
            _imageAnalysisResultLayer = new AnalysisResultLayer();
            SelectRegionTool = new SelectRegionTool(
                toolManager,
                OnSelectRegionToolIsActiveChanged,
                OnRegionSelected,
                AnalyzerClient.MindPeakAnalyzerOffset);
            Markers = new[]
                {
                    AnalysisMarkerType.Ki67,
                    AnalysisMarkerType.ER,
                    AnalysisMarkerType.PR
                };
            // Every threshold change reclassifies and redraws the cached cells.
            ThresholdViewModel = new ThresholdViewModel(() =>
            {
                FilterCellsAndUpdate();
            });

            // Assigns the field rather than the property because the setter calls ClearResults,
            // which uses AnalyzeCommand, and that command is not created until the next statement.
            _selectedMarker = Markers.First();

            AnalyzeCommand = new RelayCommand(async x => await OnAnalyze(), x => CanAnalyze());
        }

        /// <summary>
        /// Toggling the selection tool in either direction drops the current area and any results.
        /// </summary>
        private void OnSelectRegionToolIsActiveChanged(bool obj)
        {
            _selectedArea = null;
            ClearResults();
        }

        private void OnShowHide()
        {
            if (!_isVisible)
            {
                _selectedArea = null;
                ClearResults();
                SelectRegionTool.IsActive = false;
                _cancellationTokenSource?.Cancel();
            }
            else
            {
                // A fresh source is needed for each showing because a cancelled source stays
                // cancelled.
                _cancellationTokenSource = new CancellationTokenSource();
            }

            EventBus.Instance.ImageAnalysisVisibilityChanged.OnNext(_isVisible);
        }

        private static bool CheckNotForMedicalPurposeShown()
        {
            // The notice keeps appearing until the user accepts it once; the acceptance is
            // persisted so later showings skip it.
            var notForMedicalPurposeShown =
                AppSettings.Get(instance => instance.ImageAnalysisNotForMedicalPurposeShown);
            if (notForMedicalPurposeShown == false)
            {
                var result = MessageWindow.ShowAsNotification(
                    Properties.Resources.WarningTitle,
                    Properties.Resources.ImageAnalysisIsNotForMedicalUseText,
                    showCancel: true);

                if (result == false)
                {
                    // user has clicked 'cancel', we have to abort
                    return false;
                }

                AppSettings.Set(instance => instance.ImageAnalysisNotForMedicalPurposeShown = true);
            }

            return true;
        }

        private void ClearResults()
        {
            Result = null;
            _lastResponse = null;
            _imageAnalysisResultLayer.Clear();
            OnPropertyChanged(nameof(Result));
            OnPropertyChanged(nameof(HasResult));
            
            AnalyzeCommand.RaiseCanExecuteChanged();
        }

        private void OnRegionSelected(RegionSelectionResult selectionResult)
        {
            // Sanity check.
            if (selectionResult.Points.Count < 3)
            {
                return;
            }

            // The area is validated against the most recent camera frame; the out value is
            // discarded.
            var bitmap = LastFrameManager.Instance.Get("ImageAnalysisViewModel");

            if (!_analyzerClient.CheckArea(selectionResult.Points, bitmap, out _))
            {
                MessageWindow.ShowAsNotification(
                    Properties.Resources.ImageAnalysisTitle,
                    Properties.Resources.ImageAnalysisAreaIsTooCloseToBorders);

                return;
            }

            _selectedArea = selectionResult.Points;
            AnalyzeCommand.RaiseCanExecuteChanged();

            // The run can start immediately because the area was just stored, so CanAnalyze
            // already holds.
            if (selectionResult.ShouldStartAnalysis)
            {
                AnalyzeCommand.Execute(null);
            }
        }

        private async Task OnAnalyze()
        {
            // Clearing first means even a run denied by CheckAccess removes the previous result.
            ClearResults();

            if (!CheckAccess())
            {
                // Show activate license page.
                EventBus.Instance.LicenseDialogRequested.OnNext(System.Reactive.Unit.Default);

                return;
            }

            try
            {
                await StartAnalysis(_selectedArea);
            }
            catch (OperationCanceledException)
            {
                // Hiding the panel cancels the request and has already cleared the results.
            }
            catch (Exception e)
            {
                // A response that cannot be shown, such as a tumour cell with NaN intensity, ends
                // the run as a server failure, with no result.
                _log.Error(e);
                _lastResponse = null;
                MessageWindow.ShowAsNotification(
                    Properties.Resources.ImageAnalysisTitle,
                    "Server failed to process the request, try again or contact the developers.");
            }
            finally
            {
                IsBusy = false;
            }

            // Runs after every outcome; after a failure _lastResponse is null, so the overlay
            // becomes empty.
            FilterCellsAndUpdate();
        }

        private bool CheckAccess()
        {
            // Licensed users are never counted against the trial.
            if (_licenseManager.LastValidLicense.Features.ImageAnalysisAvailable)
            {
                return true;
            }

            var runsCount = AppSettings.Get(s => s.ImageAnalysisTrialRunsCount);
            if (runsCount < TrialAnalysisLimit)
            {
                // A reminder appears when the counter is a multiple of 20, that is at 0, 20, 40,
                // 60 and 80, showing 100, 80, 60, 40 and 20 left. For example, a counter of 40
                // shows 60 left and then becomes 41.
                if (runsCount % 20 == 0)
                {
                    var analysesLeft = TrialAnalysisLimit - runsCount;
                    var notificationText = string.Format(
                        Properties.Resources.ImageAnalysis_Trial_AnalysesLeft,
                        analysesLeft,
                        Properties.Resources.ImageAnalysis_Trial_FurtherSteps);
                    MessageWindow.ShowAsNotification(
                        Properties.Resources.ImageAnalysisTitle,
                        notificationText,
                        showCancel: false);
                }
                // The run is counted here, before the request is sent, so a request that later
                // fails still uses up a trial run.
                AppSettings.Set(s => s.ImageAnalysisTrialRunsCount += 1);

                return true;
            }

            // Reached once the counter is 100 or more; the run is refused and the counter is no
            // longer increased.
            var text = string.Format(
                Properties.Resources.ImageAnalysis_Trial_LimitReached,
                TrialAnalysisLimit, Properties.Resources.ImageAnalysis_Trial_FurtherSteps);
            MessageWindow.ShowAsNotification(Properties.Resources.ImageAnalysisTitle, text, false);

            return false;
        }

        private bool CanAnalyze() => _selectedArea != null;

        private async Task StartAnalysis(List<PointF> screenPoints)
        {
            IsBusy = true;

            var scale = ScaleMonitor.Instance.CurrentScale;

            var bitmap = LastFrameManager.Instance.Get("ImageAnalysisViewModel");

            var areaOriginalScale = screenPoints.ToArray();

            // The selection points are sent unchanged, together with the frame and the licence,
            // and the result holds one of the four cases handled below.
            var result = await _analyzerClient.Analyze(_selectedMarker, bitmap, _licenseManager.LastValidLicense, areaOriginalScale, _cancellationTokenSource.Token);

            if (screenPoints.Count == 0)
            {
                IsBusy = false;
                return;
            }

            StructuredLog.ImageAnalysisRequestSent(
                _selectedMarker.ToString(),
                GeometryHelper.GetExtent(screenPoints).Size.ToSize());

            // The first case means the analyzer rejected the area as too close to the frame
            // border; this case and both error cases clear the overlay.
            result.Switch(_ =>
                {
                    _imageAnalysisResultLayer.Clear();
                    
                    MessageWindow.ShowAsNotification(
                        Properties.Resources.ImageAnalysisTitle,
                        Properties.Resources.ImageAnalysisAreaIsTooCloseToBorders);
                },
                connectionError =>
                {
                    _imageAnalysisResultLayer.Clear();
                    MessageWindow.ShowAsNotification(
                        Properties.Resources.ImageAnalysisTitle,
                        "Failed to connect to server. Check your internet connection and try again.");
                },
                serverError =>
                {
                    _imageAnalysisResultLayer.Clear();
                    MessageWindow.ShowAsNotification(
                        Properties.Resources.ImageAnalysisTitle,
                        "Server failed to process the request, try again or contact the developers.");
                },
                response => OnCompleted(response, areaOriginalScale));
            // Busy is cleared after whichever of the four branches ran.
            IsBusy = false;
        }

        private void OnCompleted(AnalysisResponse response, PointF[] areaOriginalScale)
        {
            _lastResponse = response;
            _areaOffset = GeometryHelper.GetExtent(areaOriginalScale).Location;

            // Tumour cells are classified by intensity, so a NaN intensity aborts the run, with
            // the full cell list serialized into the exception message.
            if (_lastResponse.Results.Cells.Any(c => c.Type == AnalysisCellType.Tumor && double.IsNaN(c.Intensity)))
            {
                throw new Exception($"Tumor cell with NaN Intensity. {JsonConvert.SerializeObject(_lastResponse.Results.Cells)}");
            }

            // The threshold range and default are set before Result exists, and UpdateValues does
            // not invoke its callback, so the only reclassification happens in
            // FilterCellsAndUpdate below.
            ThresholdViewModel.UpdateValues(_lastResponse.Results.Cells, _lastResponse.Results.PositiveThreshold);
            Result = new AnalysisResultsViewModel(
                _lastResponse.Results.IntensityScore,
                _selectedMarker,
                OnCellsVisibilityChanged);
            FilterCellsAndUpdate();
        }

        private void OnCellsVisibilityChanged()
        {
            RedrawLayer();
        }

        private void FilterCellsAndUpdate()
        {
            if (_lastResponse != null)
            {
                // Each response cell is remapped with the current threshold, so this runs again
                // whenever the threshold moves.
                _mappedCells = _lastResponse.Results.Cells
                    .Select(c => new Cell(c.X, c.Y, MapCellType(c)))
                    .ToArray();
            }
            else
            {
                _mappedCells = new Cell[0];
            }

            // Result is null until a response arrives, so only the layer redraw happens before
            // that.
            Result?.Update(_mappedCells);
            OnPropertyChanged(nameof(Result));
            OnPropertyChanged(nameof(HasResult));

            RedrawLayer();
        }

        private CellType MapCellType(AnalysisCell analysisCell)
        {
            // Only a strictly greater intensity counts as active: at threshold 0.5, an intensity
            // of 0.5 is inactive and 0.51 is active. A NaN intensity compares false and falls into
            // the inactive branch.
            if (analysisCell.Intensity > ThresholdViewModel.Value)
            {
                if (analysisCell.Type == AnalysisCellType.Tumor)
                {
                    return CellType.ActiveTumor;
                }

                if (analysisCell.Type == AnalysisCellType.NotTumor)
                {
                    return CellType.ActiveNonTumor;
                }
            }
            else
            {
                if (analysisCell.Type == AnalysisCellType.Tumor)
                {
                    return CellType.InactiveTumor;
                }

                if (analysisCell.Type == AnalysisCellType.NotTumor)
                {
                    return CellType.InactiveNonTumor;
                }
            }

            // Reached for any cell type other than Tumor and NotTumor.
            throw new NotImplementedException(
                $"Cannot map cell. Type={analysisCell.Type}, Intensity={analysisCell.Intensity}, _threshold={ThresholdViewModel.Value}");
        }

        /// <summary>
        /// Reads the toggles on Result; active and inactive non-tumour cells share one toggle.
        /// </summary>
        private bool CellVisibilityFilter(Cell cell)
        {
            switch (cell.Type)
            {
                case CellType.ActiveTumor: return Result.IsPositiveTumorVisible;
                case CellType.InactiveTumor: return Result.IsNegativeTumorVisible;
                case CellType.ActiveNonTumor:
                case CellType.InactiveNonTumor:
                    return Result.IsNonTumorVisible;
                default:
                    throw new NotImplementedException($"Unknown cell type {cell.Type}");
            }
        }

        private void RedrawLayer()
        {
            // Casting truncates the offset, so 12.7 becomes 12.
            _imageAnalysisResultLayer.Update(_mappedCells,
                (int) _areaOffset.X,
                (int) _areaOffset.Y,
                CellVisibilityFilter);
        }
    }
}
