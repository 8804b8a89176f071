using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Mp3ReleaserModern;
using Xunit;

namespace NfoViewer.Tests;

/// <summary>
/// Drives the renderer as Windows Forms does: a set size, its public members, and its protected
/// mouse and key handlers with real event arguments.
/// </summary>
public class ClassicNfoRendererTests
{
    // 80 columns by 24 rows of 8x12 cells.
    private static ClassicNfoRenderer Create(string text)
    {
        return new ClassicNfoRenderer { Size = new Size(640, 288), TextContent = text };
    }

    private static string Lines(int count)
    {
        return string.Join("\r\n", Enumerable.Range(0, count).Select(i => "line " + i));
    }

    private static void Mouse(ClassicNfoRenderer renderer, string handler, MouseButtons button, int column, int row, int delta = 0)
    {
        var args = new MouseEventArgs(button, 1, column * 8 + 2, row * 12 + 2, delta);
        typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(renderer, new object[] { args });
    }

    private static void Drag(ClassicNfoRenderer renderer, int fromColumn, int fromRow, int toColumn, int toRow)
    {
        Mouse(renderer, "OnMouseDown", MouseButtons.Left, fromColumn, fromRow);
        Mouse(renderer, "OnMouseMove", MouseButtons.Left, toColumn, toRow);
        Mouse(renderer, "OnMouseUp", MouseButtons.Left, toColumn, toRow);
    }

    private static bool Key(ClassicNfoRenderer renderer, Keys keys)
    {
        var method = typeof(ClassicNfoRenderer).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!;
        return (bool)method.Invoke(renderer, new object[] { new Message(), keys })!;
    }

    [Fact]
    public void Text_SplitsEveryLineBreakStyleAndExpandsTabsToEightColumnStops()
    {
        using var renderer = Create("a\tb\r\n12345678\tX\rlone cr\nlast");

        Assert.Equal(4, renderer.TotalRowCount);
        Assert.Equal(17, renderer.MaxLineLength);
        Assert.True(Key(renderer, Keys.Control | Keys.A));
        Assert.Equal("a       b\r\n12345678        X\r\nlone cr\r\nlast", renderer.SelectedText);

        renderer.TextContent = null!;
        Assert.Equal("", renderer.TextContent);
        Assert.Equal(0, renderer.TotalRowCount);
    }

    [Fact]
    public void Wheel_MovesTenRowsAndStopsAtTheLastPage()
    {
        using var renderer = Create(Lines(100));

        Mouse(renderer, "OnMouseWheel", MouseButtons.None, 0, 0, -120);
        Assert.Equal(10, renderer.VerticalOffset);

        for (var i = 0; i < 10; i++)
            Mouse(renderer, "OnMouseWheel", MouseButtons.None, 0, 0, -120);
        Assert.Equal(76, renderer.MaxVerticalOffset);
        Assert.Equal(76, renderer.VerticalOffset);

        Mouse(renderer, "OnMouseWheel", MouseButtons.None, 0, 0, 120);
        Assert.Equal(66, renderer.VerticalOffset);
    }

    [Fact]
    public void Keys_PageAndJumpToEitherEnd_AndReportWhenNothingMoves()
    {
        using var renderer = Create(Lines(100) + "\r\n" + new string('x', 100));

        Assert.False(Key(renderer, Keys.Up));
        Assert.True(Key(renderer, Keys.PageDown));
        Assert.Equal(renderer.VisibleRowCount - 1, renderer.VerticalOffset);

        Assert.True(Key(renderer, Keys.Control | Keys.End));
        Assert.Equal(renderer.MaxVerticalOffset, renderer.VerticalOffset);
        Assert.Equal(20, renderer.HorizontalOffset);
        Assert.False(Key(renderer, Keys.Down));

        Assert.True(Key(renderer, Keys.Control | Keys.Home));
        Assert.Equal(0, renderer.VerticalOffset);
        Assert.Equal(0, renderer.HorizontalOffset);
    }

    [Fact]
    public void ShorterText_ClampsTheOffsets_AndEachViewChangeIsReported()
    {
        using var renderer = Create(Lines(100) + "\r\n" + new string('x', 100));
        var changes = 0;
        renderer.ViewMetricsChanged += (_, _) => changes++;

        Key(renderer, Keys.Control | Keys.End);
        Assert.Equal(1, changes);

        renderer.TextContent = Lines(30);
        Assert.Equal(2, changes);
        Assert.Equal(6, renderer.VerticalOffset);
        Assert.Equal(0, renderer.HorizontalOffset);

        renderer.VerticalOffset = 6;
        Assert.Equal(2, changes);
    }

    [Fact]
    public void Drag_SelectsTheCellsBetweenPressAndRelease_InEitherDirection()
    {
        using var renderer = Create("first line\r\nmiddle\r\nthird line");

        Drag(renderer, 1, 0, 4, 0);
        Assert.Equal("irs", renderer.SelectedText);

        Drag(renderer, 6, 0, 5, 2);
        Assert.Equal("line\r\nmiddle\r\nthird", renderer.SelectedText);

        Drag(renderer, 5, 2, 6, 0);
        Assert.Equal("line\r\nmiddle\r\nthird", renderer.SelectedText);
    }

    [Fact]
    public void Click_LeavesNoSelection()
    {
        using var renderer = Create("first line\r\nmiddle");
        Drag(renderer, 0, 0, 5, 0);

        Drag(renderer, 3, 1, 3, 1);

        Assert.False(renderer.HasSelection);
        Assert.Equal("", renderer.SelectedText);
    }

    [Fact]
    public void RightPress_AsksForTheMenuAndKeepsTheSelection_CtrlC_AsksForACopy()
    {
        using var renderer = Create("first line\r\nmiddle");
        var menus = 0;
        var copies = 0;
        renderer.ContextMenuRequested += (_, _) => menus++;
        renderer.CopyRequested += (_, _) => copies++;
        Drag(renderer, 0, 0, 5, 0);

        Mouse(renderer, "OnMouseDown", MouseButtons.Right, 3, 1);
        Mouse(renderer, "OnMouseUp", MouseButtons.Right, 3, 1);
        Assert.True(Key(renderer, Keys.Control | Keys.C));

        Assert.Equal(1, menus);
        Assert.Equal(1, copies);
        Assert.Equal("first", renderer.SelectedText);
    }

    [Fact]
    public void Cursor_IsTheHandOnlyOverWhatReadsAsALink()
    {
        using var renderer = Create(string.Join("\r\n",
            "see http://example.com/a.",
            "(www.example.org)",
            "host.net/path and plain",
            "mail someone@example.com",
            "www.. not a link"));

        Cursor At(int column, int row)
        {
            Mouse(renderer, "OnMouseMove", MouseButtons.None, column, row);
            return renderer.Cursor;
        }

        Assert.Equal(Cursors.Hand, At(4, 0));
        Assert.Equal(Cursors.Hand, At(23, 0));
        Assert.Equal(Cursors.IBeam, At(24, 0));
        Assert.Equal(Cursors.Hand, At(1, 1));
        Assert.Equal(Cursors.IBeam, At(16, 1));
        Assert.Equal(Cursors.Hand, At(0, 2));
        Assert.Equal(Cursors.IBeam, At(15, 2));
        Assert.Equal(Cursors.IBeam, At(8, 3));
        Assert.Equal(Cursors.IBeam, At(0, 4));

        renderer.LinksEnabled = false;
        Assert.Equal(Cursors.IBeam, At(4, 0));
    }
}
