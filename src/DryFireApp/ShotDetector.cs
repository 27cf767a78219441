/*
 * Turns live screen captures into a bright-spot mask in the coordinate space of a calibration
 * grid. Calibrate must run first: it builds per-cell remap tables from grid positions to screen
 * positions, and until then ProcessFrame does nothing. Each ProcessFrame grabs a grayscale screen
 * image, warps it to grid size, thresholds and optionally dilates it, then publishes the warped
 * image and the mask under a lock. TryGetFrame, IsShotAt and FillShotArea read those shared Mats
 * under the same lock.
 */
using DryFire;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Drawing;
using System.Runtime.Versioning;

namespace DryFireApp
{
    [SupportedOSPlatform("windows")]
    internal sealed class ShotDetector : IDisposable
    {
        private bool calibrated;
        private System.Drawing.Size screenSize;
        private Bitmap screenBitmap;
        private Graphics screenGraphics;
        private DxgiScreenCapture dxgiCapture;
        /// <summary>
        /// Consecutive DXGI capture failures; once it reaches five, only GDI capture is used for
        /// the rest of the detector's life.
        /// </summary>
        private int dxgiFailures;

        // Grid→screen warp maps, kept as Mats for Cv2.Remap.
        // Calibrate disposes the previous instances before assigning new ones.
#pragma warning disable CA2213 // Disposed in Dispose
        private Mat mapX = new Mat();
        private Mat mapY = new Mat();
#pragma warning restore CA2213

        // Capture buffers are fully overwritten on every capture, so they are reused
        // instead of allocated per frame.
        private readonly Mat grayCapture = new Mat();
        private readonly Mat screenGray = new Mat();

        // Guards the bright-area mask and the warped screen shared with readers.
        private readonly object sync = new object();
        private readonly Mat brightMask = new Mat();
        private readonly Mat warpedScreen = new Mat();

        public bool IsCalibrated => calibrated;

        public void Calibrate(GridCalibration calibration, System.Drawing.Size gridSize, System.Drawing.Size screen)
        {
            screenSize = screen;
            int width = gridSize.Width;
            int height = gridSize.Height;
            float[] xs = new float[width * height];
            float[] ys = new float[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Each grid cell stores the screen coordinate it samples, so the maps have
                    // grid size, not screen size.
                    var point = calibration.ToScreen(x, y);
                    xs[y * width + x] = point.X;
                    ys[y * width + x] = point.Y;
                }
            }
            mapX.Dispose();
            mapY.Dispose();
            mapX = Mat.FromPixelData(height, width, MatType.CV_32FC1, xs);
            mapY = Mat.FromPixelData(height, width, MatType.CV_32FC1, ys);
            // ProcessFrame skips all work until this is set.
            calibrated = true;
        }

        public void ProcessFrame(int threshold, int dilateRadius)
        {
            if (!calibrated || screenSize.Width <= 0)
            {
                return;
            }
            if (!CaptureScreen())
            {
                return;
            }
            using (var warped = new Mat())
            {
                // Grid cells whose screen coordinate falls outside the capture read as 0, so they
                // never pass the threshold.
                Cv2.Remap(screenGray, warped, mapX, mapY, InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(0));
                using (var mask = new Mat())
                {
                    // Pixels strictly above the threshold become 255, all others 0.
                    Cv2.Threshold(warped, mask, threshold, 255, ThresholdTypes.Binary);
                    if (dilateRadius > 0)
                    {
                        // The kernel is a (2r+1)-pixel ellipse, e.g. radius 3 gives 7×7, widening
                        // each bright spot by about r pixels.
                        using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(dilateRadius * 2 + 1, dilateRadius * 2 + 1)))
                        {
                            Cv2.Dilate(mask, mask, kernel);
                        }
                    }
                    // Mask and warped frame are published together, so readers never pair a mask
                    // with the image of another frame.
                    lock (sync)
                    {
                        mask.CopyTo(brightMask);
                        warped.CopyTo(warpedScreen);
                    }
                }
            }
        }

        private bool CaptureScreen()
        {
            if (dxgiFailures < 5)
            {
                if (dxgiCapture == null)
                {
                    dxgiCapture = CreateDxgiCapture();
                }
                if (dxgiCapture != null && dxgiCapture.TryGetGray(grayCapture, 20))
                {
                    // A successful grab resets the count, so only five failures in a row switch to
                    // GDI.
                    dxgiFailures = 0;
                    if (grayCapture.Width == screenSize.Width && grayCapture.Height == screenSize.Height)
                    {
                        grayCapture.CopyTo(screenGray);
                    }
                    else
                    {
                        // Scaled to the calibrated screen size when the DXGI frame has other
                        // dimensions, because the remap tables hold coordinates for that size.
                        Cv2.Resize(grayCapture, screenGray, new OpenCvSharp.Size(screenSize.Width, screenSize.Height), 0, 0, InterpolationFlags.Linear);
                    }
                    return true;
                }
                // A failed capture object is discarded, and a new one is created on the next call.
                dxgiCapture?.Dispose();
                dxgiCapture = null;
                dxgiFailures++;
            }
            return CaptureScreenGdi();
        }

        private static DxgiScreenCapture CreateDxgiCapture()
        {
            var capture = new DxgiScreenCapture();
            if (capture.Init())
            {
                return capture;
            }
            capture.Dispose();
            return null;
        }

        // Portable screen capture (Graphics.CopyFromScreen); used when DXGI fails.
        private bool CaptureScreenGdi()
        {
            if (screenBitmap == null)
            {
                // Created lazily at the first GDI capture and reused; its size is fixed from the
                // screen size given to Calibrate.
                screenBitmap = new Bitmap(screenSize.Width, screenSize.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                screenGraphics = Graphics.FromImage(screenBitmap);
            }
            screenGraphics.CopyFromScreen(0, 0, 0, 0, screenSize);
            using (var frame = BitmapConverter.ToMat(screenBitmap))
            {
                // The 24-bit bitmap converts to a three-channel BGR Mat, hence BGR2GRAY.
                Cv2.CvtColor(frame, screenGray, ColorConversionCodes.BGR2GRAY);
                return true;
            }
        }

        public bool TryGetFrame(Mat outMat)
        {
            lock (sync)
            {
                // An empty Mat means no frame has been processed yet.
                if (warpedScreen.Empty())
                    return false;
                warpedScreen.CopyTo(outMat);
                return true;
            }
        }

        public bool IsShotAt(int x, int y)
        {
            lock (sync)
            {
                if (brightMask.Empty() || x < 0 || y < 0 || x >= brightMask.Cols || y >= brightMask.Rows)
                    return false;
                // The mask is indexed row first, and x, y are grid coordinates, not screen ones.
                return brightMask.At<byte>(y, x) > 0;
            }
        }

        public void FillShotArea(Mat outMat, Scalar whiteColor)
        {
            lock (sync)
            {
                // Paints only when the target has the mask's grid size; any other size is left
                // untouched.
                if (!brightMask.Empty() && brightMask.Size() == outMat.Size())
                    outMat.SetTo(whiteColor, brightMask);
            }
        }

        public void Dispose()
        {
            mapX.Dispose();
            mapY.Dispose();

            screenGraphics?.Dispose();
            screenBitmap?.Dispose();
            dxgiCapture?.Dispose();
            grayCapture.Dispose();
            screenGray.Dispose();

            // Taken so that a reader holding the lock finishes before the shared Mats are freed.
            lock (sync)
            {
                brightMask.Dispose();
                warpedScreen.Dispose();
            }
        }
    }
}
