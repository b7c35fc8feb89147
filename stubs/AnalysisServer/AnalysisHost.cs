/*
 * Stands in for the maker's remote image-analysis service: an HttpListener that takes the client's
 * POST (base64 JPEG crop, polygon in crop pixels, marker) and answers the cells CellDetector finds,
 * in the JSON shape the client reads. Start it with a prefix; Dispose stops it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AnalysisServer
{
    /// <summary>
    /// Serves image-analysis requests over HttpListener: a background thread accepts each request
    /// and hands it to the thread pool, where a POST body's JSON is parsed, its base64 image and
    /// polygon of at least three points go to CellDetector, and the cells come back as JSON with
    /// type 0 for tumour. Parse, format and argument errors give 400, others 500, other methods
    /// 405; Dispose closes the listener, ending the loop.
    /// </summary>
    public sealed class AnalysisHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        private AnalysisHost(string prefix)
        {
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "AnalysisHost" }.Start();
        }

        /// <summary>
        /// Starts listening on the prefix, e.g. http://127.0.0.1:5098/analyze/.
        /// </summary>
        public static AnalysisHost Start(string prefix) => new AnalysisHost(prefix);

        public void Dispose() => _listener.Close();

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var status = 200;
            string body;
            try
            {
                if (context.Request.HttpMethod != "POST")
                {
                    status = 405;
                    body = "POST only";
                }
                else
                {
                    string json;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        json = reader.ReadToEnd();
                    }

                    body = Analyze(json);
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is ArgumentException)
            {
                status = 400;
                body = e.Message;
            }
            catch (Exception e)
            {
                status = 500;
                body = e.Message;
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = status == 200 ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
                // The client went away; nothing to answer.
            }
        }

        private static string Analyze(string json)
        {
            var request = JObject.Parse(json);
            var imageBytes = Convert.FromBase64String((string)request["imageBytes"]);
            var polygon = request["areaToAnalyze"].Select(p => new Point((int)p["x"], (int)p["y"])).ToArray();
            if (polygon.Length < 3)
            {
                throw new ArgumentException("areaToAnalyze needs at least 3 points");
            }

            DetectionResult result;
            using (var stream = new MemoryStream(imageBytes))
            using (var image = new Bitmap(stream))
            {
                result = CellDetector.Detect(image, polygon);
            }

            var response = new
            {
                properties = new { aiType = "stand-in colour threshold" },
                results = new
                {
                    cells = result.Cells.Select(c => new { x = c.X, y = c.Y, intensity = c.Intensity, type = c.IsTumor ? 0 : 1 }),
                    activityThreshold = result.ActivityThreshold,
                    intensityScore = result.IntensityScore,
                },
            };
            return JsonConvert.SerializeObject(response);
        }
    }
}
