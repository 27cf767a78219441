/*
 * Starts the application as a single instance: a second launch signals the running one to come to
 * the front and exits. After the license check, Start parses the command line, arms a timer that
 * ends the session after the given number of seconds, and runs the capture session.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows.Forms;

namespace DryFireApp;

[SupportedOSPlatform("windows")]
internal static class Program2
{
    internal const string SingleInstanceName = "Local\\DryFirePruebas.SingleInstance";
    internal const string WakeEventName = "Local\\DryFirePruebas.Wake";

    private const string Usage = "Uso: DryFireApp.exe [fuente] [segundos] [--preview] [--loop] [--umbral N]";

    /// <summary>
    /// Held in a static field so the mutex object stays alive, and owned, for the life of the
    /// process.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _wakeEvent;

    [STAThread]
    private static void Main(string[] args)
    {
        // Takes initial ownership: createdNew is false when another process in this session
        // already created the mutex.
        _singleInstanceMutex = new Mutex(true, SingleInstanceName, out bool createdNew);
        if (!createdNew)
        {
            // Ya hay una instancia abierta: se la despierta y esta termina.
            if (EventWaitHandle.TryOpenExisting(WakeEventName, out EventWaitHandle? wake))
            {
                using (wake) wake.Set();
            }
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        if (!LicenseValidator.IsLicensed())
        {
            MessageBox.Show("Este equipo no tiene una licencia válida de DryFire Pruebas.", "DryFire Pruebas",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, WakeEventName);
        // With executeOnlyOnce set to false, every Set from a later launch runs BringToFront again
        // on a thread-pool thread.
        ThreadPool.RegisterWaitForSingleObject(_wakeEvent, (_, _) => BringToFront(), null, Timeout.Infinite, false);

        Start(args);
    }

    // Trae al frente las ventanas abiertas, cada una en su propio hilo.
    private static void BringToFront()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
        {
            // BeginInvoke runs Activate on the thread that owns each form. A form whose handle is
            // gone throws, and it is skipped.
            try { form.BeginInvoke(new Action(form.Activate)); }
            catch { }
        }
    }

    /// <summary>
    /// Todo lo que va detrás de la licencia: lee <c>[fuente] [segundos] [--preview] [--loop] [--umbral N]</c>,
    /// programa el fin de la sesión a los <c>segundos</c> y corre la sesión.
    /// </summary>
    internal static void Start(string[] args)
    {
        string source = "0";
        double seconds = 30;
        bool preview = false, loop = false;
        int? threshold = null;
        int position = 0;
        // Flags can appear in any position. The first other argument is the source, and every
        // later one is parsed as seconds, with the last one winning. For example, "1 45 --umbral
        // 12" gives source "1", 45 seconds and a threshold of 12.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--preview":
                    preview = true;
                    break;
                case "--loop":
                    loop = true;
                    break;
                case "--umbral":
                    // The value after --umbral is consumed here through ++i, so the loop does not
                    // treat it as a positional argument.
                    if (i + 1 >= args.Length || !int.TryParse(args[++i], out int value))
                    {
                        MessageBox.Show(Usage, "DryFire Pruebas");
                        return;
                    }
                    threshold = value;
                    break;
                default:
                    if (position++ == 0)
                    {
                        source = args[i];
                    }
                    else if (!double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                    {
                        MessageBox.Show(Usage, "DryFire Pruebas");
                        return;
                    }
                    break;
            }
        }

        // The interval is in milliseconds, so 45 seconds becomes 45000 and 2.5 becomes 2500.
        var handler = new ExitTimerHandler { ExitTimer = new System.Windows.Forms.Timer { Interval = (int)(seconds * 1000) } };
        using (handler.ExitTimer)
        {
            handler.ExitTimer.Tick += handler.OnExitTick;
            handler.ExitTimer.Start();
            VideoShotRunner.Run(seconds, source, preview, loop, threshold);
        }
    }

    private sealed class ExitTimerHandler
    {
        public System.Windows.Forms.Timer ExitTimer = null!;

        internal void OnExitTick(object? sender, EventArgs e)
        {
            ExitTimer.Stop();
            // Stops the timer first so it cannot tick again, then ends this thread's message loop;
            // the using block disposes the timer once Run returns.
            Application.ExitThread();
        }
    }
}
