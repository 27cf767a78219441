/*
 * Runs whole sessions over generated videos and reads the shot count from the "Disparos: N" line
 * they print to the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using DryFireApp;
using Xunit;

namespace DryFire.Tests;

public class SessionTests
{
    /// <summary>
    /// Two flashes of gray 230 on a background of 20: frames 2–3 at x 80 and frames 7–8 at x 240.
    /// Each flash spans two frames but must count once.
    /// </summary>
    private static readonly (int, int, int, int, int)[] TwoDots = { (2, 3, 80, 120, 230), (7, 8, 240, 120, 230) };

    private static int CountShots(Action session)
    {
        // Console.Out is restored in finally, even when the session throws. A missing count fails
        // with the whole output as the message.
        TextWriter original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            session();
        }
        finally
        {
            Console.SetOut(original);
        }
        Match match = Regex.Match(output.ToString(), @"Disparos: (\d+)");
        Assert.True(match.Success, output.ToString());
        return int.Parse(match.Groups[1].Value);
    }

    [Fact]
    public void VideoFileSessionCountsEachFlashOnce()
    {
        string video = TestVideo.Write("session", 20, 12, 20, TwoDots);
        Assert.Equal(2, CountShots(() => VideoShotRunner.Run(30, video)));
    }

    [Fact]
    public void ThresholdAboveTheDotsCountsNothing()
    {
        string video = TestVideo.Write("session-dim", 20, 12, 20, TwoDots);
        // A threshold of 250 is above the dots' gray of 230, so no shot is expected.
        Assert.Equal(0, CountShots(() => VideoShotRunner.Run(30, video, threshold: 250)));
    }

    [Fact]
    public void StartLoopsTheVideoUntilItsTimerEndsTheSession()
    {
        // One second a pass (3 frames at 3 fps), one flash a pass.
        string video = TestVideo.Write("loop", 3, 3, 20, (1, 1, 160, 120, 230));
        var clock = Stopwatch.StartNew();
        // The arguments give a 3-second session that loops the video, so about three passes are
        // expected, yielding two or three shots.
        int shots = CountShots(() => Program2.Start(new[] { video, "3", "--loop" }));
        Assert.InRange(clock.Elapsed.TotalSeconds, 2.5, 10);
        Assert.InRange(shots, 2, 3);
    }
}
