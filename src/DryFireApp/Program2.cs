using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows.Forms;

namespace DryFireApp;

[SupportedOSPlatform("windows")]
internal static class Program2
{
    internal const string SingleInstanceName = "Local\\DryFirePruebas.SingleInstance";
    internal const string WakeEventName = "Local\\DryFirePruebas.Wake";

    private static Mutex? _singleInstanceMutex;

    private sealed class ExitTimerHandler
    {
        public System.Windows.Forms.Timer ExitTimer = null!;

        internal void OnExitTick(object? sender, EventArgs e)
        {
            ExitTimer.Stop();
            Application.ExitThread();
        }
    }
}
