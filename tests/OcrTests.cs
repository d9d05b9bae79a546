using Glean.Ocr;

namespace Glean.Tests;

public class OcrTests
{
    [Fact]
    public async Task Reads_two_paragraphs_through_tesseract()
    {
        Given.DataFolder();
        var picture = Given.Pbm("para.pbm");

        var result = await Recognizer.Run(picture, new Request("tess:eng", LayoutMode.Paragraphs));

        Assert.Null(result.Problem);
        Assert.Equal("Tesseract", result.Engine);
        Assert.Equal("The quick brown fox jumps over the lazy dog near the river.\nGlean reads text off the screen and copies it to the clipboard.", result.Text);
        Assert.All(result.Words, w => Assert.True(w.Source.X >= 0 && w.Source.Y >= 0 && w.Source.Right <= picture.Width && w.Source.Bottom <= picture.Height));
    }
}
