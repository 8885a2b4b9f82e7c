// Stand-in for OpenCvSharp.Extensions.BitmapConverter (the OpenCvSharp4.Extensions package is not
// served here). Only ToBitmap is written, for the 8-bit three-channel BGR Mat that
// PhotoCutoutProcessor.GetPhoto hands it.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>
        /// Copies an 8-bit BGR Mat into a new 24bpp bitmap of the same size, row by row, since the
        /// Mat step and the bitmap stride may differ.
        /// </summary>
        public static Bitmap ToBitmap(this Mat src)
        {
            if (src.Type() != MatType.CV_8UC3)
                throw new NotSupportedException("Only CV_8UC3 is supported, got " + src.Type());

            int width = src.Width, height = src.Height;
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                var row = new byte[width * 3];
                for (int y = 0; y < height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(src.Ptr(y), row, 0, row.Length);
                    System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
    }
}
