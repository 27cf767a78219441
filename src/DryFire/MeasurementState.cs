namespace DryFire;

/// <summary>Estado de medición que muestra la etiqueta del HUD.</summary>
public enum MeasurementState
{
    /// <summary>
    /// Editor is the only member, so it is also the default value.
    /// </summary>
    Editor
}
