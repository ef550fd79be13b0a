/*
 * Tracks a selection as two optional absolute coordinates and copies the text between them.
 * GetSelectedText orders the endpoints, reads each line from scrollback or screen by its absolute
 * index, takes columns inclusively, and ends each line with a line break unless it wrapped into
 * the next. Coordinates only hold for the buffer state they were taken against, since scrolling
 * and scrollback trimming change what an index refers to.
 */
using System;
using System.Text;

namespace ZalveBex.Terminal
{
    public struct BufferCoordinate
    {
        public int Column;
        public int AbsoluteLine; // Combined Scrollback & Screen Index

        public BufferCoordinate(int col, int line)
        {
            Column = col;
            AbsoluteLine = line;
        }
    }

    public class TerminalSelection
    {
        public BufferCoordinate? Start { get; set; }
        public BufferCoordinate? End { get; set; }

        /// <summary>
        /// Equal endpoints count as no selection, so one cell alone copies as an empty string.
        /// </summary>
        public bool HasSelection => Start.HasValue && End.HasValue && 
                                   (Start.Value.Column != End.Value.Column || 
                                    Start.Value.AbsoluteLine != End.Value.AbsoluteLine);

        public void Clear()
        {
            Start = null;
            End = null;
        }

        public string GetSelectedText(TerminalBuffer buffer)
        {
            if (!HasSelection || !Start.HasValue || !End.HasValue)
            {
                return string.Empty;
            }

            // Endpoints are ordered by line, then by column, so a backwards drag gives the same
            // text.
            BufferCoordinate first, last;
            if (Start.Value.AbsoluteLine < End.Value.AbsoluteLine ||
                (Start.Value.AbsoluteLine == End.Value.AbsoluteLine && Start.Value.Column <= End.Value.Column))
            {
                first = Start.Value;
                last = End.Value;
            }
            else
            {
                first = End.Value;
                last = Start.Value;
            }

            StringBuilder sb = new StringBuilder();
            int totalScrollback = buffer.ScrollbackCount;

            for (int y = first.AbsoluteLine; y <= last.AbsoluteLine; y++)
            {
                TerminalLine line;
                if (y < totalScrollback)
                {
                    line = buffer.GetScrollbackLine(y);
                }
                else
                {
                    line = buffer.GetScreenLine(y - totalScrollback);
                }

                // Both ends are inclusive and clamped to the line: (2,0) to (5,0) copies columns 2
                // to 5, four characters.
                int rangeStart = (y == first.AbsoluteLine) ? first.Column : 0;
                int rangeEnd = (y == last.AbsoluteLine) ? last.Column : (line.Width - 1);

                rangeStart = Math.Clamp(rangeStart, 0, line.Width - 1);
                rangeEnd = Math.Clamp(rangeEnd, 0, line.Width - 1);

                var sbLine = new StringBuilder();
                for (int x = rangeStart; x <= rangeEnd; x++)
                {
                    char c = line[x].Character;
                    sbLine.Append(c == '\0' ? ' ' : c);
                }

                // Lines before the last end with a trimmed line break unless IsWrapped, in which
                // case they join the next line untrimmed; the last line is never trimmed.
                if (y < last.AbsoluteLine)
                {
                    if (!line.IsWrapped)
                    {
                        sb.AppendLine(sbLine.ToString().TrimEnd());
                    }
                    else
                    {
                        sb.Append(sbLine.ToString());
                    }
                }
                else
                {
                    sb.Append(sbLine.ToString());
                }
            }

            return sb.ToString();
        }
    }
}
