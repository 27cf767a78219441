/*
 * Runs one live shot-detection session. It opens either a camera, when the source text parses as
 * an integer index, or a video file, and maps frame pixels onto the primary screen. It then opens
 * a feedback window along with countdown, border, HUD and optional preview windows. Once the
 * feedback window is shown, a background thread reads frames and finds the brightest pixel. It
 * counts a shot each time a bright, high-contrast spot appears at a point the detector's IsShotAt
 * does not claim, and reports it to the feedback window and HUD. Closing the feedback window ends
 * Application.Run, after which RunSession sets the stop flag shared with the thread, joins it and
 * disposes the windows, capture source and detector.
 */
using DryFire;
using OpenCvSharp;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DryFireApp
{
    internal sealed partial class VideoShotRunner
    {
        /// <summary>
        /// Brightness the brightest gray pixel must reach when the caller gives no threshold; the
        /// same level is shown as the feedback window's sensitivity.
        /// </summary>
        private const int DefaultThreshold = 200;
        // Cuánto más que la media del cuadro debe brillar el punto del láser.
        private const double MinContrast = 40.0;
        /// <summary>
        /// Passed to ShotDetector.ProcessFrame at the start of every detection pass.
        /// </summary>
        private const int DilateRadius = 3;

        // La sesión: abre la fuente, calibra, muestra las ventanas y detecta disparos
        // en un hilo aparte hasta que se cierra la pantalla de respuesta.
        private void RunSession(double seconds, string source, bool preview, bool loop, int? threshold)
        {
            int level = threshold ?? DefaultThreshold;
            // A source such as "0" is taken as a camera index; any text that is not an integer is
            // opened as a video file path.
            bool isCamera = int.TryParse(source, out int cameraIndex);
            DirectShowCapture? camera = null;
            VideoCapture? file = null;
            if (isCamera)
            {
                camera = new DirectShowCapture();
                if (!camera.Open(cameraIndex))
                {
                    camera.Dispose();
                    camera = null;
                }
            }
            else
            {
                file = new VideoCapture(source);
                if (!file.IsOpened())
                {
                    file.Dispose();
                    file = null;
                }
            }
            // Both branches null their object when opening fails, so reaching here with both null
            // means the source could not be opened and nothing is left to dispose.
            if (camera == null && file == null)
            {
                MessageBox.Show("No se pudo abrir la fuente de video: " + source, "DryFire Pruebas", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var frameSize = camera != null ? new System.Drawing.Size(camera.Width, camera.Height) : new System.Drawing.Size(file!.FrameWidth, file.FrameHeight);
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            var calibration = new GridCalibration(frameSize, screen);
            var detector = new ShotDetector();
            detector.Calibrate(calibration, frameSize, screen.Size);
            PointF topLeft = calibration.ToScreen(0, 0);
            PointF bottomRight = calibration.ToScreen(frameSize.Width - 1, frameSize.Height - 1);
            // ToScreen maps the last frame pixel onto the last screen pixel, so the +1 turns that
            // inclusive corner into an exclusive right and bottom: on a 1920×1080 screen at (0,0)
            // the corners map to (0,0) and (1919,1079), and the watched rectangle is 1920×1080.
            Rectangle watched = Rectangle.FromLTRB((int)topLeft.X, (int)topLeft.Y, (int)bottomRight.X + 1, (int)bottomRight.Y + 1);

            var feedback = new FeedbackForm { caption = source, sensitivity = level };
            var countdown = new CountdownForm(seconds, camera == null);
            var border = new BorderOverlayForm(watched);
            // The HUD sits 360 px in from the right edge and 40 px below the top of the primary
            // screen.
            var hud = new HudOverlay { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(screen.Right - 360, screen.Top + 40) };
            Form? previewForm = null;
            PictureBox? previewBox = null;
            if (preview)
            {
                previewBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
                previewForm = new Form
                {
                    Text = "Vista previa",
                    TopMost = true,
                    ShowInTaskbar = false,
                    FormBorderStyle = FormBorderStyle.SizableToolWindow,
                    StartPosition = FormStartPosition.Manual,
                    Location = new System.Drawing.Point(screen.Left + 40, screen.Bottom - 300),
                    ClientSize = new System.Drawing.Size(320, 240)
                };
                previewForm.Controls.Add(previewBox);
            }

            Thread? worker = null;
            // The worker starts only once the feedback window is on screen, and its BeginInvoke
            // calls post to that window; if the window is never shown, worker stays null and the
            // Join below is skipped.
            feedback.Shown += (sender, e) =>
            {
                countdown.Show();
                border.Show();
                hud.Show();
                worker = new Thread(() => DetectShots(camera, file, loop, level, calibration, detector, feedback, hud, previewForm, previewBox))
                {
                    IsBackground = true,
                    Name = "DetectarDisparos"
                };
                worker.Start();
            };
            // Blocks until the feedback window closes, whether the user closes it or the worker
            // does at the end of a non-looping file.
            Application.Run(feedback);

            // Stopping and joining the worker comes before any disposal, because the thread keeps
            // using the capture objects, detector and windows until it sees the flag.
            stopRequested = true;
            worker?.Join();
            BorderOverlayForm.CloseAll();
            countdown.Dispose();
            hud.Dispose();
            previewForm?.Dispose();
            feedback.Dispose();
            camera?.Dispose();
            file?.Dispose();
            detector.Dispose();
            Console.WriteLine($"Disparos: {shotCount}");
        }

        // Hilo de detección: refresca la máscara de pantalla, toma el cuadro siguiente y
        // cuenta un disparo por cada destello que aparece. Ninguna excepción sale de aquí.
        private void DetectShots(DirectShowCapture? camera, VideoCapture? file, bool loop, int level, GridCalibration calibration,
            ShotDetector detector, FeedbackForm feedback, HudOverlay hud, Form? previewForm, PictureBox? previewBox)
        {
            // Pacing interval for file playback: a 25 fps file gives 40 ms per frame, and a file
            // reporting no rate falls back to 30 fps, about 33.3 ms; the camera path never uses
            // it.
            double frameMs = 1000.0 / (file != null && file.Fps > 0 ? file.Fps : 30.0);
            var clock = Stopwatch.StartNew();
            long frameIndex = 0;
            bool dotVisible = false;
            double marginSum = 0.0;
            byte[]? pixels = null;
            using (var frame = new Mat())
            using (var gray = new Mat())
            using (var bgra = new Mat())
            {
                while (!stopRequested)
                {
                    try
                    {
                        detector.ProcessFrame(level, DilateRadius);
                        if (camera != null)
                        {
                            // Polls the camera every 2 ms until a frame arrives, and leaves at
                            // once if a stop is requested while waiting.
                            while (!camera.TryGetFrame(frame))
                            {
                                if (stopRequested)
                                {
                                    return;
                                }
                                Thread.Sleep(2);
                            }
                        }
                        else
                        {
                            if (!file!.Read(frame) || frame.Empty())
                            {
                                if (!loop)
                                {
                                    // At the end of a non-looping file, the worker closes the
                                    // feedback window on that window's thread, which ends
                                    // Application.Run in RunSession and starts the cleanup there.
                                    feedback.BeginInvoke(new Action(feedback.Close));
                                    return;
                                }
                                // Looping rewinds to the first frame and retries the read;
                                // frameIndex keeps counting, so pacing continues on the same clock
                                // without a burst.
                                file.Set(VideoCaptureProperties.PosFrames, 0);
                                continue;
                            }
                            // Each frame is due at frameIndex × frameMs after the start: at 40 ms
                            // per frame, frame 5 is due at 200 ms, so with 170 ms elapsed the
                            // thread sleeps 30 ms. When it is behind, it reads on without sleeping
                            // and catches up rather than dropping frames.
                            int wait = (int)(++frameIndex * frameMs - clock.Elapsed.TotalMilliseconds);
                            if (wait > 0)
                            {
                                Thread.Sleep(wait);
                            }
                        }

                        Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                        Cv2.MinMaxLoc(gray, out _, out double maxValue, out _, out OpenCvSharp.Point maxLoc);
                        double brightMargin = maxValue - level;
                        double contrastMargin = maxValue - Cv2.Mean(gray).Val0 - MinContrast;
                        // A dot needs the peak to reach the level and to stand at least
                        // MinContrast above the frame's mean: with level 200, a peak of 230 and a
                        // mean of 60, brightMargin is 30 and contrastMargin is 130, so it counts.
                        bool dot = brightMargin >= 0 && contrastMargin >= 0 && !detector.IsShotAt(maxLoc.X, maxLoc.Y);
                        // Only the frame where a dot first appears is a shot; a dot held over many
                        // frames counts once, and the next shot needs at least one frame without a
                        // dot.
                        if (dot && !dotVisible)
                        {
                            var shot = new TestShot(System.Drawing.Point.Round(calibration.ToScreen(maxLoc.X, maxLoc.Y)), contrastMargin, brightMargin);
                            int count = ++shotCount;
                            // The weaker of the two margins is reported (30 in the example above)
                            // and summed for the running average shown on the HUD.
                            double margin = Math.Min(contrastMargin, brightMargin);
                            marginSum += margin;
                            feedback.ShowShot(shot);
                            hud.Set($"#{count}  ({shot.Screen.X}, {shot.Screen.Y})  margen {margin:F0}",
                                $"{count} disparos  ·  margen medio {marginSum / count:F1}");
                        }
                        dotVisible = dot;

                        if (previewBox != null)
                        {
                            // Painting the shot area white only changes the preview image, since
                            // detection on this frame is already done.
                            detector.FillShotArea(frame, Scalar.All(255));
                            Cv2.CvtColor(frame, bgra, ColorConversionCodes.BGR2BGRA);
                            int rowBytes = bgra.Cols * 4;
                            // Allocated on the first previewed frame and reused for every later
                            // one.
                            pixels ??= new byte[rowBytes * bgra.Rows];
                            CopyPixels(bgra, pixels, rowBytes, bgra.Rows);
                            var bitmap = new Bitmap(bgra.Cols, bgra.Rows, PixelFormat.Format32bppRgb);
                            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                            // A 32-bit bitmap row is exactly width × 4 bytes, so the tightly
                            // packed buffer copies straight into the locked bits.
                            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                            bitmap.UnlockBits(data);
                            // The bitmap is handed to the UI thread, which owns it from here. That
                            // thread disposes it if the preview window is gone; otherwise it swaps
                            // it in and disposes the image it replaces.
                            feedback.BeginInvoke(new Action(() =>
                            {
                                if (previewForm!.IsDisposed)
                                {
                                    bitmap.Dispose();
                                    return;
                                }
                                Image old = previewBox.Image;
                                previewBox.Image = bitmap;
                                old?.Dispose();
                                // The preview window first appears when the first frame reaches
                                // it, not at session start.
                                if (!previewShown)
                                {
                                    previewShown = true;
                                    previewForm.Show();
                                }
                            }));
                        }
                    }
                    catch
                    {
                        // Any failure in a pass is swallowed; the loop ends only if the feedback
                        // window has been disposed, and otherwise the next pass runs.
                        if (feedback.IsDisposed)
                        {
                            return;
                        }
                    }
                }
            }
        }
    }
}
