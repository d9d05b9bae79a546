/*
 * Tests Layout.Compose on hand-made TextLines with exact word boxes, so reading order, paragraph
 * joining and each mode's formatting are checked without OCR. Line places the words of one row
 * from left to right. Compose passes the lines with options built from the chosen LayoutMode.
 */
using Glean.Ocr;

namespace Glean.Tests;

public class LayoutTests
{
    // Words 10 px a letter and 20 px high, one letter's width apart; rows 30 px apart read as one paragraph.
    static TextLine Line(string text, double x, double y)
    {
        var line = new TextLine();
        foreach (var t in text.Split(' '))
        {
            // Each letter is 10 px wide, so "infor-" spans 60 px. x then moves past the word plus
            // a one-letter gap.
            line.Words.Add(new Word { Text = t, Box = new Box(x, y, t.Length * 10, 20) });
            x += t.Length * 10 + 10;
        }
        return line;
    }

    static string Compose(LayoutMode mode, params TextLine[] lines) => Layout.Compose([.. lines], new(mode));

    [Fact]
    public void Reads_two_columns_one_after_the_other()
    {
        // Lines at x 0 and x 400 on the same rows form two columns. The whole left column must
        // come out before the right one, with a blank line between them.
        TextLine[] lines =
        [
            Line("the left column", 0, 0), Line("then the right", 400, 0),
            Line("reads down first", 0, 30), Line("column follows on", 400, 30),
            Line("before the right", 0, 60), Line("after the left", 400, 60),
        ];

        var text = Layout.Compose([.. lines], new(LayoutMode.Paragraphs));

        Assert.Equal("the left column reads down first before the right\n\nthen the right column follows on after the left", text);
        // Each word's Start and Length must index its own text in the composed string, so
        // positions survive joining and reordering.
        Assert.All(lines.SelectMany(l => l.Words), w => Assert.Equal(w.Text, text[w.Start..(w.Start + w.Length)]));
    }

    /// <summary>
    /// A wrap hyphen is dropped and the halves are joined when the next line starts lower-case.
    /// Before the capital in East, the dash is kept and followed by a space.
    /// </summary>
    [Fact]
    public void Joins_a_word_hyphenated_at_the_wrap_but_keeps_a_dash_before_a_capital() =>
        Assert.Equal("we need more information from the North- East of the town", Compose(LayoutMode.Paragraphs,
            Line("we need more infor-", 0, 0), Line("mation from the North-", 0, 30), Line("East of the town", 0, 60)));

    /// <summary>
    /// Lines opening with a bullet, or a number and a dot, start a new line. A follow-on line such
    /// as "writes well" joins its item.
    /// </summary>
    [Fact]
    public void Starts_each_list_item_on_its_own_line() =>
        Assert.Equal("you will need\n• a pen that writes well\n• some paper\n1. then write", Compose(LayoutMode.Paragraphs,
            Line("you will need", 0, 0), Line("• a pen that", 0, 30), Line("writes well", 0, 60),
            Line("• some paper", 0, 90), Line("1. then write", 0, 120)));

    /// <summary>
    /// The 40 px indent, four letter widths, becomes four spaces.
    /// </summary>
    [Fact]
    public void Lines_mode_keeps_indentation() =>
        Assert.Equal("if ready:\n    go now\ndone", Compose(LayoutMode.Lines,
            Line("if ready:", 0, 0), Line("go now", 40, 30), Line("done", 0, 60)));

    /// <summary>
    /// Cells at x 0, 200 and 400 become tab-separated columns, one row per line.
    /// </summary>
    [Fact]
    public void Table_mode_separates_columns_with_tabs() =>
        Assert.Equal("Item\tQty\tPrice\ngreen pear\t3\t1.20\nfig\t12\t0.50", Compose(LayoutMode.Table,
            Line("Item", 0, 0), Line("Qty", 200, 0), Line("Price", 400, 0),
            Line("green pear", 0, 30), Line("3", 200, 30), Line("1.20", 400, 30),
            Line("fig", 0, 60), Line("12", 200, 60), Line("0.50", 400, 60)));

    /// <summary>
    /// With RightToLeft set, the segment at x 200 is read before the one at x 0.
    /// </summary>
    [Fact]
    public void Right_to_left_reads_the_rightmost_segment_first() =>
        Assert.Equal("first second", Layout.Compose([Line("second", 0, 0), Line("first", 200, 0)], new(LayoutMode.Paragraphs, RightToLeft: true)));
}
