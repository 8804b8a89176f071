/*
 * Renders NFO-style text in a custom WinForms control on a fixed 8×12 pixel character grid,
 * drawing each character separately through GDI. Cyrillic characters use a bold Lucida Console
 * font and the wide-character call, and everything else is sent as code page 437 bytes in the
 * Terminal font. Assigning TextContent splits and tab-expands the lines, scans them for link-like
 * tokens into per-line spans, resets the selection and repaints. Painting fills the selection
 * highlight with GDI+ first, then takes the device context and draws the visible lines from the
 * current vertical and horizontal offsets, colouring and optionally underlining link spans. Mouse
 * handling turns pixel points into row/column cells for selection and link clicks, keys scroll or
 * raise copy and select-all, and each offset change is clamped and announced through
 * ViewMetricsChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Mp3ReleaserModern;

public sealed class ClassicNfoRenderer : Control
{
    /// <summary>
    /// Every glyph occupies one 8-pixel-wide, 12-pixel-high cell; these constants drive font
    /// creation, hit-testing, scroll metrics and pixel placement together, so changing one changes
    /// all of them.
    /// </summary>
    private const int CharWidth = 8;
    private const int CharHeight = 12;
    /// <summary>
    /// Tab stops fall every 8 columns: a tab reached at column 5 becomes 3 spaces, one reached at
    /// column 8 becomes 8.
    /// </summary>
    private const int TabWidth = 8;
    /// <summary>
    /// GDI charset values written into LOGFONT: the OEM charset goes with the Terminal font that
    /// receives code page 437 bytes, the default charset with Lucida Console.
    /// </summary>
    private const byte DefaultCharset = 1;
    private const byte OemCharset = 255;
    private const int TransparentBkMode = 1;

    /// <summary>
    /// Matches bare domains ending in .com, .net or .org, optionally followed by a path starting
    /// with '/'. It is used both to detect scheme-less links and, in NormalizeUrl, to accept them;
    /// "example.org/files" matches, "example.de" does not.
    /// </summary>
    private static readonly Regex DomainLikeRegex = new(@"^[A-Za-z0-9][A-Za-z0-9\.-]*\.(com|net|org)(/.*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Splits a line into whitespace-separated tokens; each match's Index is the token's starting
    /// column for link spans.
    /// </summary>
    private static readonly Regex NonWhitespaceRegex = new(@"\S+", RegexOptions.Compiled);
    /// <summary>
    /// Code page 437 encoder for the Terminal path, producing one byte per character.
    /// </summary>
    private static readonly Encoding OemEncoding = Encoding.GetEncoding(437);

    /// <summary>
    /// Link spans keyed by zero-based line index. Only lines with at least one link get an entry,
    /// and each list is in left-to-right order because spans are added in regex match order.
    /// </summary>
    private readonly Dictionary<int, List<LinkSpan>> _linksByLine = new();

    private string _textContent = "";
    private string[] _lines = Array.Empty<string>();
    private Color _renderBackColor = Color.White;
    private Color _renderForeColor = Color.Black;
    private bool _linksEnabled = true;
    private bool _underlineLinks = true;
    /// <summary>
    /// Native GDI font handles owned by this control, created in CreateFonts and released through
    /// DeleteFontHandle; zero means no handle.
    /// </summary>
    private nint _terminalFontHandle;
    private nint _terminalUnderlineFontHandle;
    private nint _unicodeFontHandle;
    private nint _unicodeUnderlineFontHandle;
    private bool _isSelecting;
    private int _verticalOffset;
    private int _horizontalOffset;
    /// <summary>
    /// Static, so the 300-event cap in DebugReport is shared by every instance in the process.
    /// </summary>
    private static int _debugEventCount;
    /// <summary>
    /// Anchor is where the drag began and caret is where it currently is. Either may come first in
    /// the text, so readers go through GetSelectionStart/End, and equal cells mean no selection.
    /// </summary>
    private TextCell _selectionAnchor;
    private TextCell _selectionCaret;
    /// <summary>
    /// Cell and link URL captured on left mouse-down, so OnMouseUp can tell a click from a drag and
    /// only opens a link pressed and released on the same link.
    /// </summary>
    private TextCell _mouseDownCell;
    private string? _mouseDownLinkUrl;

    public ClassicNfoRenderer()
    {
        // Double-buffered user painting with repaint on resize; Selectable together with TabStop
        // lets the control take focus, so keyboard scrolling and shortcuts reach it.
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.Selectable,
            true);

        TabStop = true;
        BackColor = Color.White;
        MouseWheel += OnRendererMouseWheel;

        // Fonts must exist before the first paint, because DrawSegmentChunk selects these handles
        // directly.
        CreateFonts();
        ResetSelection();
        NotifyViewMetricsChanged();
    }

    public event EventHandler? ViewMetricsChanged;
    public event EventHandler? CopyRequested;
    public event EventHandler? ContextMenuRequested;

    public string TextContent
    {
        get => _textContent;
        set
        {
            // Null is stored as an empty string, which yields zero lines and no links.
            _textContent = value ?? "";
            _lines = SplitLines(_textContent);
            // Diagnostic event carrying the length, line count and a short preview; it has no
            // effect on rendering.
            DebugReport(
                "D",
                "ClassicNfoRenderer.cs:126",
                "[DEBUG] TextContent assigned",
                new Dictionary<string, object?>
                {
                    ["length"] = _textContent.Length,
                    ["lineCount"] = _lines.Length,
                    ["preview"] = PreviewForDebug(_textContent),
                    ["hasCyrillic"] = _textContent.Any(IsCyrillic),
                    ["hasDrawingChars"] = _textContent.IndexOfAny(['░', '▒', '▓', '█', '─', '│', '┌', '┐', '└', '┘']) >= 0
                });
            // Order matters here. Links are rebuilt from the new lines, the old selection is
            // dropped because its cells may not exist in the new text, and offsets are clamped to
            // the new size before repainting.
            RebuildLinks();
            ResetSelection();
            ClampOffsets();
            RefreshRenderer();
        }
    }

    public Color RenderBackColor
    {
        get => _renderBackColor;
        set
        {
            _renderBackColor = value;
            // Keeps the Control's BackColor in step; GetLinkColor and GetSelectionColor also key
            // off this value.
            BackColor = value;
            RefreshRenderer();
        }
    }

    public Color RenderForeColor
    {
        get => _renderForeColor;
        set
        {
            _renderForeColor = value;
            RefreshRenderer();
        }
    }

    public bool LinksEnabled
    {
        get => _linksEnabled;
        set
        {
            _linksEnabled = value;
            RefreshRenderer();
        }
    }

    public bool UnderlineLinks
    {
        get => _underlineLinks;
        set
        {
            _underlineLinks = value;
            RefreshRenderer();
        }
    }

    public int VerticalOffset
    {
        get => _verticalOffset;
        set
        {
            // Clamped to 0..MaxVerticalOffset, and an unchanged value skips the repaint and the
            // event. Example: 100 lines with 40 visible rows allow 0..60, so 75 becomes 60.
            var clamped = Math.Max(0, Math.Min(value, MaxVerticalOffset));
            if (_verticalOffset == clamped)
                return;

            _verticalOffset = clamped;
            RefreshRenderer();
        }
    }

    public int HorizontalOffset
    {
        get => _horizontalOffset;
        set
        {
            // Clamped to 0..MaxHorizontalOffset; a longest line of 120 characters with 80 visible
            // columns allows 0..40.
            var clamped = Math.Max(0, Math.Min(value, MaxHorizontalOffset));
            if (_horizontalOffset == clamped)
                return;

            _horizontalOffset = clamped;
            RefreshRenderer();
        }
    }

    /// <summary>
    /// Counts whole cells only, with a minimum of 1. A 250-pixel-high client gives 250/12 = 20
    /// rows; the partly visible 21st row is still painted by OnPaint but not counted here.
    /// </summary>
    public int VisibleRowCount => Math.Max(1, GetViewportBounds().Height / CharHeight);
    public int VisibleColumnCount => Math.Max(1, GetViewportBounds().Width / CharWidth);
    public int TotalRowCount => _lines.Length;
    /// <summary>
    /// Scans every line on each call, and the clamps and MaxHorizontalOffset call it repeatedly.
    /// </summary>
    public int MaxLineLength => _lines.Length == 0 ? 0 : _lines.Max(line => line.Length);
    public int MaxVerticalOffset => Math.Max(0, TotalRowCount - VisibleRowCount);
    public int MaxHorizontalOffset => Math.Max(0, MaxLineLength - VisibleColumnCount);
    /// <summary>
    /// A selection exists only when anchor and caret differ; a plain click leaves them equal.
    /// </summary>
    public bool HasSelection => TextCell.Compare(GetSelectionStart(), GetSelectionEnd()) != 0;
    public string SelectedText => GetSelectedText();

    /// <summary>
    /// ANSI output of pre-encoded bytes, used for the code page 437 path.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern bool TextOutA(nint hdc, int x, int y, byte[] lpString, int c);

    /// <summary>
    /// Wide-character output, used only for Cyrillic characters.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool TextOutW(nint hdc, int x, int y, string lpString, int c);

    /// <summary>
    /// Uses CharSet.Auto to match the LOGFONT struct, so the face name is marshalled in the same
    /// character width as the function variant selected.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern nint CreateFontIndirect([System.Runtime.InteropServices.In] ref LOGFONT lplf);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint h);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern uint SetTextColor(nint hdc, int crColor);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern int SetBkMode(nint hdc, int iBkMode);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern int SetTextCharacterExtra(nint hdc, int nCharExtra);

    /// <summary>
    /// Managed mirror of the GDI LOGFONT structure. Fields must stay in this order, and the face
    /// name is an inline 32-character buffer as the native layout requires.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private struct LOGFONT
    {
        public int lfHeight;
        public int lfWidth;
        public int lfEscapement;
        public int lfOrientation;
        public int lfWeight;
        public byte lfItalic;
        public byte lfUnderline;
        public byte lfStrikeOut;
        public byte lfCharSet;
        public byte lfOutPrecision;
        public byte lfClipPrecision;
        public byte lfQuality;
        public byte lfPitchAndFamily;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
        public string lfFaceName;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        var viewport = GetViewportBounds();
        // The background is cleared with the render colour even when the viewport is empty.
        e.Graphics.Clear(_renderBackColor);

        if (viewport.Width <= 0 || viewport.Height <= 0)
            return;

        // The selection highlight is drawn with GDI+ before GetHdc, because the Graphics object
        // cannot be used while the HDC is held. Text drawn afterwards has a transparent
        // background, so the highlight shows through.
        DrawSelectionBackgrounds(e.Graphics, viewport);

        var hdc = e.Graphics.GetHdc();
        try
        {
            SetBkMode(hdc, TransparentBkMode);

            var visibleRows = Math.Max(1, viewport.Height / CharHeight);
            var firstRow = VerticalOffset;
            var firstColumn = HorizontalOffset;
            var linkColor = GetLinkColor();

            // Runs to visibleRows inclusive so a partly visible last row is drawn: with 20 full
            // rows, rows 0..20 are attempted.
            for (var row = 0; row <= visibleRows; row++)
            {
                var lineIndex = firstRow + row;
                if (lineIndex >= _lines.Length)
                    break;

                var y = row * CharHeight;
                var line = _lines[lineIndex];
                // A line no longer than the horizontal offset has nothing visible and is skipped.
                if (firstColumn >= line.Length)
                    continue;

                // The link-aware path is taken only when links are enabled and this line has
                // spans; otherwise the visible tail of the line is drawn in the normal colour.
                if (_linksEnabled && _linksByLine.TryGetValue(lineIndex, out var spans) && spans.Count > 0)
                {
                    DrawLineWithLinks(hdc, line, spans, firstColumn, y, linkColor);
                }
                else
                {
                    // visibleText starts at firstColumn and DrawSegment subtracts HorizontalOffset
                    // from that index, so the first visible character lands at x = 0.
                    var visibleText = line[firstColumn..];
                    DrawSegment(hdc, visibleText, firstColumn, y, _renderForeColor, false);
                }
            }
        }
        finally
        {
            // Released in finally, so an exception during native drawing does not leave the
            // Graphics locked.
            e.Graphics.ReleaseHdc(hdc);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken on any button, so keyboard scrolling works after clicking.
        Focus();

        if (e.Button == MouseButtons.Right)
        {
            // The right button only raises ContextMenuRequested and leaves the selection
            // untouched.
            ContextMenuRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (e.Button != MouseButtons.Left)
            return;

        // Anchor and caret are both set to the press cell, so the selection stays empty until the
        // mouse reaches another cell. Capture keeps move and up events arriving while dragging
        // outside, and GetCellFromPoint clamps those points to edge cells.
        var cell = GetCellFromPoint(e.Location);
        _mouseDownCell = cell;
        _mouseDownLinkUrl = GetLinkAtCell(cell)?.Url;
        _selectionAnchor = cell;
        _selectionCaret = cell;
        _isSelecting = true;
        Capture = true;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        var cell = GetCellFromPoint(e.Location);
        if (_isSelecting)
        {
            // Repaints only when the caret actually moves to a different cell.
            if (cell != _selectionCaret)
            {
                _selectionCaret = cell;
                Invalidate();
            }

            return;
        }

        // When not dragging, the cursor shows whether a link is under the pointer.
        Cursor = _linksEnabled && GetLinkAtCell(cell) != null ? Cursors.Hand : Cursors.IBeam;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);

        // After a right click only the hover cursor is refreshed.
        if (e.Button == MouseButtons.Right)
        {
            var cell = GetCellFromPoint(e.Location);
            Cursor = _linksEnabled && GetLinkAtCell(cell) != null ? Cursors.Hand : Cursors.IBeam;
            return;
        }

        if (e.Button != MouseButtons.Left)
            return;

        Capture = false;
        var releasedCell = GetCellFromPoint(e.Location);
        // A click means release on the press cell with an empty selection. Dragging away and back
        // to the press cell makes anchor and caret equal again, so that still counts as a click.
        var wasClick = _mouseDownCell == releasedCell && !HasSelection;
        _isSelecting = false;

        if (wasClick && _linksEnabled)
        {
            var link = GetLinkAtCell(releasedCell);
            // The URL must match the one captured at mouse-down, so pressing on one link and
            // releasing on another opens nothing.
            if (link != null && string.Equals(link.Url, _mouseDownLinkUrl, StringComparison.Ordinal))
            {
                try
                {
                    // Shell execute hands the URL to the system's default handler for its scheme.
                    Process.Start(new ProcessStartInfo(link.Url) { UseShellExecute = true });
                }
                catch
                {
                    // Если открыть ссылку не удалось, NFO остаётся доступным для явного копирования.
                }
            }
        }

        Cursor = _linksEnabled && GetLinkAtCell(releasedCell) != null ? Cursors.Hand : Cursors.IBeam;
    }

    protected override void OnLeave(EventArgs e)
    {
        base.OnLeave(e);
        // The cursor is reset to the default only when no drag is in progress.
        if (!_isSelecting)
            Cursor = Cursors.Default;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Resizing changes the visible row and column counts, so the old offsets may now exceed
        // the new maxima.
        ClampOffsets();
        RefreshRenderer();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Modifier bits are masked off, so Ctrl+A and Ctrl+C are also treated as input keys.
        // Arrow, paging, Home and End keys reach this control instead of being used for dialog
        // navigation.
        var key = keyData & Keys.KeyCode;
        switch (key)
        {
            case Keys.Left:
            case Keys.Right:
            case Keys.Up:
            case Keys.Down:
            case Keys.PageDown:
            case Keys.PageUp:
            case Keys.Home:
            case Keys.End:
            case Keys.A:
            case Keys.C:
                return true;
        }

        return base.IsInputKey(keyData);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+A and Ctrl+C are consumed here; copying itself is left to CopyRequested
        // subscribers, which can read SelectedText.
        if (keyData == (Keys.Control | Keys.A))
        {
            SelectAll();
            return true;
        }

        if (keyData == (Keys.Control | Keys.C))
        {
            CopyRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }

        // Paging moves one row less than a screen so one line of context stays visible; for
        // example, 20 visible rows page by 19.
        var pageRows = Math.Max(1, VisibleRowCount - 1);
        var pageColumns = Math.Max(1, VisibleColumnCount - 1);
        // keyData includes modifiers, so each combination needs its own arm, and the Shift
        // variants behave like the plain keys. TrySetOffsets returns false when clamping leaves
        // the offsets unchanged, which lets the base class see the key.
        var handled = keyData switch
        {
            Keys.Up => TrySetOffsets(VerticalOffset - 1, HorizontalOffset),
            Keys.Down => TrySetOffsets(VerticalOffset + 1, HorizontalOffset),
            Keys.Left => TrySetOffsets(VerticalOffset, HorizontalOffset - 1),
            Keys.Right => TrySetOffsets(VerticalOffset, HorizontalOffset + 1),
            Keys.PageUp => TrySetOffsets(VerticalOffset - pageRows, HorizontalOffset),
            Keys.PageDown => TrySetOffsets(VerticalOffset + pageRows, HorizontalOffset),
            Keys.Home => TrySetOffsets((ModifierKeys & Keys.Control) == Keys.Control ? 0 : VerticalOffset, 0),
            Keys.End => TrySetOffsets((ModifierKeys & Keys.Control) == Keys.Control ? MaxVerticalOffset : VerticalOffset, MaxHorizontalOffset),
            Keys.Control | Keys.Home => TrySetOffsets(0, 0),
            Keys.Control | Keys.End => TrySetOffsets(MaxVerticalOffset, MaxHorizontalOffset),
            Keys.Shift | Keys.PageUp => TrySetOffsets(VerticalOffset - pageRows, HorizontalOffset),
            Keys.Shift | Keys.PageDown => TrySetOffsets(VerticalOffset + pageRows, HorizontalOffset),
            Keys.Shift | Keys.Left => TrySetOffsets(VerticalOffset, HorizontalOffset - 1),
            Keys.Shift | Keys.Right => TrySetOffsets(VerticalOffset, HorizontalOffset + 1),
            _ => false
        };

        return handled || base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        // All four native font handles are released here; DeleteFontHandle skips zero handles.
        DeleteFontHandle(ref _terminalFontHandle);
        DeleteFontHandle(ref _terminalUnderlineFontHandle);
        DeleteFontHandle(ref _unicodeFontHandle);
        DeleteFontHandle(ref _unicodeUnderlineFontHandle);
        base.Dispose(disposing);
    }

    private void CreateFonts()
    {
        // Any previous handles are deleted first, so calling this again does not leak GDI objects.
        DeleteFontHandle(ref _terminalFontHandle);
        DeleteFontHandle(ref _terminalUnderlineFontHandle);
        DeleteFontHandle(ref _unicodeFontHandle);
        DeleteFontHandle(ref _unicodeUnderlineFontHandle);

        // Terminal uses the OEM charset at normal weight (400) for code page 437 bytes, and Lucida
        // Console uses bold weight (700) for Cyrillic. Each has an underlined twin for links.
        var lfTerminal = CreateLogFont("Terminal", OemCharset, 400, false);
        var lfTerminalUnderline = CreateLogFont("Terminal", OemCharset, 400, true);
        var lfUnicode = CreateLogFont("Lucida Console", DefaultCharset, 700, false);
        var lfUnicodeUnderline = CreateLogFont("Lucida Console", DefaultCharset, 700, true);

        // CreateFontIndirect returns zero on failure; DrawSegmentChunk falls back to the plain
        // handle when an underline handle is zero.
        _terminalFontHandle = CreateFontIndirect(ref lfTerminal);
        _terminalUnderlineFontHandle = CreateFontIndirect(ref lfTerminalUnderline);
        _unicodeFontHandle = CreateFontIndirect(ref lfUnicode);
        _unicodeUnderlineFontHandle = CreateFontIndirect(ref lfUnicodeUnderline);
    }

    private static LOGFONT CreateLogFont(string faceName, byte charSet, int weight, bool underline)
    {
        // Height and width are set to the grid cell size so glyphs fit the 8×12 cells; all unset
        // fields stay zero.
        return new LOGFONT
        {
            lfHeight = CharHeight,
            lfWidth = CharWidth,
            lfWeight = weight,
            lfUnderline = (byte)(underline ? 1 : 0),
            lfQuality = 3,
            lfCharSet = charSet,
            lfFaceName = faceName
        };
    }

    /// <summary>
    /// Walks the spans left to right, drawing plain text between spans and link text inside them,
    /// clipped to start at startCol; spans must be sorted by start column. Example: line length 30,
    /// startCol 5 and a span at 10 of length 8 give plain columns 5..9, link 10..17, then plain
    /// 18..29.
    /// </summary>
    private void DrawLineWithLinks(nint hdc, string line, List<LinkSpan> spans, int startCol, int y, Color linkColor)
    {
        var cursor = startCol;
        var endColumn = line.Length;

        foreach (var span in spans)
        {
            // Spans ending at or before the first visible column lie entirely off-screen to the
            // left.
            if (span.StartColumn + span.Length <= startCol)
                continue;

            // Any later span starts even further right, so the loop can stop.
            if (span.StartColumn >= endColumn)
                break;

            if (span.StartColumn > cursor)
                DrawSlice(hdc, line, cursor, span.StartColumn - cursor, y, _renderForeColor, false, startCol);

            var linkStart = Math.Max(span.StartColumn, startCol);
            var linkEnd = Math.Min(span.StartColumn + span.Length, endColumn);
            if (linkEnd > linkStart)
                DrawSlice(hdc, line, linkStart, linkEnd - linkStart, y, linkColor, _underlineLinks, startCol);

            // The cursor moves to the end of the span, and Math.Max keeps it from moving
            // backwards.
            cursor = Math.Max(cursor, span.StartColumn + span.Length);
        }

        // Remaining text after the last span is drawn in the normal colour.
        if (cursor < endColumn)
            DrawSlice(hdc, line, cursor, endColumn - cursor, y, _renderForeColor, false, startCol);
    }

    /// <summary>
    /// Checks the slice against the line before cutting it: out-of-range starts are ignored and
    /// lengths past the end are shortened. visibleStartColumn is only reported to diagnostics.
    /// </summary>
    private void DrawSlice(nint hdc, string line, int startColumn, int length, int y, Color color, bool underline, int visibleStartColumn)
    {
        if (length <= 0)
            return;

        if (startColumn < 0 || startColumn >= line.Length)
            return;

        var safeLength = Math.Min(length, line.Length - startColumn);
        if (safeLength <= 0)
            return;

        var text = line.Substring(startColumn, safeLength);
        if (ShouldDebugText(text))
        {
            DebugReport(
                "B",
                "ClassicNfoRenderer.cs:507",
                "[DEBUG] DrawSlice",
                new Dictionary<string, object?>
                {
                    ["startColumn"] = startColumn,
                    ["visibleStartColumn"] = visibleStartColumn,
                    ["length"] = safeLength,
                    ["horizontalOffset"] = HorizontalOffset,
                    ["preview"] = PreviewForDebug(text)
                });
        }

        // startColumn is passed as the in-line index, so DrawSegment places the slice at its true
        // column minus the scroll offset.
        DrawSegment(hdc, text, startColumn, y, color, underline);
    }

    private void DrawSegment(nint hdc, string text, int startIndexInLine, int y, Color color, bool underline)
    {
        if (string.IsNullOrEmpty(text))
            return;

        // Tabs and control characters are replaced before drawing; an empty result draws nothing.
        text = SanitizeRenderableText(text, startIndexInLine);
        if (text.Length == 0)
            return;

        if (ShouldDebugText(text))
        {
            DebugReport(
                "A",
                "ClassicNfoRenderer.cs:525",
                "[DEBUG] DrawSegment",
                new Dictionary<string, object?>
                {
                    ["startIndexInLine"] = startIndexInLine,
                    ["horizontalOffset"] = HorizontalOffset,
                    ["y"] = y,
                    ["length"] = text.Length,
                    ["preview"] = PreviewForDebug(text)
                });
        }

        // Each character is drawn on its own at a computed x, so every glyph lands on the 8-pixel
        // grid whatever the font's own advance width. A character at line index 12 with
        // HorizontalOffset 4 is drawn at x = (12 - 4) × 8 = 64.
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            var x = (startIndexInLine + index - HorizontalOffset) * CharWidth;
            // IsCyrillic chooses both the font and the output call for each character.
            DrawSegmentChunk(hdc, ch.ToString(), x, y, color, underline, IsCyrillic(ch));
        }
    }

    private void DrawSegmentChunk(nint hdc, string text, int x, int y, Color color, bool underline, bool isCyrillic)
    {
        if (string.IsNullOrEmpty(text))
            return;

        // Characters below space are replaced by spaces again here, the last step before the
        // native call.
        text = SanitizeChunkText(text);
        if (text.Length == 0)
            return;

        // Underline handles are used only when the caller asks for underline and their creation
        // succeeded.
        var hfont = isCyrillic
            ? (underline && _unicodeUnderlineFontHandle != IntPtr.Zero ? _unicodeUnderlineFontHandle : _unicodeFontHandle)
            : (underline && _terminalUnderlineFontHandle != IntPtr.Zero ? _terminalUnderlineFontHandle : _terminalFontHandle);

        // The previous font is saved and restored in finally, so the device context is handed back
        // as it was.
        var oldFont = SelectObject(hdc, hfont);
        try
        {
            SetBkMode(hdc, TransparentBkMode);
            SetTextCharacterExtra(hdc, 0);
            // ColorTranslator.ToWin32 produces the COLORREF layout GDI expects.
            SetTextColor(hdc, ColorTranslator.ToWin32(color));

            if (ShouldDebugText(text))
            {
                DebugReport(
                    "C",
                    "ClassicNfoRenderer.cs:564",
                    "[DEBUG] DrawSegmentChunk",
                    new Dictionary<string, object?>
                    {
                        ["x"] = x,
                        ["y"] = y,
                        ["isCyrillic"] = isCyrillic,
                        ["font"] = isCyrillic ? "Lucida Console" : "Terminal",
                        ["path"] = isCyrillic ? "TextOutW" : "TextOutA",
                        ["text"] = PreviewForDebug(text),
                        ["charCode"] = text.Length > 0 ? (int)text[0] : -1
                    });
            }

            // Cyrillic goes to TextOutW as UTF-16. Everything else is encoded to code page 437
            // bytes and drawn with the OEM Terminal font, so box-drawing and shade characters are
            // rendered through that code page.
            if (isCyrillic)
            {
                TextOutW(hdc, x, y, text, text.Length);
            }
            else
            {
                var bytes = OemEncoding.GetBytes(text);
                if (bytes.Length > 0)
                    TextOutA(hdc, x, y, bytes, bytes.Length);
            }
        }
        finally
        {
            SelectObject(hdc, oldFont);
        }
    }

    /// <summary>
    /// Expands tabs to the next multiple of TabWidth counted from startIndexInLine and turns
    /// characters below space into spaces. A StringBuilder is created only when something changes;
    /// otherwise the original string is returned. Example: startIndexInLine 5 and "a\tb": 'a' sits
    /// at column 5, and the tab fills columns 6 and 7, giving "a  b".
    /// </summary>
    private static string SanitizeRenderableText(string text, int startIndexInLine)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        StringBuilder? sanitized = null;
        var logicalColumn = startIndexInLine;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch == '\t')
            {
                sanitized ??= new StringBuilder(text.Length + 8);
                // On the first change, the unchanged prefix before this character is copied in.
                if (sanitized.Length == 0 && index > 0)
                    sanitized.Append(text, 0, index);
                var tabSize = TabWidth - (logicalColumn % TabWidth);
                sanitized.Append(' ', tabSize);
                logicalColumn += tabSize;
                continue;
            }

            var normalized = ch < ' ' ? ' ' : ch;
            if (sanitized != null)
                sanitized.Append(normalized);
            else if (normalized != ch)
            {
                sanitized = new StringBuilder(text.Length + 8);
                if (index > 0)
                    sanitized.Append(text, 0, index);
                sanitized.Append(normalized);
            }

            logicalColumn++;
        }

        return sanitized?.ToString() ?? text;
    }

    private static string SanitizeChunkText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        // Fast path: the same string is returned when nothing needs replacing.
        if (text.All(ch => ch >= ' '))
            return text;

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
            sb.Append(ch < ' ' ? ' ' : ch);
        return sb.ToString();
    }

    /// <summary>
    /// Limits diagnostics to text containing Cyrillic, the listed box-drawing and shade characters,
    /// or '-', '.' or '_'.
    /// </summary>
    private static bool ShouldDebugText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        return text.Any(IsCyrillic) ||
               text.IndexOfAny(['░', '▒', '▓', '█', '─', '│', '┌', '┐', '└', '┘', '-', '.', '_']) >= 0;
    }

    /// <summary>
    /// Escapes CR and LF and cuts to 40 characters, so a preview stays short and on one line.
    /// </summary>
    private static string PreviewForDebug(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        var normalized = text.Replace("\r", "\\r").Replace("\n", "\\n");
        return normalized.Length <= 40 ? normalized : normalized[..40];
    }

    /// <summary>
    /// Sends at most 300 events per process, and later calls return at once. Each event runs on the
    /// thread pool without being awaited, so painting never waits for it.
    /// </summary>
    private static void DebugReport(string hypothesisId, string location, string msg, Dictionary<string, object?> data)
    {
        if (Interlocked.Increment(ref _debugEventCount) > 300)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                // The target URL and session id have built-in defaults that lines beginning
                // DEBUG_SERVER_URL= and DEBUG_SESSION_ID= in a file under .dbg in the application
                // directory override.
                var envPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".dbg", "classic-render-ascii.env");
                var serverUrl = "http://127.0.0.1:7777/event";
                var sessionId = "classic-render-ascii";

                if (File.Exists(envPath))
                {
                    foreach (var line in File.ReadAllLines(envPath))
                    {
                        if (line.StartsWith("DEBUG_SERVER_URL=", StringComparison.Ordinal))
                            serverUrl = line["DEBUG_SERVER_URL=".Length..].Trim();
                        else if (line.StartsWith("DEBUG_SESSION_ID=", StringComparison.Ordinal))
                            sessionId = line["DEBUG_SESSION_ID=".Length..].Trim();
                    }
                }

                // A new HttpClient is created per event; failures of any kind, including an
                // unreachable endpoint, end in the empty catch below.
                using var client = new HttpClient();
                var json = System.Text.Json.JsonSerializer.Serialize(new
                {
                    sessionId,
                    runId = "post-fix",
                    hypothesisId,
                    location,
                    msg,
                    data,
                    ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                await client.PostAsync(serverUrl, content);
            }
            catch
            {
                // Тихо игнорируем debug-сбои, чтобы не влиять на пользовательский UI.
            }
        });
    }

    /// <summary>
    /// Covers the Unicode Cyrillic block U+0400 to U+04FF; characters outside it take the code page
    /// 437 path.
    /// </summary>
    private static bool IsCyrillic(char ch)
    {
        return ch >= '\u0400' && ch <= '\u04FF';
    }

    /// <summary>
    /// Highlights each selected row as one rectangle clipped to the visible columns. The end column
    /// is exclusive and middle rows run to their line end. Example: selection (2,3)-(4,6) at
    /// offsets (0,0) fills row 2 from column 3 to its end, all of row 3, and columns 0..5 of row 4.
    /// </summary>
    private void DrawSelectionBackgrounds(Graphics graphics, Rectangle viewport)
    {
        if (!HasSelection)
            return;

        var start = GetSelectionStart();
        var end = GetSelectionEnd();
        var visibleRows = Math.Max(1, viewport.Height / CharHeight);
        var firstRow = VerticalOffset;
        // The +1 on the last row and column includes partly visible cells at the bottom and right
        // edges.
        var lastRow = firstRow + visibleRows + 1;
        var visibleColumns = Math.Max(1, viewport.Width / CharWidth);
        var firstColumn = HorizontalOffset;
        var lastColumn = firstColumn + visibleColumns + 1;

        using var brush = new SolidBrush(GetSelectionColor());
        for (var row = start.Row; row <= end.Row; row++)
        {
            if (row < firstRow || row > lastRow || row < 0 || row >= _lines.Length)
                continue;

            var rowStart = row == start.Row ? start.Column : 0;
            var rowEnd = row == end.Row ? end.Column : _lines[row].Length;
            // Columns are clamped to the line length, so the highlight never extends past a line's
            // text.
            rowStart = Math.Max(0, Math.Min(rowStart, _lines[row].Length));
            rowEnd = Math.Max(0, Math.Min(rowEnd, _lines[row].Length));
            if (rowEnd <= rowStart || rowEnd <= firstColumn || rowStart >= lastColumn)
                continue;

            var visibleStart = Math.Max(rowStart, firstColumn);
            var visibleEnd = Math.Min(rowEnd, lastColumn);
            var x = (visibleStart - firstColumn) * CharWidth;
            var y = (row - firstRow) * CharHeight;
            var width = (visibleEnd - visibleStart) * CharWidth;
            graphics.FillRectangle(brush, x, y, width, CharHeight);
        }
    }

    /// <summary>
    /// Covers the whole client area, with negative sizes treated as zero.
    /// </summary>
    private Rectangle GetViewportBounds()
    {
        var width = Math.Max(0, ClientSize.Width);
        var height = Math.Max(0, ClientSize.Height);
        return new Rectangle(0, 0, width, height);
    }

    private void OnRendererMouseWheel(object? sender, MouseEventArgs e)
    {
        // Wheel forward (positive delta) scrolls up 10 rows and backward scrolls down 10, whatever
        // the delta's size; the VerticalOffset setter clamps the result.
        var delta = e.Delta > 0 ? -10 : 10;
        VerticalOffset += delta;
    }

    private void ResetSelection()
    {
        // All zeros mean an empty selection and no pending click.
        _selectionAnchor = new TextCell(0, 0);
        _selectionCaret = new TextCell(0, 0);
        _mouseDownCell = new TextCell(0, 0);
        _mouseDownLinkUrl = null;
        _isSelecting = false;
    }

    private void SelectAll()
    {
        // The caret goes after the last character of the last line; on empty text both cells are
        // (0,0), so there is no selection.
        var lastRow = Math.Max(0, _lines.Length - 1);
        var lastColumn = _lines.Length == 0 ? 0 : _lines[lastRow].Length;
        _selectionAnchor = new TextCell(0, 0);
        _selectionCaret = new TextCell(lastRow, lastColumn);
        Invalidate();
    }

    /// <summary>
    /// Points are clamped into the viewport first and then offset by the scroll position, so
    /// dragging outside selects up to the edge cell without scrolling. Example: point (20, 30) with
    /// vertical offset 2 and horizontal offset 5 gives row 2 + 30/12 = 4 and column 5 + 20/8 = 7.
    /// </summary>
    private TextCell GetCellFromPoint(Point point)
    {
        var viewport = GetViewportBounds();
        var maxViewportX = Math.Max(0, viewport.Width - 1);
        var maxViewportY = Math.Max(0, viewport.Height - 1);
        var viewportX = Math.Max(0, Math.Min(maxViewportX, point.X));
        var viewportY = Math.Max(0, Math.Min(maxViewportY, point.Y));
        // Координата мыши задаёт видимую ячейку; реальная позиция учитывает сдвиг viewport.
        var rawRow = VerticalOffset + (viewportY / CharHeight);
        if (_lines.Length == 0)
            return new TextCell(0, 0);

        // Курсор ниже строк должен фиксироваться на последней строке, иначе выделение
        // будет «убегать» за пределы документа и логика выравнивания текста ведётся неустойчиво.
        var row = Math.Max(0, Math.Min(_lines.Length - 1, rawRow));
        var rawColumn = HorizontalOffset + (viewportX / CharWidth);
        // Колонка тоже ограничена длиной строки, чтобы выделение не развирало пустые пробелы.
        var column = Math.Max(0, Math.Min(_lines[row].Length, rawColumn));
        return new TextCell(row, column);
    }

    /// <summary>
    /// Uses row-major ordering via TextCell.Compare, so a backward drag still yields start before
    /// end.
    /// </summary>
    private TextCell GetSelectionStart()
    {
        return TextCell.Compare(_selectionAnchor, _selectionCaret) <= 0 ? _selectionAnchor : _selectionCaret;
    }

    private TextCell GetSelectionEnd()
    {
        return TextCell.Compare(_selectionAnchor, _selectionCaret) <= 0 ? _selectionCaret : _selectionAnchor;
    }

    /// <summary>
    /// Copies from the start cell to the end cell with the end column exclusive, joining rows with
    /// CRLF. Example: lines "abcdef" and "xyz" with selection (0,2)-(1,1) give "cdef\r\nx".
    /// </summary>
    private string GetSelectedText()
    {
        if (!HasSelection)
            return "";

        if (_lines.Length == 0)
            return "";

        var start = GetSelectionStart();
        var end = GetSelectionEnd();
        var selectedLines = new List<string>();
        for (var row = start.Row; row <= end.Row; row++)
        {
            if (row < 0 || row >= _lines.Length)
                continue;

            var line = _lines[row];
            var from = row == start.Row ? Math.Min(start.Column, line.Length) : 0;
            var to = row == end.Row ? Math.Min(end.Column, line.Length) : line.Length;
            // Guards against a negative substring length.
            if (to < from)
                to = from;

            selectedLines.Add(line.Substring(from, to - from));
        }

        return string.Join("\r\n", selectedLines);
    }

    /// <summary>
    /// Rebuilds all link spans from _lines and must run after _lines changes. Tokens containing '@'
    /// are skipped, so e-mail addresses never become links.
    /// </summary>
    private void RebuildLinks()
    {
        _linksByLine.Clear();

        for (var row = 0; row < _lines.Length; row++)
        {
            var line = _lines[row];
            var spans = new List<LinkSpan>();

            foreach (Match match in NonWhitespaceRegex.Matches(line))
            {
                var token = match.Value;
                if (token.Contains('@'))
                    continue;

                int offset = -1;
                var httpIndex = token.IndexOf("http", StringComparison.OrdinalIgnoreCase);
                var wwwIndex = token.IndexOf("www.", StringComparison.OrdinalIgnoreCase);

                if (httpIndex >= 0)
                {
                    offset = httpIndex;
                }
                else if (wwwIndex >= 0)
                {
                    if (token.Length > wwwIndex + 4 && char.IsLetterOrDigit(token[wwwIndex + 4]))
                        offset = wwwIndex;
                }
                else
                {
                    var trimmedToken = token.TrimStart('.');
                    if (DomainLikeRegex.IsMatch(trimmedToken))
                        offset = token.IndexOf(trimmedToken, StringComparison.Ordinal);
                }

                if (offset == -1)
                    continue;

                var rawSegment = token[offset..].TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '>', '`', '\'', '"');
                if (rawSegment.Length < 4)
                    continue;

                // NormalizeUrl is the final filter: a token that starts with "http" but has no
                // "://" returns null and is skipped.
                var normalized = NormalizeUrl(rawSegment);
                if (normalized == null)
                    continue;

                spans.Add(new LinkSpan
                {
                    StartColumn = match.Index + offset,
                    Length = rawSegment.Length,
                    Url = normalized
                });
            }

            if (spans.Count > 0)
                _linksByLine[row] = spans;
        }
    }

    /// <summary>
    /// Returns the first span whose half-open column range contains the cell, or null when links
    /// are disabled or the row has none.
    /// </summary>
    private LinkSpan? GetLinkAtCell(TextCell cell)
    {
        if (!_linksEnabled)
            return null;

        if (!_linksByLine.TryGetValue(cell.Row, out var spans))
            return null;

        foreach (var span in spans)
        {
            if (cell.Column >= span.StartColumn && cell.Column < span.StartColumn + span.Length)
                return span;
        }

        return null;
    }

    /// <summary>
    /// Zero-based row and column; record-struct value equality lets the mouse handlers compare
    /// cells with == and !=.
    /// </summary>
    private readonly record struct TextCell(int Row, int Column)
    {
        /// <summary>
        /// Row-major order: row first, then column to break ties, returning negative, zero or
        /// positive like CompareTo.
        /// </summary>
        public static int Compare(TextCell left, TextCell right)
        {
            if (left.Row != right.Row)
                return left.Row.CompareTo(right.Row);

            return left.Column.CompareTo(right.Column);
        }
    }

    /// <summary>
    /// One detected link; StartColumn and Length count characters of the tab-expanded line.
    /// </summary>
    private sealed class LinkSpan
    {
        public required int StartColumn { get; init; }
        public required int Length { get; init; }
        public required string Url { get; init; }
    }

    /// <summary>
    /// Counts columns from the start of the string and returns the input unchanged when it has no
    /// tabs. Example: "ab\tc" gives "ab", 6 spaces, then "c".
    /// </summary>
    private static string ExpandTabs(string s, int tabSize = TabWidth)
    {
        if (string.IsNullOrEmpty(s) || tabSize <= 0)
            return s;

        if (s.IndexOf('\t') < 0)
            return s;

        var sb = new StringBuilder(s.Length + 16);
        var col = 0;

        foreach (var ch in s)
        {
            if (ch == '\t')
            {
                var spaces = tabSize - (col % tabSize);
                sb.Append(' ', spaces);
                col += spaces;
            }
            else
            {
                sb.Append(ch);
                col++;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// CRLF and lone CR are normalized to LF before splitting, so all three endings behave alike,
    /// and a trailing newline yields a final empty line. Tabs are expanded here, so column indices
    /// everywhere else refer to the expanded text.
    /// </summary>
    private static string[] SplitLines(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
        var split = normalized.Split('\n');
        var result = new string[split.Length];
        for (var index = 0; index < split.Length; index++)
            result[index] = ExpandTabs(split[index], TabWidth);
        return result;
    }

    private Color GetLinkColor()
    {
        // Link colour flips with background brightness: cyan on dark backgrounds, blue on light
        // ones.
        return IsDarkColor(_renderBackColor) ? Color.Cyan : Color.Blue;
    }

    private Color GetSelectionColor()
    {
        // Translucent highlight (alpha 90 on dark, 110 on light), so text drawn afterwards stays
        // visible.
        return IsDarkColor(_renderBackColor)
            ? Color.FromArgb(90, 70, 110, 255)
            : Color.FromArgb(110, 51, 153, 255);
    }

    private static bool IsDarkColor(Color color)
    {
        // Weighted brightness with weights summing to 1000, compared against 128 × 1000. White
        // gives 255000 and counts as light; pure red gives 76245 and counts as dark.
        return (color.R * 299 + color.G * 587 + color.B * 114) < 128000;
    }

    /// <summary>
    /// Clamps both offsets and repaints only if either changed; the return value tells
    /// ProcessCmdKey whether the key was consumed.
    /// </summary>
    private bool TrySetOffsets(int verticalOffset, int horizontalOffset)
    {
        var clampedVertical = Math.Max(0, Math.Min(verticalOffset, MaxVerticalOffset));
        var clampedHorizontal = Math.Max(0, Math.Min(horizontalOffset, MaxHorizontalOffset));
        if (_verticalOffset == clampedVertical && _horizontalOffset == clampedHorizontal)
            return false;

        _verticalOffset = clampedVertical;
        _horizontalOffset = clampedHorizontal;
        RefreshRenderer();
        return true;
    }

    private void ClampOffsets()
    {
        // Writes the fields directly, without raising events or repainting; callers follow up with
        // RefreshRenderer or a repaint.
        _verticalOffset = Math.Max(0, Math.Min(_verticalOffset, MaxVerticalOffset));
        _horizontalOffset = Math.Max(0, Math.Min(_horizontalOffset, MaxHorizontalOffset));
    }

    private static void DeleteFontHandle(ref nint handle)
    {
        if (handle == IntPtr.Zero)
            return;

        DeleteObject(handle);
        // Zeroed after deletion, so a later Dispose or CreateFonts does not delete the handle
        // twice.
        handle = IntPtr.Zero;
    }

    private void RefreshRenderer()
    {
        // Every setter and scroll path ends here. Listeners hear ViewMetricsChanged before the
        // repaint, and Invalidate followed by Update paints synchronously, so scrolling shows at
        // once.
        ClampOffsets();
        NotifyViewMetricsChanged();
        Invalidate();
        Update();
    }

    private void NotifyViewMetricsChanged()
    {
        ViewMetricsChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string? NormalizeUrl(string token)
    {
        if (token.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            token.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return token;
        }

        if (token.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            return $"https://{token}";

        if (DomainLikeRegex.IsMatch(token))
            return $"https://{token}";

        return null;
    }
}
