/*
 * A GDI+ bitmap whose pixel memory is a pinned managed int array, so pixels can be read and
 * written as array elements without locking the bitmap. Each int is one 32-bit pixel, stored row
 * after row. Dispose must be called to release the bitmap and unpin the array.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BrimeZo
{
    public class DirectBitmap : IDisposable

    {

        public Bitmap Bitmap { get; private set; }

        public Int32[] Bits { get; private set; }

        public bool Disposed { get; private set; }

        public int Height { get; private set; }

        public int Width { get; private set; }

        protected GCHandle BitsHandle { get; private set; }

        public DirectBitmap(int width, int height)

        {
            // A zero width becomes a 1 by 1 image, whatever height was asked for.
            if (width == 0) { width = 1; height = 1; }
            Width = width;

            Height = height;

            Bits = new Int32[width * height];

            // Pinning stops the garbage collector from moving the array while the Bitmap points at
            // it.
            BitsHandle = GCHandle.Alloc(Bits, GCHandleType.Pinned);

            // The stride is the width times 4 bytes, which matches one int per pixel with no row
            // padding.
            Bitmap = new Bitmap(width, height, width * 4, PixelFormat.Format32bppPArgb, BitsHandle.AddrOfPinnedObject());

        }

        public void SetPixel(int x, int y, Color colour)

        {

            // Row-major index: in an image 100 pixels wide, (3, 2) is 3 + 2 × 100 = 203.
            // Coordinates are checked only by the array's own bounds.
            int index = x + (y * Width);

            int col = colour.ToArgb();

            Bits[index] = col;

        }

        public Color GetPixel(int x, int y)

        {

            int index = x + (y * Width);

            int col = Bits[index];

            Color result = Color.FromArgb(col);

            return result;

        }

        public void Dispose()

        {

            if (Disposed) return;

            Disposed = true;

            // The Bitmap is disposed before the handle is freed, because the Bitmap refers to the
            // pinned memory.
            Bitmap.Dispose();

            BitsHandle.Free();

        }

    }
}
