/*
 * Stand-in for Emgu CV's Mat family: a matrix header over memory it allocates or that the caller
 * wraps (rows x cols x channels of one depth, with a row step), ROI views into a parent, Matrix<T>
 * over caller memory and the one-dimensional DenseHistogram with float bins.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;

namespace Emgu.CV
{
    public interface IInputArray
    {
    }

    public interface IOutputArray : IInputArray
    {
    }

    public unsafe class Mat : DisposableObject, IOutputArray
    {
        private IntPtr _ownedMemory;

        public Mat()
        {
        }

        /// <summary>
        /// Wraps data without copying; the caller keeps it alive and fixed while the Mat is used.
        /// </summary>
        public Mat(int rows, int cols, DepthType type, int channels, IntPtr data, int step)
        {
            SetHeader(rows, cols, type, channels, data, step);
        }

        /// <summary>
        /// A view of the roi part of mat, sharing its memory.
        /// </summary>
        public Mat(Mat mat, Rectangle roi)
        {
            if (roi.X < 0 || roi.Y < 0 || roi.Width < 0 || roi.Height < 0 || roi.Right > mat.Cols || roi.Bottom > mat.Rows)
            {
                throw new ArgumentOutOfRangeException(nameof(roi), "The region lies outside the matrix.");
            }

            SetHeader(roi.Height, roi.Width, mat.Depth, mat.NumberOfChannels,
                mat.DataPointer + roi.Y * mat.Step + roi.X * mat.ElementSize, mat.Step);
        }

        internal IntPtr DataPointer { get; private set; }
        internal int Rows { get; private set; }
        internal int Cols { get; private set; }
        internal int Step { get; private set; }
        internal int NumberOfChannels { get; private set; }
        internal DepthType Depth { get; private set; }
        internal int ElementSize => DepthBytes(Depth) * NumberOfChannels;

        public int Width => Cols;
        public int Height => Rows;
        public Size Size => new Size(Cols, Rows);

        /// <summary>
        /// Keeps the present memory when it already has this shape; otherwise allocates anew.
        /// </summary>
        public void Create(int rows, int cols, DepthType type, int channels)
        {
            if (rows == Rows && cols == Cols && type == Depth && channels == NumberOfChannels && DataPointer != IntPtr.Zero)
            {
                return;
            }

            FreeOwnedMemory();
            int step = cols * DepthBytes(type) * channels;
            _ownedMemory = Marshal.AllocHGlobal(new IntPtr(Math.Max(1L, (long)rows * step)));
            SetHeader(rows, cols, type, channels, _ownedMemory, step);
        }

        /// <summary>
        /// Copies data, which must hold exactly rows x cols x channels elements of this depth.
        /// </summary>
        public void SetTo<T>(T[] data)
        {
            int rowBytes = Cols * ElementSize;
            if (Buffer.ByteLength(data) != (long)rowBytes * Rows)
            {
                throw new ArgumentException("The data size does not match the matrix.", nameof(data));
            }

            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                CopyRows((byte*)handle.AddrOfPinnedObject(), rowBytes, (byte*)DataPointer, Step, rowBytes, Rows);
            }
            finally
            {
                handle.Free();
            }
        }

        public void CopyTo(IOutputArray dst)
        {
            var target = AsMat(dst);
            target.Create(Rows, Cols, Depth, NumberOfChannels);
            CopyRows((byte*)DataPointer, Step, (byte*)target.DataPointer, target.Step, Cols * ElementSize, Rows);
        }

        /// <summary>
        /// Writes alpha x value + beta of every element into dst at depth rtype (8-bit results
        /// are rounded and clipped to 0..255).
        /// </summary>
        public void ConvertTo(IOutputArray dst, DepthType rtype, double alpha = 1, double beta = 0)
        {
            var target = AsMat(dst);
            target.Create(Rows, Cols, rtype, NumberOfChannels);
            int count = Cols * NumberOfChannels;
            for (int r = 0; r < Rows; r++)
            {
                byte* src = (byte*)DataPointer + (long)r * Step;
                byte* dstRow = (byte*)target.DataPointer + (long)r * target.Step;
                for (int i = 0; i < count; i++)
                {
                    double value = Read(src, Depth, i) * alpha + beta;
                    switch (rtype)
                    {
                        case DepthType.Cv8U:
                            dstRow[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
                            break;
                        case DepthType.Cv32F:
                            ((float*)dstRow)[i] = (float)value;
                            break;
                        default:
                            ((double*)dstRow)[i] = value;
                            break;
                    }
                }
            }
        }

        protected override void DisposeObject()
        {
            FreeOwnedMemory();
            SetHeader(0, 0, DepthType.Cv8U, 0, IntPtr.Zero, 0);
        }

        internal static int DepthBytes(DepthType depth) =>
            depth == DepthType.Cv8U ? 1 : depth == DepthType.Cv32F ? 4 : 8;

        private static double Read(byte* row, DepthType depth, int index) =>
            depth == DepthType.Cv8U ? row[index] : depth == DepthType.Cv32F ? ((float*)row)[index] : ((double*)row)[index];

        private static Mat AsMat(IOutputArray dst) =>
            dst as Mat ?? throw new NotSupportedException("This stand-in writes only into a Mat or Matrix.");

        private static void CopyRows(byte* src, long srcStep, byte* dst, long dstStep, int rowBytes, int rows)
        {
            for (int r = 0; r < rows; r++)
            {
                Buffer.MemoryCopy(src + r * srcStep, dst + r * dstStep, rowBytes, rowBytes);
            }
        }

        private void SetHeader(int rows, int cols, DepthType type, int channels, IntPtr data, int step)
        {
            Rows = rows;
            Cols = cols;
            Depth = type;
            NumberOfChannels = channels;
            DataPointer = data;
            Step = step;
        }

        private void FreeOwnedMemory()
        {
            if (_ownedMemory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ownedMemory);
                _ownedMemory = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// A one-channel matrix of TDepth (byte, float or double) over caller memory.
    /// </summary>
    public class Matrix<TDepth> : Mat where TDepth : new()
    {
        public Matrix(int rows, int cols, IntPtr data, int step)
            : base(rows, cols, DepthOf(typeof(TDepth)), 1, data, step)
        {
        }

        private static DepthType DepthOf(Type type) =>
            type == typeof(byte) ? DepthType.Cv8U
            : type == typeof(float) ? DepthType.Cv32F
            : type == typeof(double) ? DepthType.Cv64F
            : throw new NotSupportedException($"Matrix of {type.Name} is not supported.");
    }

    /// <summary>
    /// A one-dimensional histogram: binSize rows of float counts over [range.Min, range.Max).
    /// </summary>
    public unsafe class DenseHistogram : Mat
    {
        private readonly RangeF _range;

        public DenseHistogram(int binSize, RangeF range)
        {
            _range = range;
            Create(binSize, 1, DepthType.Cv32F, 1);
            Clear();
        }

        /// <summary>
        /// Counts the pixels of the first image (the only source of a one-dimensional histogram)
        /// where the mask, if any, is nonzero. Without accumulate the bins are cleared first.
        /// </summary>
        public void Calculate<TDepth>(Image<Gray, TDepth>[] imgs, bool accumulate, Image<Gray, byte> mask)
            where TDepth : new()
        {
            if (!accumulate)
            {
                Clear();
            }

            var binOf = new int[256];
            for (int v = 0; v < 256; v++)
            {
                binOf[v] = v < _range.Min || v >= _range.Max ? -1 : (int)((v - _range.Min) * Rows / (_range.Max - _range.Min));
            }

            var pixels = imgs[0].Bytes;
            var maskPixels = mask?.Bytes;
            float* bins = (float*)DataPointer;
            for (int r = 0; r < pixels.GetLength(0); r++)
            {
                for (int c = 0; c < pixels.GetLength(1); c++)
                {
                    int bin = binOf[pixels[r, c, 0]];
                    if (bin >= 0 && (maskPixels == null || maskPixels[r, c, 0] != 0))
                    {
                        bins[bin]++;
                    }
                }
            }
        }

        private void Clear()
        {
            for (int i = 0; i < Rows; i++)
            {
                ((float*)DataPointer)[i] = 0;
            }
        }
    }
}
