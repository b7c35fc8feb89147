/*
 * Builds three 256-bin histograms, one per channel, from a rows × cols × 3 byte array, and returns
 * them keyed 0, 1 and 2 by channel index.
 */
using System.Collections.Generic;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace LiveView.Logic.Camera {
    public static class EmguCvImageExtensions {
        public static Dictionary<byte, uint[]> CalcHistograms(byte[,,] imgData, int rows, int cols) {
            var red = new uint[256];
            var green = new uint[256];
            var blue = new uint[256];

            // Only every third row and column is sampled. For example, a 480 × 640 frame counts
            // 160 × 214 = 34,240 pixels. rows and cols must stay within the array's first two
            // dimensions.
            for (var i = 0; i < rows; i += 3) {
                for (var j = 0; j < cols; j += 3) {
                    var valueRed = imgData[i, j, 0];
                    var valueGreen = imgData[i, j, 1];
                    var valueBlue = imgData[i, j, 2];
                    red[valueRed]++;
                    green[valueGreen]++;
                    blue[valueBlue]++;
                }
            }
            return new Dictionary<byte, uint[]> {{0,red},{1,green},{2,blue}};
        }
    }
}
