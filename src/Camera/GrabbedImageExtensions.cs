/*
 * Turns a raw single-channel Bayer frame into a colour image in one of two ways: an Accord.NET
 * UnmanagedImage made through a BayerFilter, or an Emgu CV BGR image that can be cropped. Both pin
 * the frame's byte array so native code can read it in place, and they free the pin after the
 * conversion. Accord filters are kept in a static cache, one per pixel type, that all calls share.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Accord.Imaging;
using Accord.Imaging.Filters;
using Basler.Pylon;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using static Emgu.CV.CvInvoke;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace LiveView.Logic.Camera {
    public static class GrabbedImageExtensions {

        private static readonly int[,] BayerRg8Pattern = {
            {2, 1},
            {1, 0}
        };

        private static readonly int[,] BayerBg8Pattern = {
            {0, 1},
            {1, 2}
        };

        private static readonly Dictionary<PixelType, BayerFilter> AccordFilters = new Dictionary<PixelType, BayerFilter>();

        public static UnmanagedImage ToAccordUnmanagedImage(this GrabbedImage grabbedImage) {
            // The cast to byte[] throws if PixelData holds any other type. Pinning stops the
            // garbage collector from moving the array while native code points into it.
            var handle = GCHandle.Alloc((byte[])grabbedImage.PixelData, GCHandleType.Pinned);

            try {
                // The stride is set to Width, which treats the frame as one byte per pixel with
                // rows packed back to back.
                using (var dataImage = new UnmanagedImage(
                    handle.AddrOfPinnedObject(),
                    grabbedImage.Width,
                    grabbedImage.Height,
                    grabbedImage.Width,
                    PixelFormat.Format8bppIndexed)) {
               
                    if (!AccordFilters.TryGetValue(grabbedImage.PixelTypeValue, out var filter)) {
                        filter = new BayerFilter();
                        // Every pixel type other than BayerRG8 gets the BG pattern.
                        filter.BayerPattern = grabbedImage.PixelTypeValue == PixelType.BayerRG8
                            ? BayerRg8Pattern
                            : BayerBg8Pattern;
                        AccordFilters.Add(grabbedImage.PixelTypeValue, filter);
                    }
                    // Apply returns a new image, so the source wrapper can be disposed and the pin
                    // released after this call, or after it fails.
                    return filter.Apply(dataImage);
                }
            } finally {
                handle.Free();
            }
        }

        public static Image<Bgr, byte> ToEmguCvImage(
            this GrabbedImage grabbedImage,
            Rectangle? cropArea = null) {

            // BayerRG8 maps to BayerBg2Bgr and BayerBG8 maps to BayerRg2Bgr. Any other type keeps
            // the initial BayerBg2Bgr.
            var colorConversion = ColorConversion.BayerBg2Bgr;
            switch (grabbedImage.PixelTypeValue) {
                case PixelType.BayerRG8:
                    colorConversion = ColorConversion.BayerBg2Bgr;
                    break;
                case PixelType.BayerBG8:
                    colorConversion = ColorConversion.BayerRg2Bgr;
                    break;
                default:
                    break;
            }

            var handle = GCHandle.Alloc((byte[])grabbedImage.PixelData, GCHandleType.Pinned);
            var pointer = handle.AddrOfPinnedObject();

            // The Mat wraps the pinned buffer without copying it, so the handle must stay
            // allocated until CvtColor returns; it is freed however the conversion ends.
            try {
                using (var mat = new Mat(grabbedImage.Height, grabbedImage.Width, DepthType.Cv8U, 1, pointer, grabbedImage.Width)) {
                    if (cropArea != null) {
                        // The sub-Mat is a view of the same buffer limited to cropArea, so a
                        // 100 × 50 rectangle gives a 100 × 50 BGR image. The rectangle must lie
                        // inside the frame.
                        using (var subMat = new Mat(mat, cropArea.Value)) {
                            var cropOutput = new Image<Bgr, byte>(subMat.Width, subMat.Height);
                            CvtColor(subMat, cropOutput, colorConversion);
                            return cropOutput;
                        }
                    }
                    var output = new Image<Bgr, byte>(mat.Width, mat.Height);
                    CvtColor(mat, output, colorConversion);
                    return output;

                }
            } finally {
                handle.Free();
            }
        }

    }
}
