/*
 * Sends a selected region of a full-resolution frame to a remote cell-analysis endpoint and maps
 * the outcome to one of four result types. Analyze first uses CheckArea to pad the region's extent
 * on every side and reject it if the padding leaves the frame. It then crops and JPEG-encodes that
 * rectangle, rebases the points into it, and posts them as JSON with licence details through
 * SendRequest. Transport failures become ConnectionError and every other failure becomes
 * ServerError; both are logged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LiveView.Infrastructure.Extensions;
using LiveView.License;
using LiveView.Logic.ImageAnalysis.Api;
using LiveView.Logic.Tools;
using Newtonsoft.Json;
using OneOf;
using log4net;

namespace LiveView.Logic.ImageAnalysis
{
    public class AnalyzerClient : IAnalyzerClient
    {
        /// <summary>
        /// Padding in pixels added on each side of the area before cropping, and subtracted again
        /// from returned cell coordinates.
        /// </summary>
        public const int MindPeakAnalyzerOffset = 64;

        private readonly HttpClient _httpClient;
        private readonly string _apiUrl;
        private readonly ILog _log;

        public AnalyzerClient(string apiUrl, ILog log)
        {
            _apiUrl = apiUrl;
            _log = log;
            // One HttpClient per instance, reused for every request; gzip and deflate responses
            // are decompressed transparently.
            var handler = new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            _httpClient = new HttpClient(handler);
        }

        public bool CheckArea(
            IReadOnlyCollection<PointF> areaToAnalyze,
            Bitmap frameFullRes,
            out Rectangle extentWithOffsets)
        {
            var extent = areaToAnalyze.GetExtent();

            // E.g. extent (100,50,200,100) becomes (36,-14,328,228); the int casts truncate
            // fractional coordinates.
            extentWithOffsets = new Rectangle((int)extent.X - MindPeakAnalyzerOffset, (int)extent.Y - MindPeakAnalyzerOffset,
                (int)extent.Width + MindPeakAnalyzerOffset + MindPeakAnalyzerOffset, (int)extent.Height + MindPeakAnalyzerOffset + MindPeakAnalyzerOffset);

            // Rejects rather than clamps, because the padding must fit fully inside the frame; the
            // example above fails on Top.
            if (extentWithOffsets.Top < 0
                || extentWithOffsets.Left < 0
                || extentWithOffsets.Right > frameFullRes.Width
                || extentWithOffsets.Bottom > frameFullRes.Height)
            {
                return false;
            }

            return true;
        }

        public async Task<OneOf<AreaIsTooCloseToBorders, ConnectionError, ServerError, AnalysisResponse>> Analyze(
            AnalysisMarkerType markerType,
            Bitmap frameFullRes,
            LicenseData license,
            IReadOnlyCollection<PointF> areaToAnalyze,
            CancellationToken cancellationToken)
        {
            if (!CheckArea(areaToAnalyze, frameFullRes, out var extentWithOffsets))
            {
                return new AreaIsTooCloseToBorders();
            }

            using (var cropped = frameFullRes.Crop(extentWithOffsets))
            {
                var bytes = cropped.ToJpegBytes(85);
                // Points are shifted into crop coordinates: with crop origin (36,86), frame point
                // (150,120) becomes (114,34).
                var analysisPoints = areaToAnalyze.Select(p => new AnalysisPoint((int)p.X - extentWithOffsets.Location.X, (int)p.Y - extentWithOffsets.Location.Y)).ToArray();

                var request = new AnalysisRequest(bytes, analysisPoints, markerType, license.Id, license.CustomerFullName, license.Email, license.CameraSerialNumber);
                var json = JsonConvert.SerializeObject(request);

                try
                {
                    var res = await SendRequest(_apiUrl, json, cancellationToken);

                    // Cells come back relative to the crop; removing the padding makes them
                    // relative to the corner of the unpadded extent.
                    foreach (var analysisCell in res.Results.Cells)
                    {
                        analysisCell.X -= MindPeakAnalyzerOffset;
                        analysisCell.Y -= MindPeakAnalyzerOffset;
                    }

                    return res;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The caller's cancellation goes on to the caller.
                    throw;
                }
                catch (Exception e) when (e is HttpRequestException || e is IOException)
                {
                    _log.Error(e);
                    return new ConnectionError();
                }
                catch (Exception e)
                {
                    _log.Error(e);
                    return new ServerError();
                }
            }
        }

        private async Task<AnalysisResponse> SendRequest(string apiUrl, string json, CancellationToken cancellationToken)
        {
            // StringContent sends the JSON as UTF-8 text/plain.
            using (var content = new StringContent(json))
            {
                var response = await _httpClient.PostAsync(apiUrl, content, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    var error = $"{response.StatusCode} {response.ReasonPhrase}";
                    // The body text is appended only when the content is a StreamContent; the
                    // thrown Exception surfaces as ServerError in Analyze.
                    if (response.Content is StreamContent body)
                    {
                        error = $"{error}{Environment.NewLine}{await body.ReadAsStringAsync()}";
                    }

                    throw new Exception(error);
                }

                return JsonConvert.DeserializeObject<AnalysisResponse>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
