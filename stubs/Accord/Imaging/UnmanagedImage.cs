/*
 * Stand-in for Accord.Imaging.UnmanagedImage: an image in unmanaged memory, either wrapping the
 * caller's memory or owning memory it frees on Dispose.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Accord.Imaging
{
    public class UnmanagedImage : IDisposable
    {
        private bool _ownsMemory;

        /// <summary>
        /// Wraps imageData without copying; the caller keeps it alive and fixed.
        /// </summary>
        public UnmanagedImage(IntPtr imageData, int width, int height, int stride, PixelFormat pixelFormat)
        {
            ImageData = imageData;
            Width = width;
            Height = height;
            Stride = stride;
            PixelFormat = pixelFormat;
        }

        ~UnmanagedImage()
        {
            Dispose(false);
        }

        internal IntPtr ImageData { get; private set; }
        internal int Width { get; }
        internal int Height { get; }
        internal int Stride { get; }
        internal PixelFormat PixelFormat { get; }

        /// <summary>
        /// A new image owning its memory, rows padded to four bytes.
        /// </summary>
        internal static UnmanagedImage Create(int width, int height, PixelFormat pixelFormat)
        {
            int stride = (width * (System.Drawing.Image.GetPixelFormatSize(pixelFormat) / 8) + 3) & ~3;
            var memory = Marshal.AllocHGlobal(new IntPtr(System.Math.Max(1L, (long)stride * height)));
            return new UnmanagedImage(memory, width, height, stride, pixelFormat) { _ownsMemory = true };
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_ownsMemory && ImageData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ImageData);
                ImageData = IntPtr.Zero;
            }
        }
    }
}
