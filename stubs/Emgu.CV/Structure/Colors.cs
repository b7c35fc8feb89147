/*
 * Stand-in for Emgu CV's colour and value structures: Bgr, Gray, MCvScalar and RangeF.
 * A colour converts to and from an MCvScalar holding one value per channel.
 */
namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        internal double this[int index] => index == 0 ? V0 : index == 1 ? V1 : index == 2 ? V2 : V3;
    }

    public struct Bgr : IColor
    {
        public Bgr(double blue, double green, double red)
        {
            Blue = blue;
            Green = green;
            Red = red;
        }

        public double Blue { get; set; }
        public double Green { get; set; }
        public double Red { get; set; }
        public int Dimension => 3;

        public MCvScalar MCvScalar
        {
            get => new MCvScalar(Blue, Green, Red);
            set
            {
                Blue = value.V0;
                Green = value.V1;
                Red = value.V2;
            }
        }
    }

    public struct Gray : IColor
    {
        public Gray(double intensity)
        {
            Intensity = intensity;
        }

        public double Intensity { get; set; }
        public int Dimension => 1;

        public MCvScalar MCvScalar
        {
            get => new MCvScalar(Intensity);
            set => Intensity = value.V0;
        }
    }

    public struct RangeF
    {
        public RangeF(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public float Min { get; set; }
        public float Max { get; set; }
    }
}
