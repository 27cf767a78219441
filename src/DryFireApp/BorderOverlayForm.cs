/*
 * Draws a yellow frame around a screen rectangle in a borderless window that ignores clicks and
 * never takes focus. Every instance is tracked in a static list so CloseAll can dispose them all
 * at once. After CloseAll, the static Suppressed flag keeps later frames hidden and unpainted.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace DryFireApp;

/// <summary>
/// Marco amarillo sin bordes, siempre encima y transparente a los clics, que
/// rodea una región de pantalla. <see cref="CloseAll"/> cierra todos los marcos
/// abiertos y suprime los que se intenten mostrar después.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class BorderOverlayForm : Form
{
    /// <summary>
    /// Forms add themselves in the constructor and remove themselves in Dispose.
    /// </summary>
    private static readonly List<BorderOverlayForm> _instances = new();

    private readonly int _thickness;

    public static bool Suppressed { get; private set; }

    public static void CloseAll()
    {
        // Nothing in this class sets Suppressed back to false, so suppression lasts for the rest
        // of the process.
        Suppressed = true;
        // The loop iterates a copy because each Dispose removes the form from _instances. A
        // failure on one form does not stop the others.
        foreach (BorderOverlayForm form in _instances.ToArray())
        {
            try
            {
                form.Invalidate();
                form.Hide();
                form.Close();
                form.Dispose();
            }
            catch { }
        }
        _instances.Clear();
    }

    protected override void SetVisibleCore(bool value)
    {
        // Every attempt to show a form, including Show() on a new one, becomes a hide while
        // suppressed.
        base.SetVisibleCore(value && !Suppressed);
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_TOPMOST.
            cp.ExStyle |= 0x080800A8;
            return cp;
        }
    }

    public BorderOverlayForm(Rectangle bounds, int thickness = 26)
    {
        _thickness = thickness;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        BackColor = Color.Magenta;
        // The magenta interior is the transparency key, so only the yellow bars are visible.
        TransparencyKey = Color.Magenta;
        _instances.Add(this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Suppressed) return;

        Graphics g = e.Graphics;
        int t = _thickness;
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        using var brush = new SolidBrush(Color.FromArgb(255, 255, 0));
        // Four filled bars of thickness t along the edges. For an 800x600 client area with t = 26,
        // the top bar is y 0–26, the bottom bar y 574–600, the left bar x 0–26 and the right bar x
        // 774–800.
        g.FillRectangle(brush, 0, 0, w, t);
        g.FillRectangle(brush, 0, h - t, w, t);
        g.FillRectangle(brush, 0, 0, t, h);
        g.FillRectangle(brush, w - t, 0, t, h);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Keeps the static list from holding disposed forms.
            try { _instances.Remove(this); }
            catch { }
        }
        base.Dispose(disposing);
    }
}
