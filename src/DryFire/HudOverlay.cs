/*
 * Shows a small borderless, always-on-top results panel whose black background is made
 * see-through, leaving only the text visible. The constructor stacks six labels vertically and
 * hooks every control to the same drag handlers, so a press anywhere on the window lets it be
 * moved. Set updates the two main lines, and marshals to the UI thread once the window handle
 * exists.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace DryFire;

/// <summary>
/// Medidor flotante compacto de resultados. Ventana TOPMOST no activable
/// (WS_EX_NOACTIVATE: nunca toma el foco), arrastrable a mano.
/// Dibuja con Labels de Windows Forms.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HudOverlay : Form
{
    /// <summary>
    /// UseMnemonic is false so an "&amp;" in the shown text appears literally instead of marking a
    /// shortcut key.
    /// </summary>
    private readonly Label _line1 = new() { ForeColor = Color.White, AutoSize = true, BackColor = Color.Transparent, UseMnemonic = false };
    private readonly Label _line2 = new() { ForeColor = Color.White, AutoSize = true, BackColor = Color.Transparent, UseMnemonic = false };
    private readonly Label _info = new() { ForeColor = Color.FromArgb(178, 186, 199), AutoSize = true, BackColor = Color.Transparent, UseMnemonic = false };

    private bool _dragging;
    private Size _grabOffset;

    protected override bool ShowWithoutActivation => true;   // nunca toma el foco

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST.
            cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000008;
            return cp;
        }
    }

    public HudOverlay()
    {
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.Black;
        // Black is the transparency key, so the black background is see-through and only the
        // labels are drawn. Any black pixels in the text would also become see-through.
        TransparencyKey = Color.Black;

        // The header appends MeasurementState.Editor after a fixed "HUD" prefix.
        Label tag = new() { Text = "HUD  ·  " + MeasurementState.Editor, ForeColor = Color.FromArgb(242, 183, 45), AutoSize = true, BackColor = Color.Transparent, UseMnemonic = false, Font = new Font("Segoe UI", 8, FontStyle.Bold) };
        Label last = new() { Text = "ÚLTIMO DISPARO", ForeColor = Color.FromArgb(139, 148, 161), AutoSize = true, BackColor = Color.Transparent, UseMnemonic = false, Font = new Font("Segoe UI", 7, FontStyle.Bold) };
        Label trend = new() { Text = "TENDENCIA", ForeColor = Color.FromArgb(139, 148, 161), AutoSize = true, BackColor = Color.Transparent, UseMnemonic = false, Font = new Font("Segoe UI", 7, FontStyle.Bold) };

        _line1.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        _line2.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        _info.Font = new Font("Consolas", 8);

        Controls.AddRange(new Control[] { tag, last, _line1, _line2, trend, _info });
        // Positions follow this second list, not the AddRange order. Each control sits 2 px below
        // the previous one's preferred height, starting at y = 6 with x = 10.
        int top = 6;
        foreach (Control c in new Control[] { tag, last, _line1, trend, _line2, _info })
        {
            c.Location = new Point(10, top);
            top += c.PreferredSize.Height + 2;
        }
        // The window has a fixed size, so very long text is clipped rather than enlarging it.
        Size = new Size(330, 156);

        // Arrastrable en toda la ventana (clic + arrastre = reubicar).
        foreach (Control c in new Control[] { this, tag, last, _line1, _line2, trend, _info })
        {
            // The labels cover most of the form, so they need the handlers too; otherwise presses
            // on the text would not start a drag.
            AttachDrag(c);
        }
    }

    private void AttachDrag(Control c)
    {
        c.Cursor = Cursors.SizeAll;
        c.MouseDown += OnDragMouseDown;
        c.MouseMove += OnDragMouseMove;
        c.MouseUp += OnDragMouseUp;
    }

    /// <summary>Actualiza las dos líneas (vía BeginInvoke si el handle ya existe).</summary>
    public void Set(string line1, string line2 = "")
    {
        var update = new LabelUpdate { Owner = this, Line1 = line1, Line2 = line2 };
        if (IsHandleCreated)
        {
            // Once the handle exists, the labels are updated on the UI thread, so Set can be
            // called from any thread.
            BeginInvoke(new Action(update.ApplyText));
            return;
        }
        // Before the handle exists, there is no message loop to post to, so the text is set
        // directly.
        update.ApplyText();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _line1.Font?.Dispose();
            _line2.Font?.Dispose();
            _info.Font?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnDragMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _dragging = true;
            // Stores the cursor's offset from the window's top-left in screen coordinates. For
            // example, a window at (100,100) clicked at (130,110) gives an offset of (30,10).
            _grabOffset = new Size(Cursor.Position.X - Left, Cursor.Position.Y - Top);
        }
    }

    private void OnDragMouseMove(object? sender, MouseEventArgs e)
    {
        // Keeps that offset while moving: with the cursor at (200,300) and an offset of (30,10),
        // the window moves to (170,290).
        if (_dragging) Location = Cursor.Position - _grabOffset;
    }

    private void OnDragMouseUp(object? sender, MouseEventArgs e)
    {
        _dragging = false;
    }

    private sealed class LabelUpdate
    {
        public HudOverlay Owner = null!;
        public string Line1 = "";
        public string Line2 = "";

        internal void ApplyText()
        {
            // Runs on the UI thread when posted through BeginInvoke, or directly before the handle
            // exists.
            Owner._line1.Text = Line1;
            Owner._line2.Text = Line2;
        }
    }
}
