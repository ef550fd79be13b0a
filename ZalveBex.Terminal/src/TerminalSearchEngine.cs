/*
 * Searches the scrollback and then the visible screen as one run of lines, numbered as absolute
 * lines with scrollback index 0 first, and returns every match with its line, start column and
 * length. A query is matched either as a regex honoring the case flag or as plain text by ordinal
 * comparison; a null or empty query, or a pattern that fails to construct, gives an empty list.
 * Because each cell yields one character, a match's column is its cell index.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalveBex.Terminal
{
    public class SearchMatch
    {
        public int LineIndex { get; set; }
        public int StartCol { get; set; }
        public int Length { get; set; }
    }

    public class TerminalSearchEngine
    {
        public static List<SearchMatch> Search(TerminalBuffer buffer, string query, bool caseSensitive = false, bool isRegex = false)
        {
            var results = new List<SearchMatch>();
            if (string.IsNullOrEmpty(query))
            {
                return results;
            }

            // Scrollback rows take indices 0 to ScrollbackCount-1 and screen row r takes
            // ScrollbackCount+r, the same numbering as BufferCoordinate.AbsoluteLine.
            int totalLines = buffer.ScrollbackCount + buffer.Rows;
            Regex? regex = null;

            if (isRegex)
            {
                try
                {
                    var options = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
                    regex = new Regex(query, options);
                }
                catch
                {
                    return results;
                }
            }

            StringComparison comparisonType = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            for (int i = 0; i < totalLines; i++)
            {
                TerminalLine line;
                if (i < buffer.ScrollbackCount)
                {
                    line = buffer.GetScrollbackLine(i);
                }
                else
                {
                    line = buffer.GetScreenLine(i - buffer.ScrollbackCount);
                }

                // The untrimmed text keeps trailing spaces, so a pattern can match the blank tail
                // of a line.
                string lineText = line.GetText(trimEnd: false);

                if (regex != null)
                {
                    // Zero-length matches are reported too, so a pattern that can match nothing,
                    // such as "x*", yields zero-length results across the line.
                    foreach (Match match in regex.Matches(lineText))
                    {
                        results.Add(new SearchMatch
                        {
                            LineIndex = i,
                            StartCol = match.Index,
                            Length = match.Length
                        });
                    }
                }
                else
                {
                    // Plain matches do not overlap: "aa" in "aaaa" is found at columns 0 and 2.
                    int index = 0;
                    while ((index = lineText.IndexOf(query, index, comparisonType)) != -1)
                    {
                        results.Add(new SearchMatch
                        {
                            LineIndex = i,
                            StartCol = index,
                            Length = query.Length
                        });
                        index += query.Length;
                    }
                }
            }

            return results;
        }
    }
}
