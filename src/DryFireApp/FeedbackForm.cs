/*
 * Shows a full-screen light-gray result screen that receives detected test shots, marks the latest
 * hit with a red crosshair and its score, and keeps a running count and mean. ShowShot may be
 * called from any thread: it turns a shot's weaker margin into a 0–100 score, updates the totals,
 * plays a short in-memory beep and repaints, marshalling to the UI thread when needed. The caption
 * and sensitivity fields are set from outside and appear in the header line. Plus and minus change
 * the background brightness, Escape or the button close the form, and closing stops any sound
 * still playing.
 */
using DryFire;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Windows.Forms;

namespace DryFireApp
{
    [SupportedOSPlatform("windows")]
    internal sealed class FeedbackForm : Form
    {
        // PlaySound flags.
        private const uint SoundAsync = 1u;
        private const uint SoundNoDefault = 2u;
        private const uint SoundMemory = 4u;

        /// <summary>
        /// Latest hit in client coordinates; null until the first shot, which keeps the crosshair
        /// hidden.
        /// </summary>
        private Point? lastShot;
        private int lastScore;
        private int shotCount;
        private double scoreSum;
        public double sensitivity;
        private bool cursorHidden;
        /// <summary>
        /// Gray level of the background, kept between 130 and 255 by the key handler.
        /// </summary>
        private int brightness;
        private readonly Button closeButton;
        /// <summary>
        /// Complete WAV file built once in the constructor and replayed from memory for every shot.
        /// </summary>
        private readonly byte[] beepSound;
        public string caption;

        [DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
        private static extern bool PlaySound(byte[] sound, nint module, uint flags);

        public FeedbackForm()
        {
            brightness = 190;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;
            BackColor = Color.FromArgb(brightness, brightness, brightness);
            DoubleBuffered = true;
            KeyPreview = true;
            KeyDown += HandleKeyDown;
            closeButton = new Button
            {
                Text = "Cerrar",
                Size = new Size(140, 44),
                Location = new Point(ClientSize.Width - 160, ClientSize.Height - 64),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                BackColor = Color.DimGray,
                ForeColor = Color.White
            };
            closeButton.Click += CloseButtonClick;
            Controls.Add(closeButton);
            beepSound = CreateBeep();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Guarded so an empty session shows a mean of 0 instead of dividing by zero.
            double mean = shotCount > 0 ? scoreSum / shotCount : 0.0;
            using (var font = new Font("Segoe UI", 18f, FontStyle.Bold))
            {
                g.DrawString($"{caption}  ·  umbral {sensitivity:F0}  ·  disparos {shotCount}  ·  último {lastScore}  ·  media {mean:F0}   (+/- brillo, Esc)", font, Brushes.Black, 12f, 10f);
            }
            if (lastShot is Point p)
            {
                using (var pen = new Pen(Color.DarkRed, 3f))
                {
                    // A 28 px circle with 48 px cross lines, both centred on the hit; the score
                    // text sits 18 px down and right.
                    g.DrawEllipse(pen, p.X - 14, p.Y - 14, 28, 28);
                    g.DrawLine(pen, p.X - 24, p.Y, p.X + 24, p.Y);
                    g.DrawLine(pen, p.X, p.Y - 24, p.X, p.Y + 24);
                }
                using (var font = new Font("Segoe UI", 14f, FontStyle.Bold))
                {
                    g.DrawString(lastScore.ToString(), font, Brushes.DarkRed, p.X + 18, p.Y + 18);
                }
            }
        }

        private void RestoreCursor(bool afterShot)
        {
            if (cursorHidden)
            {
                Cursor.Show();
                cursorHidden = false;
            }
        }

        private void CenterCursorOnButton()
        {
            try
            {
                // Converts the button centre from client to screen coordinates; a failure to move
                // the cursor is ignored.
                Cursor.Position = PointToScreen(new Point(closeButton.Left + closeButton.Width / 2, closeButton.Top + closeButton.Height / 2));
            }
            catch
            {
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            RestoreCursor(false);
            CenterCursorOnButton();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (e.Delta > 0)
            {
                RestoreCursor(false);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            RestoreCursor(false);
            try
            {
                // A null sound with no flags stops any beep still playing asynchronously before
                // the form goes away.
                PlaySound(null, IntPtr.Zero, 0u);
            }
            catch
            {
            }
            base.OnFormClosed(e);
        }

        // Short 1500 Hz beep with a linear fade, as a 16-bit mono 44.1 kHz WAV in memory.
        private static byte[] CreateBeep()
        {
            // 1543 samples at 44100 Hz give about 35 ms of sound.
            int sampleCount = 1543;
            byte[] samples = new byte[sampleCount * 2];
            for (int i = 0; i < sampleCount; i++)
            {
                // Amplitude falls linearly from 1 toward 0; peaks of 9000 stay well inside the
                // 16-bit range.
                double fade = 1.0 - (double)i / sampleCount;
                short value = (short)(Math.Sin(2 * Math.PI * 1500 * i / 44100.0) * fade * 9000.0);
                samples[i * 2] = (byte)(value & 0xFF);
                samples[i * 2 + 1] = (byte)((value >> 8) & 0xFF);
            }
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: the 36 header bytes that follow
            // plus the sample data.
            writer.Write(36 + samples.Length);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            // Sample rate, then byte rate 44100 × 2 bytes = 88200, then block align 2 and 16 bits
            // per sample.
            writer.Write(44100);
            writer.Write(88200);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples.Length);
            writer.Write(samples);
            writer.Flush();
            return stream.ToArray();
        }

        public void ShowShot(TestShot shot)
        {
            // Shots arriving before the window handle exists or after disposal are dropped, since
            // PointToClient and BeginInvoke need a live handle.
            if (IsDisposed)
            {
                return;
            }
            if (!IsHandleCreated)
            {
                return;
            }
            Action apply = () =>
            {
                lastShot = PointToClient(shot.Screen);
                // The weaker of the two margins decides the score.
                double margin = Math.Min(shot.ContrastMargin, shot.BrightMargin);
                // Maps margin 2 to 0 and 14 to 100, clamped outside that range; e.g. margin 8
                // gives (8 − 2) / 12 × 100 = 50.
                lastScore = (int)Math.Round(Math.Max(0.0, Math.Min(100.0, (margin - 2.0) / 12.0 * 100.0)));
                shotCount++;
                scoreSum += lastScore;
                try
                {
                    // Async from memory, with no fallback system sound; exceptions are ignored so
                    // scoring continues.
                    PlaySound(beepSound, IntPtr.Zero, SoundAsync | SoundNoDefault | SoundMemory);
                }
                catch
                {
                }
                RestoreCursor(true);
                Invalidate();
            };
            if (InvokeRequired)
            {
                try
                {
                    // Queued to the UI thread; an exception, such as the handle being destroyed in
                    // between, is swallowed and that shot is lost.
                    BeginInvoke(apply);
                }
                catch
                {
                }
            }
            else
            {
                apply();
            }
        }

        private void CloseButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                return;
            }
            if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus)
            {
                // Steps of 15 from 190 reach 250 and then cap at 255; going down, four steps reach
                // the floor of 130.
                brightness = Math.Min(255, brightness + 15);
                BackColor = Color.FromArgb(brightness, brightness, brightness);
                Invalidate();
                return;
            }
            if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus)
            {
                brightness = Math.Max(130, brightness - 15);
                BackColor = Color.FromArgb(brightness, brightness, brightness);
                Invalidate();
            }
        }
    }
}
