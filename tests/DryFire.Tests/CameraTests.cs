/*
 * Checks the capture wrapper against a generated video that is passed in through the
 * DRYFIRE_CAMERA_VIDEO environment variable. The tests cover the chosen mode, frame delivery and
 * brightness under manual and automatic exposure. They also check that opening fails once the
 * variable is cleared.
 */
using System;
using System.Diagnostics;
using DryFire;
using OpenCvSharp;
using Xunit;

namespace DryFire.Tests;

public class CameraTests
{
    /// <summary>
    /// Polls TryGetFrame until the requested number of frames arrive, sleeping 5 ms after each miss
    /// and failing after 10 seconds. It returns the mean of the first channel of the last frame
    /// only.
    /// </summary>
    private static double NextMean(DirectShowCapture camera, Mat frame, int frames = 1)
    {
        var clock = Stopwatch.StartNew();
        for (int got = 0; got < frames;)
        {
            Assert.True(clock.Elapsed.TotalSeconds < 10, "la cámara no entrega cuadros");
            if (camera.TryGetFrame(frame)) got++;
            else System.Threading.Thread.Sleep(5);
        }
        return Cv2.Mean(frame).Val0;
    }

    [Fact]
    public void OpensTheBestModeDeliversFramesAndFollowsExposure()
    {
        // The video has a flat gray 100 background, so a normal frame is expected to average about
        // 100.
        Environment.SetEnvironmentVariable("DRYFIRE_CAMERA_VIDEO", TestVideo.Write("camera", 20, 20, 100));
        try
        {
            using var camera = new DirectShowCapture();
            Assert.True(camera.Open(0));
            Assert.Equal("160x120@20 MJPG", camera.ModeInfo);

            using var frame = new Mat();
            double normal = NextMean(camera, frame);
            // A second call made straight after a frame was taken is expected to find no new
            // frame.
            Assert.False(camera.TryGetFrame(frame));
            Assert.Equal(new Size(160, 120), frame.Size());

            // Manual exposure -8 is expected to pull the mean down to 15–35, and auto exposure to
            // bring it back to 90–110.
            camera.SetExposureManual(-8);
            double dark = NextMean(camera, frame, 3);
            camera.SetExposureAuto();
            double back = NextMean(camera, frame, 3);

            Assert.InRange(normal, 90, 110);
            Assert.InRange(dark, 15, 35);
            Assert.InRange(back, 90, 110);
        }
        finally
        {
            // Cleared in finally so that later tests open with no video listed.
            Environment.SetEnvironmentVariable("DRYFIRE_CAMERA_VIDEO", null);
        }
    }

    [Fact]
    public void OpenFailsWhenNoCameraIsListed()
    {
        using var camera = new DirectShowCapture();
        Assert.False(camera.Open(0));
    }
}
