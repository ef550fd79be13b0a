/*
 * Turns a stream of terminal output bytes into edits on a TerminalBuffer through a byte-at-a-time
 * state machine. Plain characters are written with the current foreground, background and
 * attribute pen, while C0 controls move the cursor or raise the bell event. CSI sequences are
 * gathered into a parameter string, parsed into integers and dispatched to cursor moves, clears,
 * scrolling, margins, private modes and SGR styling. OSC strings are gathered until BEL or ESC \
 * and may set the title. The state, pen and buffers stay on the instance between calls, so a
 * sequence split across chunks still completes when the rest arrives.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalveBex.Terminal
{
    public class AnsiEscapeParser
    {
        /// <summary>
        /// Holds the bytes between "ESC [" and the final byte; it is cleared when a CSI begins, not
        /// when one ends.
        /// </summary>
        private readonly StringBuilder _paramBuffer = new StringBuilder();
        /// <summary>
        /// Holds the OSC payload without the leading "ESC ]" or the terminator; it is cleared when
        /// an OSC begins and grows until BEL or ESC \ arrives.
        /// </summary>
        private readonly StringBuilder _oscBuffer = new StringBuilder();

        // 16-color palette in RGB form (0x00RRGGBB)
        private static readonly uint[] Ansi16Palette = new uint[]
        {
            0x00000000, 0x00CD3131, 0x000DBC79, 0x00E5E510,
            0x002472C8, 0x00BC3FBC, 0x0011A8CD, 0x00E5E5E5,
            0x00666666, 0x00F14C4C, 0x0023D18B, 0x00F5F543,
            0x003B8EEA, 0x00D670D6, 0x0029B8DB, 0x00FFFFFF
        };

        /// <summary>
        /// The pen: every printed cell and tab space takes these colours, and CSI J and K clear
        /// with _currentBg. Only SGR changes them; ESC c leaves them as they are.
        /// </summary>
        private uint _currentFg = TerminalCell.DefaultForeground;
        private uint _currentBg = TerminalCell.DefaultBackground;
        
        /// <summary>
        /// Normal prints text and handles C0 controls. Escape follows ESC, Csi follows "ESC [" and
        /// Osc follows "ESC ]". OscEsc follows an ESC seen inside an OSC. Charset follows "ESC (",
        /// "ESC )", "ESC *" or "ESC +" and drops the designator byte.
        /// </summary>
        private enum ParserState
        {
            Normal,
            Escape,
            Csi,
            Osc,
            OscEsc,
            Charset
        }

        /// <summary>
        /// Kept between ProcessByte calls, so a sequence cut across two ProcessBytes buffers
        /// resumes where it stopped.
        /// </summary>
        private ParserState _state = ParserState.Normal;
        /// <summary>
        /// Bit flags added with |= and removed with &amp;= ~ by ExecuteSgr.
        /// </summary>
        private CellAttributes _currentAttrs = CellAttributes.None;
        
        /// <summary>
        /// Starts at 0,0, so ESC 8 before any ESC 7 homes the cursor.
        /// </summary>
        private int _savedCursorX = 0;
        private int _savedCursorY = 0;

        /// <summary>
        /// Each event is raised synchronously inside ProcessByte on the caller's thread; with no
        /// subscriber the ?.Invoke skips it.
        /// </summary>
        public event Action BellTriggered;
        public event Action<string> TitleChanged;
        public event Action<bool> BracketedPasteModeChanged;

        /// <summary>
        /// Each byte is cast to the char with the same code value, so no multi-byte decoding
        /// happens here and bytes 0x80 to 0xFF print as single characters.
        /// </summary>
        public void ProcessByte(byte b, TerminalBuffer buffer)
        {
            char c = (char)b;

            switch (_state)
            {
                case ParserState.Normal:
                    HandleNormalChar(c, buffer);
                    break;
                case ParserState.Escape:
                    HandleEscapeChar(c, buffer);
                    break;
                case ParserState.Csi:
                    HandleCsiChar(c, buffer);
                    break;
                case ParserState.Osc:
                    HandleOscChar(c, buffer);
                    break;
                case ParserState.OscEsc:
                    // ESC followed by a backslash is the string terminator and runs the OSC; any
                    // other byte drops the collected OSC and is itself discarded.
                    if (c == '\\')
                    {
                        ExecuteOsc();
                        _state = ParserState.Normal;
                    }
                    else
                    {
                        _state = ParserState.Normal;
                    }
                    break;
                // The designator byte after "ESC (" and its siblings is swallowed; no character
                // set is changed.
                case ParserState.Charset:
                    _state = ParserState.Normal;
                    break;
            }
        }

        /// <summary>
        /// length must not exceed data.Length; bytes past length are ignored, and a length of 0
        /// does nothing.
        /// </summary>
        public void ProcessBytes(byte[] data, int length, TerminalBuffer buffer)
        {
            for (int i = 0; i < length; i++)
            {
                ProcessByte(data[i], buffer);
            }
        }

        private void HandleNormalChar(char c, TerminalBuffer buffer)
        {
            switch (c)
            {
                case '\r':
                    buffer.CarriageReturn();
                    break;
                case '\n':
                    buffer.LineFeed();
                    break;
                case '\b':
                    buffer.Backspace();
                    break;
                case '\t':
                    // Real spaces are written up to the next multiple of 8, overwriting cells: at
                    // column 13 this writes 3 spaces and stops at column 16. With CursorX at
                    // Columns the first space goes through WriteChar's wrap onto the next row.
                    int spaces = 8 - (buffer.CursorX % 8);
                    for (int i = 0; i < spaces; i++)
                    {
                        buffer.WriteChar(' ', _currentFg, _currentBg, _currentAttrs);
                    }
                    break;
                // BEL rings only here; inside an OSC the same byte ends the string instead.
                case '\x07':
                    BellTriggered?.Invoke();
                    break;
                case '\x1B':
                    _state = ParserState.Escape;
                    break;
                default:
                    // Other C0 controls and DEL (127) are dropped; codes 128 and above are
                    // printed.
                    if (c >= 32 && c != 127)
                    {
                        buffer.WriteChar(c, _currentFg, _currentBg, _currentAttrs);
                    }
                    break;
            }
        }

        /// <summary>
        /// Every byte except '[', ']' and a charset introducer returns to Normal, so an unknown
        /// escape consumes exactly one byte after ESC and has no effect.
        /// </summary>
        private void HandleEscapeChar(char c, TerminalBuffer buffer)
        {
            switch (c)
            {
                // Clearing here keeps parameters from an earlier sequence out of this one.
                case '[':
                    _state = ParserState.Csi;
                    _paramBuffer.Clear();
                    break;
                case ']':
                    _state = ParserState.Osc;
                    _oscBuffer.Clear();
                    break;
                // ESC 7 and ESC 8 share one saved position, and a second ESC 7 overwrites it.
                // Colours and attributes are not saved. A position saved before the screen shrank
                // is restored inside it.
                case '7':
                    _savedCursorX = buffer.CursorX;
                    _savedCursorY = buffer.CursorY;
                    _state = ParserState.Normal;
                    break;
                case '8':
                    buffer.CursorX = Math.Min(_savedCursorX, buffer.Columns - 1);
                    buffer.CursorY = Math.Min(_savedCursorY, buffer.Rows - 1);
                    _state = ParserState.Normal;
                    break;
                case 'M':
                    // Reverse index: on the top margin the region scrolls down and a blank row
                    // appears at the top; elsewhere the cursor moves up one row and stops at row
                    // 0.
                    if (buffer.CursorY == buffer.TopMargin)
                    {
                        buffer.ScrollDown(1);
                    }
                    else if (buffer.CursorY > 0)
                    {
                        buffer.CursorY--;
                    }
                    _state = ParserState.Normal;
                    break;
                case 'c':
                    // Clears with the default background rather than the pen's and homes the
                    // cursor; pen, margins, modes and the saved position stay.
                    buffer.ClearScreen(2, TerminalCell.DefaultBackground);
                    buffer.CursorX = 0;
                    buffer.CursorY = 0;
                    _state = ParserState.Normal;
                    break;
                case '(':
                case ')':
                case '*':
                case '+':
                    _state = ParserState.Charset;
                    break;
                default:
                    _state = ParserState.Normal;
                    break;
            }
        }

        private void HandleCsiChar(char c, TerminalBuffer buffer)
        {
            // Digits, ';', '?' and '>' build the parameter string, and any other byte ends the
            // sequence and is taken as the command. A '>' is kept in the string, so a field such
            // as ">0" fails int parsing and is dropped.
            if (c >= '0' && c <= '9' || c == ';' || c == '?' || c == '>')
            {
                _paramBuffer.Append(c);
            }
            else
            {
                ExecuteCsi(c, _paramBuffer.ToString(), buffer);
                _state = ParserState.Normal;
            }
        }

        private void ExecuteCsi(char command, string paramStr, TerminalBuffer buffer)
        {
            // Only a leading '?' marks a private sequence; it is removed before splitting.
            bool isPrivate = paramStr.StartsWith("?");
            if (isPrivate)
            {
                paramStr = paramStr.Substring(1);
            }

            // Empty fields and fields that are not integers are dropped, and later values move up
            // into their places: "1;;5" gives [1, 5].
            string[] parts = paramStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> parameters = new List<int>();
            foreach (var p in parts)
            {
                if (int.TryParse(p, out int num))
                {
                    parameters.Add(num);
                }
            }

            switch (command)
            {
                // For A to D a missing or 0 count means 1. Vertical moves stop at the scroll
                // margins and horizontal ones at the row's edges: at row 3 with top margin 0,
                // ESC[10A lands on row 0.
                case 'A':
                    int upCount = (parameters.Count > 0 && parameters[0] > 0) ? parameters[0] : 1;
                    buffer.CursorY = Math.Max(buffer.TopMargin, buffer.CursorY - upCount);
                    break;
                case 'B':
                    int downCount = (parameters.Count > 0 && parameters[0] > 0) ? parameters[0] : 1;
                    buffer.CursorY = Math.Min(buffer.BottomMargin, buffer.CursorY + downCount);
                    break;
                case 'C':
                    int rightCount = (parameters.Count > 0 && parameters[0] > 0) ? parameters[0] : 1;
                    buffer.CursorX = Math.Min(buffer.Columns - 1, buffer.CursorX + rightCount);
                    break;
                case 'D':
                    int leftCount = (parameters.Count > 0 && parameters[0] > 0) ? parameters[0] : 1;
                    buffer.CursorX = Math.Max(0, buffer.CursorX - leftCount);
                    break;
                case 'H':
                case 'f':
                    // Parameters are 1-based row;column, made 0-based and clamped to the whole
                    // screen regardless of margins: ESC[5;10H goes to row 4, column 9, and ESC[H
                    // to 0,0.
                    int row = (parameters.Count > 0 && parameters[0] > 0) ? parameters[0] - 1 : 0;
                    int col = (parameters.Count > 1 && parameters[1] > 0) ? parameters[1] - 1 : 0;
                    buffer.CursorY = Math.Clamp(row, 0, buffer.Rows - 1);
                    buffer.CursorX = Math.Clamp(col, 0, buffer.Columns - 1);
                    break;
                case 'G':
                    // G sets only the column and d only the row, with the same 1-based conversion
                    // and clamping.
                    int absCol = (parameters.Count > 0 && parameters[0] > 0) ? parameters[0] - 1 : 0;
                    buffer.CursorX = Math.Clamp(absCol, 0, buffer.Columns - 1);
                    break;
                case 'd':
                    int absRow = (parameters.Count > 0 && parameters[0] > 0) ? parameters[0] - 1 : 0;
                    buffer.CursorY = Math.Clamp(absRow, 0, buffer.Rows - 1);
                    break;
                case 'J':
                    // A missing mode means 0. Cleared cells take the pen's background, and a mode
                    // the buffer does not handle clears nothing.
                    int clearMode = parameters.Count > 0 ? parameters[0] : 0;
                    buffer.ClearScreen(clearMode, _currentBg);
                    break;
                case 'K':
                    int lineClearMode = parameters.Count > 0 ? parameters[0] : 0;
                    buffer.ClearLine(lineClearMode, _currentBg);
                    break;
                case 'm':
                    ExecuteSgr(parameters);
                    break;
                case 'r':
                    // Parameters are 1-based top;bottom: ESC[2;10r on 24 rows sets margins 1 to 9.
                    // The bottom is capped at the last row, and a pair whose top is not less than
                    // its bottom changes nothing; fewer than two values resets to the full screen.
                    // The cursor goes home in every case.
                    if (parameters.Count >= 2)
                    {
                        int top = Math.Max(0, parameters[0] - 1);
                        int bottom = Math.Min(buffer.Rows - 1, parameters[1] - 1);
                        if (top < bottom)
                        {
                            buffer.TopMargin = top;
                            buffer.BottomMargin = bottom;
                        }
                    }
                    else
                    {
                        buffer.TopMargin = 0;
                        buffer.BottomMargin = buffer.Rows - 1;
                    }
                    buffer.CursorX = 0;
                    buffer.CursorY = 0;
                    break;
                case 'S':
                    // The count defaults to 1 and is capped at Rows, since each iteration of
                    // ScrollUp or ScrollDown moves one line within the margins.
                    int sUp = (parameters.Count > 0 && parameters[0] > 0) ? parameters[0] : 1;
                    sUp = Math.Min(sUp, buffer.Rows);
                    buffer.ScrollUp(sUp);
                    break;
                case 'T':
                    int sDown = (parameters.Count > 0 && parameters[0] > 0) ? parameters[0] : 1;
                    sDown = Math.Min(sDown, buffer.Rows);
                    buffer.ScrollDown(sDown);
                    break;
                case 'h':
                    // Only private sequences (ESC[?...) act. Each parameter is handled in turn: 25
                    // shows or hides the cursor, 1049 switches screens, 2004 reports bracketed
                    // paste on or off, and others are ignored.
                    if (isPrivate)
                    {
                        foreach (var param in parameters)
                        {
                            if (param == 25)
                            {
                                buffer.CursorVisible = true;
                            }
                            else if (param == 1049)
                            {
                                buffer.SwitchToAlternateBuffer();
                            }
                            else if (param == 2004)
                            {
                                BracketedPasteModeChanged?.Invoke(true);
                            }
                        }
                    }
                    break;
                case 'l':
                    if (isPrivate)
                    {
                        foreach (var param in parameters)
                        {
                            if (param == 25)
                            {
                                buffer.CursorVisible = false;
                            }
                            else if (param == 1049)
                            {
                                buffer.SwitchToMainBuffer();
                            }
                            else if (param == 2004)
                            {
                                BracketedPasteModeChanged?.Invoke(false);
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// An empty list (ESC[m) resets the pen. Otherwise codes apply left to right, so later ones
        /// win: "1;0" ends plain and "0;1" ends bold. Codes without a case are ignored.
        /// </summary>
        private void ExecuteSgr(List<int> parameters)
        {
            if (parameters.Count == 0)
            {
                ResetSgr();
                return;
            }

            for (int i = 0; i < parameters.Count; i++)
            {
                int param = parameters[i];
                switch (param)
                {
                    case 0:
                        ResetSgr();
                        break;
                    case 1:
                        _currentAttrs |= CellAttributes.Bold;
                        break;
                    case 2:
                        _currentAttrs |= CellAttributes.Dim;
                        break;
                    case 3:
                        _currentAttrs |= CellAttributes.Italic;
                        break;
                    case 4:
                        _currentAttrs |= CellAttributes.Underline;
                        break;
                    case 5:
                        _currentAttrs |= CellAttributes.Blink;
                        break;
                    case 7:
                        _currentAttrs |= CellAttributes.Inverse;
                        break;
                    case 9:
                        _currentAttrs |= CellAttributes.Strikethrough;
                        break;
                    case 22:
                        // Both bold and dim are cleared by 22.
                        _currentAttrs &= ~(CellAttributes.Bold | CellAttributes.Dim);
                        break;
                    case 23:
                        _currentAttrs &= ~CellAttributes.Italic;
                        break;
                    case 24:
                        _currentAttrs &= ~CellAttributes.Underline;
                        break;
                    case 27:
                        _currentAttrs &= ~CellAttributes.Inverse;
                        break;
                    case 29:
                        _currentAttrs &= ~CellAttributes.Strikethrough;
                        break;
                    // 30 to 37 pick palette entries 0 to 7 and 90 to 97 entries 8 to 15, so 91
                    // selects entry 9; backgrounds 40 to 47 and 100 to 107 map the same way.
                    case 30: case 31: case 32: case 33: case 34: case 35: case 36: case 37:
                        _currentFg = Ansi16Palette[param - 30];
                        break;
                    case 39:
                        _currentFg = TerminalCell.DefaultForeground;
                        break;
                    case 40: case 41: case 42: case 43: case 44: case 45: case 46: case 47:
                        _currentBg = Ansi16Palette[param - 40];
                        break;
                    case 49:
                        _currentBg = TerminalCell.DefaultBackground;
                        break;
                    case 90: case 91: case 92: case 93: case 94: case 95: case 96: case 97:
                        _currentFg = Ansi16Palette[param - 90 + 8];
                        break;
                    case 100: case 101: case 102: case 103: case 104: case 105: case 106: case 107:
                        _currentBg = Ansi16Palette[param - 100 + 8];
                        break;
                    // 38;5;n consumes two more values and 38;2;r;g;b four, each channel clamped to
                    // 0-255 and packed as 0x00RRGGBB: 38;2;255;128;0 gives 0x00FF8000. When too
                    // few values follow, only the 38 is used and the loop reads the rest as
                    // separate codes.
                    case 38:
                        if (i + 1 < parameters.Count)
                        {
                            if (parameters[i + 1] == 5 && i + 2 < parameters.Count)
                            {
                                // 256-color table parsing (colors 0 - 255)
                                _currentFg = Convert256Color(parameters[i + 2]);
                                i += 2;
                            }
                            else if (parameters[i + 1] == 2 && i + 4 < parameters.Count)
                            {
                                // 24-bit true color parsing RGB
                                uint r = (uint)Math.Clamp(parameters[i + 2], 0, 255);
                                uint g = (uint)Math.Clamp(parameters[i + 3], 0, 255);
                                uint b = (uint)Math.Clamp(parameters[i + 4], 0, 255);
                                _currentFg = (r << 16) | (g << 8) | b;
                                i += 4;
                            }
                        }
                        break;
                    // Same sub-formats as 38, applied to the background.
                    case 48:
                        if (i + 1 < parameters.Count)
                        {
                            if (parameters[i + 1] == 5 && i + 2 < parameters.Count)
                            {
                                _currentBg = Convert256Color(parameters[i + 2]);
                                i += 2;
                            }
                            else if (parameters[i + 1] == 2 && i + 4 < parameters.Count)
                            {
                                uint r = (uint)Math.Clamp(parameters[i + 2], 0, 255);
                                uint g = (uint)Math.Clamp(parameters[i + 3], 0, 255);
                                uint b = (uint)Math.Clamp(parameters[i + 4], 0, 255);
                                _currentBg = (r << 16) | (g << 8) | b;
                                i += 4;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Restores the default colours and clears all attributes; cursor, margins and modes are
        /// not part of the pen.
        /// </summary>
        private void ResetSgr()
        {
            _currentFg = TerminalCell.DefaultForeground;
            _currentBg = TerminalCell.DefaultBackground;
            _currentAttrs = CellAttributes.None;
        }

        /// <summary>
        /// Indexes 0 to 15 reuse the palette. 16 to 231 form a 6x6x6 cube read as base-6 digits r,
        /// g, b, where level 0 is 0 and level n is n*40+55: 196 gives val 180, so b 0, g 0, r 5,
        /// which is 0xFF0000. 232 to 255 are grays from 8 in steps of 10, 232 giving 0x080808 and
        /// 255 giving 0xEEEEEE. Any other index returns the default foreground, also when setting a
        /// background.
        /// </summary>
        private static uint Convert256Color(int index)
        {
            if (index >= 0 && index <= 15)
            {
                return Ansi16Palette[index];
            }
            else if (index >= 16 && index <= 231)
            {
                // Web / XTerm standard cube representation
                int val = index - 16;
                int b = (val % 6) == 0 ? 0 : (val % 6) * 40 + 55;
                val /= 6;
                int g = (val % 6) == 0 ? 0 : (val % 6) * 40 + 55;
                val /= 6;
                int r = (val == 0) ? 0 : val * 40 + 55;
                
                return (uint)((r << 16) | (g << 8) | b);
            }
            else if (index >= 232 && index <= 255)
            {
                // Grayscale gradients
                int gray = (index - 232) * 10 + 8;
                return (uint)((gray << 16) | (gray << 8) | gray);
            }

            return TerminalCell.DefaultForeground;
        }

        private void HandleOscChar(char c, TerminalBuffer buffer)
        {
            // BEL ends the OSC at once, ESC waits for a following backslash, and every other byte,
            // control bytes included, is appended.
            if (c == '\x07')
            {
                ExecuteOsc();
                _state = ParserState.Normal;
            }
            else if (c == '\x1B')
            {
                _state = ParserState.OscEsc;
            }
            else
            {
                _oscBuffer.Append(c);
            }
        }

        /// <summary>
        /// Splits only at the first ';': codes 0 and 2 raise TitleChanged with the rest, which may
        /// hold more semicolons, so "0;a;b" gives "a;b". Without a ';' or with another code nothing
        /// happens. The buffer is left as is and cleared at the next "ESC ]".
        /// </summary>
        private void ExecuteOsc()
        {
            string oscString = _oscBuffer.ToString();
            string[] split = oscString.Split(new[] { ';' }, 2);
            if (split.Length == 2)
            {
                if (split[0] == "0" || split[0] == "2")
                {
                    TitleChanged?.Invoke(split[1]);
                }
            }
        }
    }
}
