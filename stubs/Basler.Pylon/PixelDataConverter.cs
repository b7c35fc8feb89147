/*
 * Stand-in for pylon .NET's PixelDataConverter: converts a BayerRG8 or BayerBG8 image into
 * BGRA8packed pixels (alpha 255) written into caller memory, one row every dstSize / height bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Basler.Pylon
{
    public class PixelDataConverter
    {
        public PixelType OutputPixelFormat { get; set; } = PixelType.BGRA8packed;

        public unsafe void Convert(IntPtr buffer, long bufferSizeBytes, IImage source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (OutputPixelFormat != PixelType.BGRA8packed)
            {
                throw new NotSupportedException($"Conversion to {OutputPixelFormat} is not supported.");
            }

            // Only BayerRG8 and BayerBG8 sources with BGRA8packed output are converted. Pylon's
            // real converter handles many more pixel types, such as Mono8 and RGB8.
            if (source.PixelTypeValue != PixelType.BayerRG8 && source.PixelTypeValue != PixelType.BayerBG8)
            {
                throw new NotSupportedException($"Conversion from {source.PixelTypeValue} is not supported.");
            }

            if (!(source.PixelData is byte[] pixels))
            {
                throw new ArgumentException("The source image holds no byte[] pixel data.", nameof(source));
            }

            int width = source.Width, height = source.Height;
            long srcStride = width + source.PaddingX;
            long dstStride = height == 0 ? 0 : bufferSizeBytes / height;
            if (dstStride < width * 4L || pixels.Length < srcStride * height)
            {
                throw new ArgumentException("The buffer or the source data is too small for the image.");
            }

            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                BayerDemosaic.ToBgr((byte*)handle.AddrOfPinnedObject(), srcStride, width, height,
                    source.PixelTypeValue == PixelType.BayerRG8 ? BayerDemosaic.RedFirst : BayerDemosaic.BlueFirst,
                    (byte*)buffer, dstStride, 4);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
