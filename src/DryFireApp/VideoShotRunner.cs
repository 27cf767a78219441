/*
 * Starts a shot session from a video source and packs Mat pixel rows into a managed byte array.
 */
using OpenCvSharp;
using System.Runtime.Versioning;

namespace DryFireApp
{
    [SupportedOSPlatform("windows")]
    internal sealed partial class VideoShotRunner
    {
        private volatile bool stopRequested;
        private volatile int shotCount;
        private bool previewShown;

        public static void Run(double seconds, string source, bool preview = false, bool loop = false, int? threshold = null)
        {
            // Each call uses a fresh instance, so flags and counts never carry over between
            // sessions.
            new VideoShotRunner().RunSession(seconds, source, preview, loop, threshold);
        }

        // Copies the pixel rows of a Mat into a byte buffer, row by row when the Mat is not continuous.
        private static void CopyPixels(Mat mat, byte[] buffer, int rowBytes, int rows)
        {
            if (mat.IsContinuous())
            {
                System.Runtime.InteropServices.Marshal.Copy(mat.Data, buffer, 0, rowBytes * rows);
                return;
            }
            long step = mat.Step();
            for (int row = 0; row < rows; row++)
            {
                // Step is the Mat's byte distance between rows and may exceed rowBytes; each row
                // lands packed at row × rowBytes.
                System.Runtime.InteropServices.Marshal.Copy(mat.Data + (nint)(row * step), buffer, row * rowBytes, rowBytes);
            }
        }
    }
}
