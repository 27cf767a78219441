using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using OpenCvSharp;

namespace DryFire.Tests;

// Writes small MJPG videos for the tests: a flat background and, on some frames, a bright dot.
internal static class TestVideo
{
    public const int Width = 320, Height = 240;

    // As in the program: Mono's WinForms starts GTK 2 for its colours, which aborts once OpenCV has
    // loaded GTK 3, so WinForms starts first; then the stand-in camera loads OpenCV its own way.
    [ModuleInitializer]
    internal static void StartLikeTheProgram()
    {
        _ = Screen.PrimaryScreen.Bounds;
        DirectShowLib.DsDevice.GetDevicesOfCat(DirectShowLib.FilterCategory.VideoInputDevice);
    }

    public static string Write(string name, int fps, int frames, int background, params (int From, int To, int X, int Y, int Gray)[] dots)
    {
        // The path depends only on the name, so a rerun overwrites the file and tests with
        // distinct names never share one.
        string path = Path.Combine(Path.GetTempPath(), "dryfire-" + name + ".avi");
        // MJPG is lossy, so gray levels come back only approximately; the tests assert ranges
        // rather than exact values.
        using var writer = new VideoWriter(path, FourCC.MJPG, fps, new Size(Width, Height));
        using var frame = new Mat(Height, Width, MatType.CV_8UC3);
        for (int i = 0; i < frames; i++)
        {
            frame.SetTo(Scalar.All(background));
            foreach (var dot in dots)
            {
                // From and To are both inclusive; thickness -1 draws a filled circle of radius 5.
                if (i >= dot.From && i <= dot.To) Cv2.Circle(frame, new Point(dot.X, dot.Y), 5, Scalar.All(dot.Gray), -1);
            }
            writer.Write(frame);
        }
        return path;
    }
}
