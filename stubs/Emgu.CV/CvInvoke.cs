/*
 * Stand-in for Emgu CV's CvInvoke, holding only CvtColor for the Bayer-to-BGR conversions the
 * program uses (the class is imported with "using static", so it stays minimal).
 */
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        /// <summary>
        /// Demosaics an 8-bit one-channel Bayer Mat into an Image&lt;Bgr, byte&gt;, resizing the
        /// image's data when its size differs.
        /// </summary>
        public static unsafe void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code, int dstCn = 0)
        {
            var mat = src as Mat;
            var image = dst as Image<Bgr, byte>;
            if (mat == null || image == null || mat.Depth != DepthType.Cv8U || mat.NumberOfChannels != 1)
            {
                throw new System.NotSupportedException("Only an 8-bit one-channel Mat into an Image<Bgr, byte> is supported.");
            }

            if (image.Width != mat.Width || image.Height != mat.Height)
            {
                image.Data = new byte[mat.Height, mat.Width, 3];
            }

            if (mat.Width == 0 || mat.Height == 0)
            {
                return;
            }

            fixed (byte* pixels = image.Data)
            {
                BayerDemosaic.ToBgr((byte*)mat.DataPointer, mat.Step, mat.Width, mat.Height,
                    code == ColorConversion.BayerBg2Bgr ? BayerDemosaic.RedFirst : BayerDemosaic.BlueFirst,
                    pixels, mat.Width * 3L, 3);
            }
        }
    }
}
