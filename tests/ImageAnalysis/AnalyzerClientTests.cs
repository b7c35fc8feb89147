/*
 * Tests of AnalyzerClient: a picture with brown, blue and spindle-shaped nuclei analysed by the
 * stand-in analysis server, and the client's refusal, connection and server error outcomes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AnalysisServer;
using LiveView.License;
using LiveView.Logic.ImageAnalysis;
using LiveView.Logic.ImageAnalysis.Api;
using LiveView.Logic.Tools;
using log4net;
using Xunit;

namespace LiveView.Tests.ImageAnalysis
{
    public class AnalyzerClientTests
    {
        private static readonly Color Brown = Color.FromArgb(90, 50, 20);
        private static readonly Color Blue = Color.FromArgb(50, 60, 160);

        private static readonly LicenseData License = new LicenseData(Guid.NewGuid(), "Test User", "test@example.com",
            "cam-1", LicenseFeatures.Empty(), DateTime.Now.AddYears(1), false);

        private static readonly List<PointF> Region = new List<PointF>
        {
            new PointF(100.4f, 90.7f), new PointF(300, 90), new PointF(300, 220), new PointF(100, 220), new PointF(100.4f, 90.7f),
        };

        [Fact]
        public async Task Analyze_FindsStainedNucleiInsideTheRegion_AtTheirFramePositions()
        {
            var url = $"http://127.0.0.1:{FreePort()}/analyze";
            using (AnalysisHost.Start(url + "/"))
            using (var frame = new Bitmap(400, 300))
            {
                using (var g = Graphics.FromImage(frame))
                using (var brown = new SolidBrush(Brown))
                using (var blue = new SolidBrush(Blue))
                {
                    g.Clear(Color.FromArgb(235, 225, 230));
                    g.FillEllipse(brown, 142, 112, 16, 16);   // positive nucleus at (150,120)
                    g.FillEllipse(brown, 222, 142, 16, 16);   // positive nucleus at (230,150)
                    g.FillEllipse(blue, 172, 172, 16, 16);    // negative nucleus at (180,180)
                    g.FillEllipse(blue, 228, 196, 44, 8);     // spindle (stromal) nucleus at (250,200)
                    g.FillEllipse(brown, 342, 242, 16, 16);   // outside the region: ignored
                }

                var result = await new AnalyzerClient(url, Log()).Analyze(AnalysisMarkerType.Ki67, frame, License, Region, CancellationToken.None);

                Assert.True(result.IsT3, $"got {result.Value}");
                var results = result.AsT3.Results;
                var origin = Region.GetExtent().Location;
                var cells = results.Cells.OrderBy(c => c.Y).ThenBy(c => c.X).ToArray();
                Assert.Equal(4, cells.Length);
                var expected = new[] { (150, 120, AnalysisCellType.Tumor, true), (230, 150, AnalysisCellType.Tumor, true),
                    (180, 180, AnalysisCellType.Tumor, false), (250, 200, AnalysisCellType.NotTumor, false) };
                for (var i = 0; i < expected.Length; i++)
                {
                    var (x, y, type, positive) = expected[i];
                    Assert.InRange(cells[i].X + (int)origin.X, x - 2, x + 2);
                    Assert.InRange(cells[i].Y + (int)origin.Y, y - 2, y + 2);
                    Assert.Equal(type, cells[i].Type);
                    Assert.Equal(positive, cells[i].Intensity > results.PositiveThreshold);
                }

                Assert.Equal(3, results.IntensityScore);
            }
        }

        [Theory]
        [InlineData(70, 70, true)]
        [InlineData(63, 70, false)]
        [InlineData(70, 63, false)]
        [InlineData(337, 70, false)]
        [InlineData(70, 237, false)]
        public void CheckArea_RefusesRegionsWhosePaddingLeavesTheFrame(float left, float top, bool accepted)
        {
            using (var frame = new Bitmap(400, 300))
            {
                var area = new[] { new PointF(left, top), new PointF(left, top), new PointF(left, top) };

                Assert.Equal(accepted, new AnalyzerClient("http://127.0.0.1:1/", Log()).CheckArea(area, frame, out var rect));
                Assert.Equal(new Rectangle((int)left - 64, (int)top - 64, 128, 128), rect);
            }
        }

        [Fact]
        public async Task Analyze_RegionTooCloseToTheBorder_IsRefusedBeforeAnyRequest()
        {
            using (var server = new FixedAnswerServer(500))
            using (var frame = new Bitmap(400, 300))
            {
                var area = new List<PointF> { new PointF(30, 100), new PointF(200, 100), new PointF(200, 200) };

                var result = await new AnalyzerClient(server.Url, Log()).Analyze(AnalysisMarkerType.ER, frame, License, area, CancellationToken.None);

                Assert.True(result.IsT0);
                Assert.Equal(0, server.Requests);
            }
        }

        [Fact]
        public async Task Analyze_ServerNotRunning_GivesConnectionError()
        {
            using (var frame = new Bitmap(400, 300))
            {
                var client = new AnalyzerClient($"http://127.0.0.1:{FreePort()}/analyze", Log());

                var result = await client.Analyze(AnalysisMarkerType.Ki67, frame, License, Region, CancellationToken.None);

                Assert.True(result.IsT1, $"got {result.Value}");
            }
        }

        [Fact]
        public async Task Analyze_ServerAnswering500_GivesServerError()
        {
            using (var server = new FixedAnswerServer(500))
            using (var frame = new Bitmap(400, 300))
            {
                var result = await new AnalyzerClient(server.Url, Log()).Analyze(AnalysisMarkerType.PR, frame, License, Region, CancellationToken.None);

                Assert.True(result.IsT2, $"got {result.Value}");
                Assert.Equal(1, server.Requests);
            }
        }

        private static ILog Log() => LogManager.GetLogger(typeof(AnalyzerClientTests));

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Answers every request with one status code and counts the requests.
        /// </summary>
        private sealed class FixedAnswerServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private int _requests;

            public FixedAnswerServer(int status)
            {
                Url = $"http://127.0.0.1:{FreePort()}/analyze/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        try
                        {
                            var context = await _listener.GetContextAsync();
                            Interlocked.Increment(ref _requests);
                            context.Response.StatusCode = status;
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                    }
                });
            }

            public string Url { get; }
            public int Requests => _requests;

            public void Dispose() => _listener.Close();
        }
    }
}
