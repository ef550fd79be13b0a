/*
 * Holds the terminal's visible grid as an array of TerminalLine rows, plus a capped scrollback
 * list that receives rows scrolled off the top. The cursor and scroll margins live here;
 * WriteChar, LineFeed and the scroll methods keep the cursor inside the margins and move whole
 * line objects rather than copying cells. A second, blank grid serves as the alternate screen:
 * switching to it stores the main grid and cursor, and switching back restores them at the current
 * size. Resize also widens or narrows scrollback lines, and search and selection address
 * scrollback and screen rows as one sequence.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalveBex.Terminal
{
    public class TerminalBuffer
    {
        /// <summary>
        /// Row 0 is the top; scrolling moves these references, so a line object keeps its cells as
        /// it moves.
        /// </summary>
        private TerminalLine[] _screen;
        /// <summary>
        /// The main grid while the alternate screen is shown; null otherwise.
        /// </summary>
        private TerminalLine[] _savedScreen;
        private readonly List<TerminalLine> _scrollback = new List<TerminalLine>();
        
        private int _savedMainCursorX = 0;
        private int _savedMainCursorY = 0;

        public int Columns { get; private set; }
        public int Rows { get; private set; }
        /// <summary>
        /// Checked only when a line is added, and then at most one line is removed, so lowering it
        /// trims one excess line per added line. With 0 or less nothing is kept.
        /// </summary>
        public int MaxScrollback { get; set; }

        /// <summary>
        /// Callers set these without clamping; CursorX may equal Columns after the last column is
        /// written, which marks a pending wrap.
        /// </summary>
        public int CursorX { get; set; } = 0;
        public int CursorY { get; set; } = 0;
        public bool CursorVisible { get; set; } = true;
        public bool IsAlternateBuffer { get; private set; } = false;
        
        // Scroll Margins
        public int TopMargin { get; set; }
        public int BottomMargin { get; set; }

        /// <summary>
        /// Sizes below 10 columns or 5 rows are raised to those minimums; margins start at the full
        /// screen.
        /// </summary>
        public TerminalBuffer(int columns = 80, int rows = 24, int maxScrollback = 10000)
        {
            Columns = Math.Max(10, columns);
            Rows = Math.Max(5, rows);
            MaxScrollback = maxScrollback;

            TopMargin = 0;
            BottomMargin = Rows - 1;

            _screen = new TerminalLine[Rows];
            for (int i = 0; i < Rows; i++)
            {
                _screen[i] = new TerminalLine(Columns);
            }
        }

        public int ScrollbackCount => _scrollback.Count;

        /// <summary>
        /// Out of range this returns a new blank line that is not part of the buffer, so writes to
        /// it are lost; GetScrollbackLine does the same.
        /// </summary>
        public TerminalLine GetScreenLine(int row)
        {
            if (row >= 0 && row < Rows)
            {
                return _screen[row];
            }
            return new TerminalLine(Columns);
        }

        public TerminalLine GetScrollbackLine(int index)
        {
            if (index >= 0 && index < _scrollback.Count)
            {
                return _scrollback[index];
            }
            return new TerminalLine(Columns);
        }

        public void WriteChar(char c, uint fg, uint bg, CellAttributes attrs)
        {
            // Wrapping is deferred: on 80 columns the 80th character lands in column 79 and leaves
            // CursorX at 80, and only the 81st marks the row wrapped, moves to column 0 of the
            // next row, and scrolls if that passes the bottom margin.
            if (CursorX >= Columns)
            {
                // Line wrapping
                _screen[CursorY].IsWrapped = true;
                CursorX = 0;
                CursorY++;
                if (CursorY > BottomMargin)
                {
                    ScrollUp(1);
                    CursorY = BottomMargin;
                }
            }

            // Guards against a CursorY set out of range from outside; the character is dropped.
            if (CursorY < 0 || CursorY >= Rows)
            {
                return;
            }

            _screen[CursorY][CursorX] = new TerminalCell
            {
                Character = c,
                ForegroundRgb = fg,
                BackgroundRgb = bg,
                Attributes = attrs
            };

            CursorX++;
        }

        public void CarriageReturn()
        {
            CursorX = 0;
        }

        /// <summary>
        /// The column is kept; only crossing the bottom margin scrolls, and the cursor then stays
        /// on the margin row.
        /// </summary>
        public void LineFeed()
        {
            CursorY++;
            if (CursorY > BottomMargin)
            {
                ScrollUp(1);
                CursorY = BottomMargin;
            }
        }

        public void Backspace()
        {
            if (CursorX > 0)
            {
                CursorX--;
            }
        }

        /// <summary>
        /// Each step moves rows TopMargin+1 to BottomMargin up one and puts a blank line at
        /// BottomMargin; rows outside the margins stay. The top row goes to scrollback only on the
        /// main screen with the top margin at 0, and otherwise it is dropped.
        /// </summary>
        public void ScrollUp(int lines = 1)
        {
            for (int i = 0; i < lines; i++)
            {
                if (!IsAlternateBuffer && TopMargin == 0)
                {
                    // Move line from screen to scrollback
                    _scrollback.Add(_screen[0]);
                    if (_scrollback.Count > MaxScrollback)
                    {
                        _scrollback.RemoveAt(0);
                    }
                }

                // Shift lines up within margins
                for (int r = TopMargin; r < BottomMargin; r++)
                {
                    _screen[r] = _screen[r + 1];
                }

                _screen[BottomMargin] = new TerminalLine(Columns);
            }
        }

        /// <summary>
        /// The row at BottomMargin is dropped, never saved, and a blank line appears at TopMargin.
        /// </summary>
        public void ScrollDown(int lines = 1)
        {
            for (int i = 0; i < lines; i++)
            {
                // Shift lines down within margins
                for (int r = BottomMargin; r > TopMargin; r--)
                {
                    _screen[r] = _screen[r - 1];
                }

                _screen[TopMargin] = new TerminalLine(Columns);
            }
        }

        /// <summary>
        /// Modes 0 and 1 include the cursor cell, mode 3 also empties scrollback, and any other
        /// mode does nothing. Cleared cells take bgRgb with the default foreground.
        /// </summary>
        public void ClearScreen(int mode = 2, uint bgRgb = TerminalCell.DefaultBackground)
        {
            switch (mode)
            {
                case 0: // Clear from cursor to end of screen
                    _screen[CursorY].Clear(CursorX, Columns - CursorX, bgRgb);
                    for (int r = CursorY + 1; r < Rows; r++)
                    {
                        _screen[r].Clear(0, Columns, bgRgb);
                    }
                    break;
                case 1: // Clear from start to cursor
                    for (int r = 0; r < CursorY; r++)
                    {
                        _screen[r].Clear(0, Columns, bgRgb);
                    }
                    _screen[CursorY].Clear(0, CursorX + 1, bgRgb);
                    break;
                case 2: // Clear entire screen
                    for (int r = 0; r < Rows; r++)
                    {
                        _screen[r].Clear(0, Columns, bgRgb);
                    }
                    break;
                case 3: // Clear entire screen and scrollback
                    for (int r = 0; r < Rows; r++)
                    {
                        _screen[r].Clear(0, Columns, bgRgb);
                    }
                    _scrollback.Clear();
                    break;
            }
        }

        /// <summary>
        /// Same ranges as modes 0 to 2 of ClearScreen, limited to the cursor row; other modes do
        /// nothing.
        /// </summary>
        public void ClearLine(int mode = 0, uint bgRgb = TerminalCell.DefaultBackground)
        {
            if (CursorY < 0 || CursorY >= Rows)
            {
                return;
            }

            switch (mode)
            {
                case 0: // Clear from cursor to end of line
                    _screen[CursorY].Clear(CursorX, Columns - CursorX, bgRgb);
                    break;
                case 1: // Clear from beginning of line to cursor
                    _screen[CursorY].Clear(0, CursorX + 1, bgRgb);
                    break;
                case 2: // Clear entire line
                    _screen[CursorY].Clear(0, Columns, bgRgb);
                    break;
            }
        }

        /// <summary>
        /// Keeps a reference to the main grid and cursor, then shows a blank grid with the cursor
        /// home; a second call while already on the alternate screen does nothing, and margins are
        /// left as they were.
        /// </summary>
        public void SwitchToAlternateBuffer()
        {
            if (IsAlternateBuffer)
            {
                return;
            }

            _savedScreen = _screen;
            _savedMainCursorX = CursorX;
            _savedMainCursorY = CursorY;

            _screen = new TerminalLine[Rows];
            for (int i = 0; i < Rows; i++)
            {
                _screen[i] = new TerminalLine(Columns);
            }

            CursorX = 0;
            CursorY = 0;
            IsAlternateBuffer = true;
        }

        public void SwitchToMainBuffer()
        {
            if (!IsAlternateBuffer)
            {
                return;
            }

            if (_savedScreen != null)
            {
                // The saved screen may predate a resize, so it is brought to the current size,
                // which also clamps the restored cursor.
                int columns = Columns, rows = Rows;
                _screen = _savedScreen;
                _savedScreen = null;
                // Rows and Columns first take the restored grid's own size so Resize compares with
                // and copies from that grid; if it already matches, Resize returns at once and
                // margins stay as the alternate screen left them.
                Rows = _screen.Length;
                Columns = _screen[0].Width;
                CursorX = _savedMainCursorX;
                CursorY = _savedMainCursorY;
                Resize(columns, rows);
            }

            IsAlternateBuffer = false;
        }

        /// <summary>
        /// Rows are kept by index from the top, so shrinking drops bottom rows without sending them
        /// to scrollback, and lines are resized in place, losing cells past the new width.
        /// Scrollback lines are resized too; the stored main grid is not. Margins reset to the full
        /// screen and the cursor is clamped: 24 rows to 20 with the cursor on row 22 puts it on row
        /// 19.
        /// </summary>
        public void Resize(int newColumns, int newRows)
        {
            newColumns = Math.Max(10, newColumns);
            newRows = Math.Max(5, newRows);

            if (newColumns == Columns && newRows == Rows)
            {
                return;
            }

            TerminalLine[] newScreen = new TerminalLine[newRows];
            for (int i = 0; i < newRows; i++)
            {
                if (i < Rows)
                {
                    TerminalLine existingLine = _screen[i];
                    existingLine.Resize(newColumns);
                    newScreen[i] = existingLine;
                }
                else
                {
                    newScreen[i] = new TerminalLine(newColumns);
                }
            }

            foreach (var scrollLine in _scrollback)
            {
                scrollLine.Resize(newColumns);
            }

            _screen = newScreen;
            Columns = newColumns;
            Rows = newRows;
            TopMargin = 0;
            BottomMargin = Rows - 1;

            if (CursorX >= Columns)
            {
                CursorX = Columns - 1;
            }
            if (CursorY >= Rows)
            {
                CursorY = Rows - 1;
            }
        }

        /// <summary>
        /// Each row is trimmed of trailing whitespace and followed by a line break, the last row
        /// included.
        /// </summary>
        public string GetAllVisibleText()
        {
            StringBuilder sb = new StringBuilder();
            for (int r = 0; r < Rows; r++)
            {
                sb.AppendLine(_screen[r].GetText(trimEnd: true));
            }
            return sb.ToString();
        }
    }
}
