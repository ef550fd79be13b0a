/*
 * Stores one row as a fixed-width array of cells plus a flag that the row ran on into the next.
 * Reads and writes outside the width are absorbed rather than thrown, width changes keep the
 * leftmost cells, and clears work on clamped ranges. TerminalBuffer creates, moves and resizes
 * these objects, while search and selection read their text.
 */
using System;

namespace ZalveBex.Terminal
{
    public class TerminalLine
    {
        private TerminalCell[] _cells;
        public int Width => _cells.Length;
        /// <summary>
        /// Set by TerminalBuffer.WriteChar when output overflows this row; selection then joins the
        /// next row without a line break. Clear does not touch it.
        /// </summary>
        public bool IsWrapped { get; set; } = false;

        public TerminalLine(int width)
        {
            _cells = new TerminalCell[width];
            for (int i = 0; i < width; i++)
            {
                _cells[i] = TerminalCell.Empty;
            }
        }

        /// <summary>
        /// Out-of-range reads return an Empty cell and out-of-range writes are ignored, so callers
        /// can index with an unchecked cursor.
        /// </summary>
        public TerminalCell this[int index]
        {
            get
            {
                if (index < 0 || index >= _cells.Length)
                {
                    return TerminalCell.Empty;
                }
                return _cells[index];
            }
            set
            {
                if (index >= 0 && index < _cells.Length)
                {
                    _cells[index] = value;
                }
            }
        }

        /// <summary>
        /// Keeps the first min(old, new) cells and fills any new ones with Empty; cells cut off by
        /// narrowing do not come back when the line widens again.
        /// </summary>
        public void Resize(int newWidth)
        {
            if (newWidth == _cells.Length)
            {
                return;
            }

            TerminalCell[] newCells = new TerminalCell[newWidth];
            int count = Math.Min(_cells.Length, newWidth);
            Array.Copy(_cells, newCells, count);

            for (int i = count; i < newWidth; i++)
            {
                newCells[i] = TerminalCell.Empty;
            }

            _cells = newCells;
        }

        /// <summary>
        /// The range is clamped to the line, so a negative start or a count running past the end is
        /// trimmed, and a count of 0 or less clears nothing.
        /// </summary>
        public void Clear(int startIndex, int count, uint bgRgb = TerminalCell.DefaultBackground)
        {
            int end = Math.Min(_cells.Length, startIndex + count);
            int start = Math.Max(0, startIndex);

            for (int i = start; i < end; i++)
            {
                _cells[i] = new TerminalCell
                {
                    Character = ' ',
                    ForegroundRgb = TerminalCell.DefaultForeground,
                    BackgroundRgb = bgRgb,
                    Attributes = CellAttributes.None
                };
            }
        }

        /// <summary>
        /// '\0' becomes a space so each character lines up with its cell index; trimEnd strips all
        /// trailing whitespace.
        /// </summary>
        public string GetText(bool trimEnd = true)
        {
            char[] chars = new char[_cells.Length];
            for (int i = 0; i < _cells.Length; i++)
            {
                chars[i] = _cells[i].Character == '\0' ? ' ' : _cells[i].Character;
            }

            string text = new string(chars);
            return trimEnd ? text.TrimEnd() : text;
        }
    }
}
