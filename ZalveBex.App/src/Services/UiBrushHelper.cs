/*
 * Turns "#RRGGBB" strings into opaque colors and brushes. Blank input, or any length other than
 * six after removing '#', gives mid grey 128, 128, 128.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace ZalveBex.App.Services;

public static class UiBrushHelper
{
    public static Color FromHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return Color.FromArgb(255, 128, 128, 128);
        }

        hex = hex.TrimStart('#');
        if (hex.Length == 6)
        {
            // Non-hex digits make Convert.ToByte throw FormatException.
            var r = Convert.ToByte(hex.Substring(0, 2), 16);
            var g = Convert.ToByte(hex.Substring(2, 2), 16);
            var b = Convert.ToByte(hex.Substring(4, 2), 16);
            return Color.FromArgb(255, r, g, b);
        }

        return Color.FromArgb(255, 128, 128, 128);
    }

    public static SolidColorBrush BrushFromHex(string hex)
    {
        return new SolidColorBrush(FromHex(hex));
    }
}
