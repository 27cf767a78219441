/*
 * Exercises the app's WinForms windows directly: the countdown's timing and Esc key, the feedback
 * window's brightness keys and scores, the closing of the overlay frames, and the HUD's two
 * labels. Keys are delivered by calling the protected OnKeyDown through reflection, so the tests
 * need no real keyboard input or focus.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DryFireApp;
using Xunit;

namespace DryFire.Tests;

public class FormTests
{
    /// <summary>
    /// Invokes Control.OnKeyDown on the given control, as if the key had been pressed.
    /// </summary>
    private static void Press(Control control, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, new object[] { new KeyEventArgs(key) });

    [Fact]
    public void CountdownClosesItselfAndEscClosesItSooner()
    {
        var clock = Stopwatch.StartNew();
        // Application.Run blocks until the form closes, so the elapsed time measures how long the
        // countdown stays open: about one second for a countdown of 1.
        Application.Run(new CountdownForm(1, blackBackground: true));
        Assert.InRange(clock.Elapsed.TotalSeconds, 0.9, 5);

        var countdown = new CountdownForm(30);
        // BeginInvoke queues the Esc press on the message loop after the form is shown. A
        // countdown of 30 must then close in under 5 seconds.
        countdown.Shown += (sender, e) => countdown.BeginInvoke(new Action(() => Press(countdown, Keys.Escape)));
        clock.Restart();
        Application.Run(countdown);
        Assert.True(clock.Elapsed.TotalSeconds < 5);
    }

    [Fact]
    public void FeedbackBrightnessStaysInRangeAndScoresFollowTheMargin()
    {
        using var feedback = new FeedbackForm();
        // After ten presses up and ten presses down, the red channel is expected to sit at 255 and
        // 130, the ends of the brightness range.
        for (int i = 0; i < 10; i++) Press(feedback, Keys.Add);
        Assert.Equal(255, feedback.BackColor.R);
        for (int i = 0; i < 10; i++) Press(feedback, Keys.OemMinus);
        Assert.Equal(130, feedback.BackColor.R);

        // Reading Handle creates the window handle before ShowShot is called.
        _ = feedback.Handle;
        // lastScore is private, so it is read through reflection.
        FieldInfo score = typeof(FeedbackForm).GetField("lastScore", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var at = new System.Drawing.Point(300, 300);
        // Three shots at the same point, differing only in the last two arguments, are expected to
        // score 0, 50 and 100.
        feedback.ShowShot(new TestShot(at, 1, 40));
        Assert.Equal(0, score.GetValue(feedback));
        feedback.ShowShot(new TestShot(at, 40, 8));
        Assert.Equal(50, score.GetValue(feedback));
        feedback.ShowShot(new TestShot(at, 30, 40));
        Assert.Equal(100, score.GetValue(feedback));
    }

    [Fact]
    public void CloseAllClosesTheFramesAndHidesLaterOnes()
    {
        var frame = new BorderOverlayForm(new System.Drawing.Rectangle(0, 0, 300, 200));
        frame.Show();
        // CloseAll must dispose frames that are already open and also keep frames shown later
        // hidden. It therefore affects instances created after the call.
        BorderOverlayForm.CloseAll();
        Assert.True(frame.IsDisposed);

        using var later = new BorderOverlayForm(new System.Drawing.Rectangle(0, 0, 300, 200));
        later.Show();
        Assert.False(later.Visible);
    }

    [Fact]
    public void HudShowsBothLines()
    {
        using var hud = new HudOverlay();
        hud.Show();
        hud.Set("#1  (10, 20)  margen 12", "1 disparos");
        // Lets the HUD process pending messages before its labels are read. The two labels must
        // then be visible and must not overlap.
        Application.DoEvents();
        Label first = hud.Controls.OfType<Label>().Single(l => l.Text == "#1  (10, 20)  margen 12");
        Label second = hud.Controls.OfType<Label>().Single(l => l.Text == "1 disparos");
        Assert.True(first.Visible && second.Visible);
        Assert.False(first.Bounds.IntersectsWith(second.Bounds));
    }
}
