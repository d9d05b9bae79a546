/*
 * Runs Recognizer.Run end to end with the real English pack on PBM pictures loaded by Given. It
 * checks the text read, the engine name, the inversion flag, table layout, the message shown when
 * no language is installed, and the pixel limit after straightening. Para is the exact text
 * expected from para.pbm.
 */
using Glean.Ocr;

namespace Glean.Tests;

public class OcrTests
{
    const string Para = "The quick brown fox jumps over the lazy dog near the river.\nGlean reads text off the screen and copies it to the clipboard.";

    [Fact]
    public async Task Reads_two_paragraphs_through_tesseract()
    {
        Given.DataFolder();
        var picture = Given.Pbm("para.pbm");

        var result = await Recognizer.Run(picture, new Request("tess:eng", LayoutMode.Paragraphs));

        Assert.Null(result.Problem);
        Assert.Equal("Tesseract", result.Engine);
        Assert.Equal(Para, result.Text);
        // Every word's Source box must lie within the original picture's bounds.
        Assert.All(result.Words, w => Assert.True(w.Source.X >= 0 && w.Source.Y >= 0 && w.Source.Right <= picture.Width && w.Source.Bottom <= picture.Height));
    }

    [Fact]
    public async Task Reads_white_text_on_dark()
    {
        Given.DataFolder();

        var result = await Recognizer.Run(Given.Pbm("para.pbm", inverted: true), new Request("tess:eng", LayoutMode.Paragraphs));

        // Inverted reports that the picture was read as light text on dark.
        Assert.True(result.Inverted);
        Assert.Equal(Para, result.Text);
    }

    [Fact]
    public async Task Reads_a_table_as_rows_of_tab_separated_cells()
    {
        Given.DataFolder();

        var result = await Recognizer.Run(Given.Pbm("table.pbm"), new Request("tess:eng", LayoutMode.Table));

        Assert.Equal("Apple\t12\tRed\nBanana\t75\tYellow\nCherry\t348\tDark\nLemon\t31\tGreen", result.Text);
    }

    [Fact]
    public async Task Without_a_language_says_so_and_reads_nothing()
    {
        // With no pack installed, "auto" resolves to nothing. Run then returns a Problem with
        // empty Engine and Text instead of throwing.
        Given.DataFolder(english: false);

        var result = await Recognizer.Run(Given.Pbm("para.pbm"), new Request("auto"));

        Assert.StartsWith("There is no language Glean can read on this PC.", result.Problem);
        Assert.Equal("", result.Engine);
        Assert.Equal("", result.Text);
    }

    [Fact]
    public async Task A_skewed_page_is_read_within_the_pixel_budget_once_turned()
    {
        Given.DataFolder();
        // Small skewed text on a large page: the plan asks for a large scale, so the pixel budget binds.
        var text = Preprocess.Resample(Preprocess.Resample(Gray.From(Given.Pbm("para.pbm")), 0.3, 0).Item1, 1, 4).Item1;
        // The text, shrunk to 0.3 and turned 4 degrees, is pasted at (600, 500) on a 1600 by 1200
        // page filled with grey 240.
        var g = new Gray(new byte[1600 * 1200], 1600, 1200);
        Array.Fill(g.Px, (byte)240);
        for (var y = 0; y < text.H; y++) text.Px.AsSpan(y * text.W, text.W).CopyTo(g.Px.AsSpan((500 + y) * g.W + 600));

        var result = await Recognizer.Run(new Core.Picture(g.ToBgra(), g.W, g.H), new Request("tess:eng"));

        Assert.NotEqual(0, result.AngleDeg);
        // The bounding box of the page turned by the measured angle, times the scale squared, is
        // the number of pixels read, and it must stay within 9,000,000. For example, an unturned
        // page at scale 1.5 gives 2400 × 1800 = 4,320,000.
        double a = result.AngleDeg * Math.PI / 180, c = Math.Abs(Math.Cos(a)), s = Math.Abs(Math.Sin(a));
        Assert.InRange((g.W * c + g.H * s) * (g.W * s + g.H * c) * result.Scale * result.Scale, 0, 9_000_000);
    }
}
