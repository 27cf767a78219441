/*
 * Carries one detected shot's screen position and its two detection margins.
 */
using System.Drawing;

namespace DryFire
{
    public readonly record struct TestShot(Point Screen, double ContrastMargin, double BrightMargin);
}
