/*
 * Shared spacing and colour the windows refer to: the gap around dialog buttons and the muted
 * text brush for secondary details.
 */
namespace RenraVik.App
{
    internal static class Local
    {
        internal static class PressDialog
        {
            internal static readonly Thickness Gap = new(4);
        }
    }
}

namespace RenraVik.Control
{
    internal static class Theme
    {
        internal static readonly Brush Muted = Brushes.DimGray;
    }
}
