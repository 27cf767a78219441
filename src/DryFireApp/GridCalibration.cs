using System.Drawing;

namespace DryFireApp;

/// <summary>
/// Correspondencia lineal entre los píxeles del cuadro de la cámara y la región
/// de pantalla que ese cuadro cubre: las esquinas del cuadro caen en las esquinas
/// de la región.
/// </summary>
internal sealed class GridCalibration
{
    private readonly Size _frameSize;
    private readonly Rectangle _screen;

    public GridCalibration(Size frameSize, Rectangle screen)
    {
        _frameSize = frameSize;
        _screen = screen;
    }

    /// <summary>
    /// The last frame pixel maps to Right − 1, so x 639 of 640 onto 1920 gives 1919. Frames need
    /// width and height above 1.
    /// </summary>
    public PointF ToScreen(float x, float y) =>
        new(_screen.Left + x * (_screen.Width - 1) / (_frameSize.Width - 1),
            _screen.Top + y * (_screen.Height - 1) / (_frameSize.Height - 1));
}
