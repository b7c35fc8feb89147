/*
 * An image analysis client. CheckArea checks a selected polygon against the full-resolution frame
 * and returns a rectangle extent through its out parameter. Analyze sends the polygon with a
 * marker type and a license.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using LiveView.License;
using OneOf;

namespace LiveView.Logic.ImageAnalysis
{
    public interface IAnalyzerClient
    {
        bool CheckArea(IReadOnlyCollection<PointF> areaToAnalyze, Bitmap frameFullRes, out Rectangle extentWithOffsets);

        /// <summary>
        /// OneOf makes callers handle each failure type separately from the response: an area too
        /// close to the borders, a connection error or a server error.
        /// </summary>
        Task<OneOf<
                AreaIsTooCloseToBorders,
                ConnectionError,
                ServerError,
                Api.AnalysisResponse>
            > Analyze(Api.AnalysisMarkerType type,
                Bitmap frameFullRes, 
                LicenseData license, 
                IReadOnlyCollection<PointF> areaToAnalyze,
                CancellationToken cancellationToken);
    }
}
