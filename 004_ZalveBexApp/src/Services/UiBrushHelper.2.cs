using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace ZalveBex.App.Services;

/// <summary>Converts CSS hex strings (#RRGGBB) to Color / Brush objects.</summary>
public static class UiBrushHelper
{
    /// <summary>
    /// Only six-digit RRGGBB is parsed, always fully opaque. Null, blank or other lengths give mid
    /// grey, and non-hex digits throw from Convert.ToByte.
    /// </summary>
    public static Color FromHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return Color.FromArgb(255, 128, 128, 128);
        hex = hex.TrimStart('#');
        if (hex.Length == 6)
        {
            var r = Convert.ToByte(hex.Substring(0, 2), 16);
            var g = Convert.ToByte(hex.Substring(2, 2), 16);
            var b = Convert.ToByte(hex.Substring(4, 2), 16);
            return Color.FromArgb(255, r, g, b);
        }
        return Color.FromArgb(255, 128, 128, 128);
    }

    public static SolidColorBrush BrushFromHex(string hex) =>
        new(FromHex(hex));
}
