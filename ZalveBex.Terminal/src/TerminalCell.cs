/*
 * Defines one screen cell: a character, foreground and background colours packed as 0x00RRGGBB,
 * and a byte of combinable style flags. Empty is a space in the default colours; a
 * default-constructed cell holds '\0', which the text readers turn into a space.
 */
using System;

namespace ZalveBex.Terminal
{
    [Flags]
    public enum CellAttributes : byte
    {
        None = 0,
        Bold = 1 << 0,
        Dim = 1 << 1,
        Italic = 1 << 2,
        Underline = 1 << 3,
        Blink = 1 << 4,
        Inverse = 1 << 5,
        Strikethrough = 1 << 6
    }

    public struct TerminalCell
    {
        public char Character;
        public uint ForegroundRgb;
        public uint BackgroundRgb;
        public CellAttributes Attributes;

        public const uint DefaultForeground = 0x00D4D4D4;
        public const uint DefaultBackground = 0x001E1E1E;

        public static TerminalCell Empty => new TerminalCell
        {
            Character = ' ',
            ForegroundRgb = DefaultForeground,
            BackgroundRgb = DefaultBackground,
            Attributes = CellAttributes.None
        };

        /// <summary>
        /// The foreground is not compared, so a space differing only in foreground still counts as
        /// empty.
        /// </summary>
        public bool IsEmpty => Character == ' ' && 
                               BackgroundRgb == DefaultBackground && 
                               Attributes == CellAttributes.None;
    }
}
