/*
 * Checks the mapping between grid and screen, and that bright screen areas become a shot mask that
 * can be painted into a frame.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DryFireApp;
using OpenCvSharp;
using Xunit;

namespace DryFire.Tests;

public class ScreenMaskTests
{
    [Fact]
    public void CalibrationPutsTheFrameCornersOnTheScreenCorners()
    {
        var calibration = new GridCalibration(new System.Drawing.Size(320, 240), new Rectangle(100, 50, 800, 600));
        Assert.Equal(new PointF(100, 50), calibration.ToScreen(0, 0));
        // With a 320x240 grid on an 800x600 rectangle at (100, 50), the last cell maps to 899 =
        // 100 + 800 − 1 and 649 = 50 + 600 − 1. That is the last pixel inside the rectangle, not
        // one past it.
        Assert.Equal(new PointF(899, 649), calibration.ToScreen(319, 239));
    }

    [Fact]
    public void BrightScreenAreasAreMaskedAndPaintedWhite()
    {
        Rectangle screen = Screen.PrimaryScreen.Bounds;
        // The grid is a quarter of the screen, so the white area at 400,200 of size 400x400
        // becomes 100,50 of size 100x100 in grid cells. That gives the bounds and the count of
        // about 10,000 asserted below.
        var grid = new System.Drawing.Size(screen.Width / 4, screen.Height / 4);
        var whiteArea = new Rectangle(400, 200, 400, 400);
        using var white = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = whiteArea, BackColor = Color.White };
        white.Show();
        // Pumps messages for about 200 ms so the white form is painted before the detector runs.
        for (int i = 0; i < 10; i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        using var detector = new ShotDetector();
        detector.Calibrate(new GridCalibration(grid, screen), grid, screen.Size);
        detector.ProcessFrame(200, 0);

        // (150, 100) lies inside the masked 100..200 by 50..150 block, and (40, 100) lies outside
        // it.
        Assert.True(detector.IsShotAt(150, 100));
        Assert.False(detector.IsShotAt(40, 100));
        using var frame = new Mat(grid.Height, grid.Width, MatType.CV_8UC3, Scalar.All(0));
        detector.FillShotArea(frame, Scalar.All(255));
        using var painted = frame.CvtColor(ColorConversionCodes.BGR2GRAY);
        // The bounding rectangle of the nonzero gray pixels is the painted area, with about a
        // pixel of tolerance.
        Rect bounds = Cv2.BoundingRect(painted);
        Assert.InRange(bounds.X, 99, 101);
        Assert.InRange(bounds.Y, 49, 51);
        Assert.InRange(bounds.Width, 98, 101);
        Assert.InRange(bounds.Height, 98, 101);
        Assert.InRange(Cv2.CountNonZero(painted), 9500, 10100);
    }
}
