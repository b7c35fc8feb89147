/*
 * Stand-in for pylon .NET's image types: pixel and grab enums, the IImage/IGrabResult interfaces,
 * the grab event arguments and the grab result the simulated camera delivers.
 */
using System;

namespace Basler.Pylon
{
    public enum PixelType
    {
        BayerRG8,
        BayerBG8,
        BGRA8packed
    }

    public enum ImageOrientation
    {
        TopDown
    }

    public enum GrabStrategy
    {
        LatestImages
    }

    public enum GrabLoop
    {
        ProvidedByStreamGrabber
    }

    public interface IImage
    {
        int Width { get; }
        int Height { get; }
        PixelType PixelTypeValue { get; }
        int PaddingX { get; }
        ImageOrientation Orientation { get; }
        object PixelData { get; }
        bool IsValid { get; }
    }

    public interface IGrabResult : IImage, IDisposable
    {
    }

    public class ImageGrabbedEventArgs : EventArgs
    {
        public ImageGrabbedEventArgs(IGrabResult grabResult)
        {
            GrabResult = grabResult;
        }

        public IGrabResult GrabResult { get; }
    }

    /// <summary>
    /// One frame of the simulated camera. Each frame has its own buffer, so nothing is returned to
    /// a pool on Dispose and holders of PixelData may keep it.
    /// </summary>
    internal sealed class GrabResult : IGrabResult
    {
        public GrabResult(int width, int height, PixelType pixelType, byte[] pixelData)
        {
            Width = width;
            Height = height;
            PixelTypeValue = pixelType;
            PixelData = pixelData;
        }

        public int Width { get; }
        public int Height { get; }
        public PixelType PixelTypeValue { get; }
        public int PaddingX => 0;
        public ImageOrientation Orientation => ImageOrientation.TopDown;
        public object PixelData { get; }
        public bool IsValid => true;

        public void Dispose()
        {
        }
    }
}
