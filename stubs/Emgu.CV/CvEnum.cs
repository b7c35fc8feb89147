/*
 * Stand-in for Emgu CV's enums: element depths and the Bayer colour conversions. Conversion names
 * follow OpenCV: BayerBg2Bgr is for a sensor with red at the top-left site, BayerRg2Bgr for blue.
 */
namespace Emgu.CV.CvEnum
{
    public enum DepthType
    {
        Cv8U,
        Cv32F,
        Cv64F
    }

    public enum ColorConversion
    {
        BayerBg2Bgr,
        BayerRg2Bgr
    }
}
