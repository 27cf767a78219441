/*
 * Shows a full-screen, borderless, topmost countdown overlay on the primary screen that closes
 * after a set number of seconds or on Escape. A Stopwatch started at construction drives
 * everything: a 15 ms timer repaints until the elapsed time reaches the duration, and each paint
 * derives every animation position and the remaining seconds from that same elapsed value. When
 * the form is first shown it forces itself to the foreground, and only then starts the timer.
 * Painting draws either a plain black screen with a small dim caption, or moving gray shapes,
 * scrolling stripes, periodic white flashes and a large centred caption.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace DryFireApp
{
    [SupportedOSPlatform("windows")]
    internal sealed class CountdownForm : Form
    {
        /// <summary>
        /// Countdown length in seconds, compared against the stopwatch, so zero or a negative value
        /// closes the form on the first tick.
        /// </summary>
        private readonly double duration;
        private readonly bool blackBackground;

        // SetWindowPos flags.
        private const uint SwpNoMove = 2u;
        private const uint SwpNoSize = 1u;
        private const uint SwpShowWindow = 64u;

        /// <summary>
        /// HWND_TOPMOST: passed as the insert-after handle, it places the window above all
        /// non-topmost windows.
        /// </summary>
        private static readonly nint HwndTopmost = new IntPtr(-1);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint window, nint processId);

        [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern bool AttachThreadInput(uint attach, uint attachTo, bool doAttach);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(nint window);

        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        private static extern bool BringWindowToTop(nint window);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Started when the form is constructed, not when it is shown, so any delay before Shown
        /// fires is taken out of the countdown.
        /// </summary>
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        /// <summary>
        /// Windows Forms timer, so ticks run on the UI thread and can call Close and Invalidate
        /// directly.
        /// </summary>
        private readonly Timer timer = new Timer();

        public CountdownForm(double seconds, bool blackBackground = false)
        {
            duration = seconds;
            this.blackBackground = blackBackground;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;
            TopMost = true;
            BackColor = Color.Black;
            DoubleBuffered = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            KeyDown += HandleKeyDown;
            timer.Interval = 15;
            timer.Tick += TimerTick;
            Shown += FormShown;
        }

        // Makes the overlay take keyboard focus: SetWindowPos topmost, then
        // attach input queues so SetForegroundWindow works even from background.
        private void ForceForeground()
        {
            // Any interop failure is swallowed so the countdown still runs when focus cannot be
            // taken.
            try
            {
                SetWindowPos(Handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpShowWindow);
                // Passing IntPtr.Zero skips the process id; only the thread id of the current
                // foreground window is needed.
                uint foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
                uint currentThread = GetCurrentThreadId();
                AttachThreadInput(foregroundThread, currentThread, true);
                BringWindowToTop(Handle);
                SetForegroundWindow(Handle);
                Activate();
                AttachThreadInput(foregroundThread, currentThread, false);
            }
            catch
            {
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // All positions below are functions of this one time value, so animation speed does
            // not depend on how often the timer fires.
            double t = elapsed.Elapsed.TotalSeconds;
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            g.Clear(Color.Black);
            if (blackBackground)
            {
                // Clamped so the caption never shows a negative count; F0 rounds, so 4.6 seconds
                // left displays as 5.
                double remaining = Math.Max(0, duration - t);
                using (var font = new Font("Segoe UI", 16f, FontStyle.Bold))
                {
                    g.DrawString($"DISPARÁ (fondo negro)  ·  {remaining:F0}s   (Esc)", font, Brushes.DimGray, 12f, 10f);
                }
            }
            else
            {
                // Whole-screen white flash during the first 40 ms of every 2.5 s cycle, e.g. at t
                // = 5.02 (5.02 % 2.5 = 0.02); at 15 ms ticks that is two or three frames.
                if (t % 2.5 < 0.04)
                {
                    g.FillRectangle(Brushes.White, 0, 0, width, height);
                }
                for (int i = 0; i < 4; i++)
                {
                    double phase = i * 1.7;
                    // Centres swing within 5%..95% of the width and 10%..90% of the height; the
                    // 1.7 phase step keeps the four circles apart.
                    int x = (int)(width * (0.5 + 0.45 * Math.Sin(t * 0.7 + phase)));
                    int y = (int)(height * (0.5 + 0.4 * Math.Cos(t * 0.5 + phase * 1.3)));
                    int radius = 70 + i * 30;
                    int gray = 150 + i * 25;
                    using (var brush = new SolidBrush(Color.FromArgb(gray, gray, gray)))
                    {
                        g.FillEllipse(brush, x - radius, y - radius, 2 * radius, 2 * radius);
                    }
                }
                int stripeWidth = 90;
                int period = stripeWidth * 2;
                // Stripes scroll right at 320 px/s and wrap every 180 px: at t = 1 s, offset = 320
                // % 180 = 140.
                int offset = (int)(t * 320.0) % period;
                using (var stripeBrush = new SolidBrush(Color.FromArgb(205, 205, 205)))
                {
                    // Starting one period left of the edge lets a partly visible stripe fill the
                    // left margin as the pattern moves.
                    for (int x = -period + offset; x < width; x += period)
                    {
                        g.FillRectangle(stripeBrush, x, 0, stripeWidth, height / 6);
                    }
                }
                for (int i = 0; i < 5; i++)
                {
                    double phase = i * 1.3;
                    int x = (int)(width * (0.5 + 0.46 * Math.Sin(t * (1.1 + i * 0.2) + phase)));
                    int y = (int)(height * (0.5 + 0.44 * Math.Cos(t * (0.9 + i * 0.17) + phase * 1.2)));
                    int size = 40 + i % 3 * 20;
                    int gray = 200 + i % 2 * 55;
                    using (var brush = new SolidBrush(Color.FromArgb(gray, gray, gray)))
                    {
                        g.FillRectangle(brush, x - size / 2, y - size / 2, size, size);
                    }
                }
                double remaining = Math.Max(0, duration - t);
                using (var font = new Font("Segoe UI", 20f, FontStyle.Bold))
                {
                    string text = $"DISPARÁ  ·  {remaining:F0}s   (Esc para cortar)";
                    SizeF textSize = g.MeasureString(text, font);
                    float left = (width - textSize.Width) / 2f;
                    // The black box, padded 8 px on each side, keeps the yellow caption readable
                    // over the moving shapes.
                    g.FillRectangle(Brushes.Black, left - 8f, 6f, textSize.Width + 16f, textSize.Height + 6f);
                    g.DrawString(text, font, Brushes.Yellow, left, 9f);
                }
            }
        }

        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }

        private void TimerTick(object sender, EventArgs e)
        {
            // Checked before repainting, so no frame is drawn past the deadline; stopping the
            // timer first prevents another tick while closing.
            if (elapsed.Elapsed.TotalSeconds >= duration)
            {
                timer.Stop();
                Close();
                return;
            }
            Invalidate();
        }

        private void FormShown(object sender, EventArgs e)
        {
            ForceForeground();
            timer.Start();
        }
    }
}
