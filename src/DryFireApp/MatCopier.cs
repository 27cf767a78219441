using OpenCvSharp;
using System.Runtime.Versioning;

namespace DryFireApp
{
    [SupportedOSPlatform("windows")]
    internal static class MatCopier
    {
        // Copies the pixel rows of a Mat into a byte buffer, row by row when the Mat is not continuous.
        private static void CopyPixels(Mat mat, byte[] buffer, int rowBytes, int rows)
        {
            // Continuous data is one block, so a single copy of rowBytes * rows bytes covers it.
            if (mat.IsContinuous())
            {
                System.Runtime.InteropServices.Marshal.Copy(mat.Data, buffer, 0, rowBytes * rows);
            }
            else
            {
                // Step is the byte distance between row starts and can exceed rowBytes, so each
                // row is copied into the packed buffer separately.
                long step = mat.Step();
                for (int row = 0; row < rows; row++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(mat.Data + (nint)(row * step), buffer, row * rowBytes, rowBytes);
                }
            }
        }
    }
}
