// Stand-in for OpenCvSharp.Extensions (the OpenCvSharp4.Extensions package is not served here):
// only BitmapConverter.ToMat, which really copies the bitmap's pixels into a new Mat.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Mat ToMat(Bitmap src)
        {
            // Unlike the library, indexed bitmaps throw here.
            MatType type = src.PixelFormat switch
            {
                PixelFormat.Format24bppRgb => MatType.CV_8UC3,
                PixelFormat.Format32bppRgb or PixelFormat.Format32bppArgb => MatType.CV_8UC4,
                _ => throw new NotSupportedException("Formato de píxel no soportado: " + src.PixelFormat),
            };
            BitmapData data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, src.PixelFormat);
            try
            {
                using var view = Mat.FromPixelData(src.Height, src.Width, type, data.Scan0, data.Stride);
                return view.Clone();
            }
            finally
            {
                src.UnlockBits(data);
            }
        }
    }
}
