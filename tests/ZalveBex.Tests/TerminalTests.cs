/*
 * Drives the escape-sequence parser and terminal buffer by feeding byte strings. Each test then
 * checks the screen text, cell colours and attributes, cursor position, scrollback and
 * alternate-screen state. A shared Feed helper builds a default 20-column by 5-row buffer, and it
 * can take an existing buffer and parser so that state carries over between feeds. Further tests
 * cover selection text across scrollback, text and regex search, and link detection.
 */
using System.Text;
using ZalveBex.Terminal;

namespace ZalveBex.Tests;

public class TerminalTests
{
    /// <summary>
    /// Latin1 maps each char from 0 to 255 to a single byte, so escape characters reach
    /// ProcessBytes unchanged. Passing in the same parser keeps state such as a saved cursor across
    /// calls.
    /// </summary>
    private static TerminalBuffer Feed(string text, TerminalBuffer? buffer = null, AnsiEscapeParser? parser = null)
    {
        buffer ??= new TerminalBuffer(20, 5, 100);
        byte[] bytes = Encoding.Latin1.GetBytes(text);
        (parser ?? new AnsiEscapeParser()).ProcessBytes(bytes, bytes.Length, buffer);
        return buffer;
    }

    [Fact]
    public void ParserWritesTextWithLineBreaksAndBackspace()
    {
        // The carriage return and line feed move the cursor to column 0 of row 1. The backspace
        // then steps back over "r", and "X" overwrites it, leaving the cursor at column 3.
        var buffer = Feed("hello\r\nwor\bX");
        Assert.Equal("hello", buffer.GetScreenLine(0).GetText());
        Assert.Equal("woX", buffer.GetScreenLine(1).GetText());
        Assert.Equal((3, 1), (buffer.CursorX, buffer.CursorY));
    }

    [Fact]
    public void SgrSetsColoursAndAttributesAndResets()
    {
        // "\x1b(B" selects a character set and must print nothing. In "38;2;255;128;0" the values
        // are RGB, giving FF, 80 and 00. In "48;5;196" the value is a 256-colour index: 196 minus
        // 16 is 180, which is cube position (5,0,0), or 255,0,0.
        var line = Feed("\x1b[1;31mA\x1b[38;2;255;128;0mB\x1b[48;5;196mC\x1b(B\x1b[0mD").GetScreenLine(0);
        Assert.Equal("ABCD", line.GetText());
        Assert.Equal(0x00CD3131u, line[0].ForegroundRgb);
        Assert.Equal(CellAttributes.Bold, line[0].Attributes);
        Assert.Equal(0x00FF8000u, line[1].ForegroundRgb);
        Assert.Equal(0x00FF0000u, line[2].BackgroundRgb);
        Assert.Equal(TerminalCell.DefaultForeground, line[3].ForegroundRgb);
        Assert.Equal(CellAttributes.None, line[3].Attributes);
    }

    [Fact]
    public void CursorMovesAreOneBasedAndClamped()
    {
        // "3;5" is one-based, so "X" lands at row index 2, column index 4.
        var buffer = Feed("\x1b[3;5HX");
        Assert.Equal('X', buffer.GetScreenLine(2)[4].Character);
        Feed("\x1b[99A\x1b[99D", buffer);
        Assert.Equal((0, 0), (buffer.CursorX, buffer.CursorY));
        Feed("\x1b[99B\x1b[99C", buffer);
        // A count of 99 clamps to the last column, 19, and the last row, 4, of the 20 by 5 grid.
        Assert.Equal((19, 4), (buffer.CursorX, buffer.CursorY));

        var parser = new AnsiEscapeParser();
        // ESC 7 saves the cursor at (19,9) in a 20 by 10 buffer, and the buffer is then shrunk to
        // 12 by 6. The restore with ESC 8 must clamp the cursor to (11,5), and the erase that
        // follows runs at that restored position.
        var shrunk = Feed("\x1b[10;20H\u001b7", new TerminalBuffer(20, 10, 100), parser);
        shrunk.Resize(12, 6);
        Feed("\u001b8\x1b[J", shrunk, parser);
        Assert.Equal((11, 5), (shrunk.CursorX, shrunk.CursorY));
    }

    [Fact]
    public void EraseInLineAndScreen()
    {
        // "\x1b[1;4H" moves to row 0, column 3, and "\x1b[K" erases from there to the end of the
        // line, leaving "abc".
        var buffer = Feed("abcdef\r\nline2\x1b[1;4H\x1b[K");
        Assert.Equal("abc", buffer.GetScreenLine(0).GetText());
        Feed("\x1b[2J", buffer);
        Assert.Equal("", buffer.GetAllVisibleText().Trim());
    }

    [Fact]
    public void ScrollingKeepsScrollbackButNotInsideRegion()
    {
        // Six lines on five rows push "1" into scrollback.
        var buffer = Feed("1\r\n2\r\n3\r\n4\r\n5\r\n6");
        Assert.Equal(1, buffer.ScrollbackCount);
        Assert.Equal("1", buffer.GetScrollbackLine(0).GetText());
        Assert.Equal("6", buffer.GetScreenLine(4).GetText());

        // "\x1b[2;4r" limits scrolling to row indexes 1 to 3. A line feed at row index 3 scrolls
        // only that region: "3" drops out and does not go to scrollback, "4" and "5" move up, and
        // "X" fills the bottom row of the region. Rows 0 and 4 stay as they were.
        Feed("\x1b[2;4r\x1b[4;1H\nX", buffer);
        Assert.Equal(1, buffer.ScrollbackCount);
        Assert.Equal("2", buffer.GetScreenLine(0).GetText());
        Assert.Equal("4", buffer.GetScreenLine(1).GetText());
        Assert.Equal("X", buffer.GetScreenLine(3).GetText());
        Assert.Equal("6", buffer.GetScreenLine(4).GetText());
    }

    [Fact]
    public void AlternateBufferRestoresMainScreenAndCursor()
    {
        var buffer = Feed("main");
        Feed("\x1b[?1049halt", buffer);
        Assert.True(buffer.IsAlternateBuffer);
        Assert.Equal("alt", buffer.GetScreenLine(0).GetText());
        Feed("\x1b[?1049l", buffer);
        Assert.False(buffer.IsAlternateBuffer);
        Assert.Equal("main", buffer.GetScreenLine(0).GetText());
        // Leaving the alternate screen restores the cursor saved on entry, just after "main".
        Assert.Equal(4, buffer.CursorX);

        Feed("\x1b[5;20H\x1b[?1049h", buffer);
        buffer.Resize(15, 8);
        Feed("\x1b[?1049l", buffer);
        // The cursor was at (19,4) when the alternate screen was entered. After resizing to 15 by
        // 8 and returning, the restored cursor clamps its column to 14 and keeps row 4.
        Assert.Equal((8, 14, 4), (buffer.Rows, buffer.CursorX, buffer.CursorY));
        Assert.Equal("main", buffer.GetScreenLine(0).GetText());
        // A write to the new last row, index 7, succeeds, so the main screen was resized as well
        // and not only the alternate one.
        Feed("\x1b[8;1HZ", buffer);
        Assert.Equal("Z", buffer.GetScreenLine(7).GetText());
    }

    [Fact]
    public void LongLinesWrapAndResizeCutsWithoutReflow()
    {
        // 25 characters on 20 columns fill row 0, mark it as wrapped, and put 5 on row 1.
        var buffer = Feed(new string('a', 25));
        Assert.True(buffer.GetScreenLine(0).IsWrapped);
        Assert.Equal(5, buffer.GetScreenLine(1).GetText().Length);
        buffer.Resize(12, 6);
        Assert.Equal(new string('a', 12), buffer.GetScreenLine(0).GetText());
        // Resizing truncates row 0 to 12 characters without moving text to the next row.
        // BottomMargin becomes 5, that is Rows minus 1, so the scroll region resets to the full
        // new height.
        Assert.Equal((12, 6, 5), (buffer.Columns, buffer.Rows, buffer.BottomMargin));
    }

    [Fact]
    public void OscTitleAndBellRaiseEvents()
    {
        var parser = new AnsiEscapeParser();
        string? title = null;
        bool bell = false;
        parser.TitleChanged += t => title = t;
        parser.BellTriggered += () => bell = true;
        // The title takes everything after the first ";", up to the terminating BEL, so the inner
        // ";" is kept. The second BEL stands alone and raises BellTriggered. Neither one prints
        // text.
        var buffer = Feed("\x1b]0;my;title\x07\a", parser: parser);
        Assert.Equal("my;title", title);
        Assert.True(bell);
        Assert.Equal("", buffer.GetScreenLine(0).GetText());
    }

    [Fact]
    public void SelectionJoinsWrappedLinesAndSpansScrollback()
    {
        var buffer = Feed("first\r\n" + new string('b', 22) + "\r\n3\r\n4\r\n5");
        var selection = new TerminalSelection { Start = new BufferCoordinate(2, 0), End = new BufferCoordinate(1, 2) };
        Assert.Equal(1, buffer.ScrollbackCount);
        // The selection runs from column 2 of "first" to column 1 of the wrapped row, with the end
        // included. The wrapped rows join without a newline, and only the real line break adds
        // one.
        Assert.Equal("rst" + Environment.NewLine + new string('b', 22), selection.GetSelectedText(buffer));

        // A start that lies after the end is normalised, so the selection still covers columns 0
        // to 4 of the same line.
        var reversed = new TerminalSelection { Start = new BufferCoordinate(4, 0), End = new BufferCoordinate(0, 0) };
        Assert.Equal("first", reversed.GetSelectedText(buffer));
    }

    [Fact]
    public void SearchFindsPlainCaseSensitiveAndRegexMatches()
    {
        var buffer = Feed("Error here\r\nno error\r\nerr42");
        // Search is case-insensitive by default, so "Error" and "error" both match. "err42" does
        // not contain "error".
        Assert.Equal(2, TerminalSearchEngine.Search(buffer, "error").Count);
        var exact = Assert.Single(TerminalSearchEngine.Search(buffer, "Error", caseSensitive: true));
        Assert.Equal((0, 0, 5), (exact.LineIndex, exact.StartCol, exact.Length));
        var regex = Assert.Single(TerminalSearchEngine.Search(buffer, @"err\d+", isRegex: true));
        Assert.Equal((2, 0, 5), (regex.LineIndex, regex.StartCol, regex.Length));
        // An invalid pattern returns no matches instead of throwing.
        Assert.Empty(TerminalSearchEngine.Search(buffer, "(", isRegex: true));
    }

    [Fact]
    public void HyperlinksAreDetectedWithoutTrailingPunctuation()
    {
        var links = HyperlinkDetector.DetectLinks("see https://example.org/a?b=1, or (ssh://host:22). ftp://x");
        Assert.Equal(new[] { "https://example.org/a?b=1", "ssh://host:22" }, links);
    }
}
