/*
 * Builds a two-page PDF with PdfPig, reads it through FileReader.ReadPdf and saves the result
 * beside the file. It checks the page-marked text, the summary and the exact bytes written. A
 * second test pins which file extensions are supported.
 */
using Glean.Core;
using Glean.Ocr;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Glean.Tests;

public class FileReaderTests
{
    [Fact]
    public async Task Reads_a_pdf_page_by_page_and_saves_the_text_beside_it()
    {
        // DataFolder runs first so the reader sees a fresh data folder that holds the English pack
        // the Request names.
        Given.DataFolder();
        var path = Path.Combine(Directory.CreateTempSubdirectory("glean-pdf-").FullName, "two.pdf");
        var pdf = new PdfDocumentBuilder();
        var font = pdf.AddStandard14Font(Standard14Font.Helvetica);
        pdf.AddPage(PageSize.A4).AddText("The first page says hello.", 12, new PdfPoint(50, 700), font);
        pdf.AddPage(PageSize.A4).AddText("The second page says goodbye.", 12, new PdfPoint(50, 700), font);
        File.WriteAllBytes(path, pdf.Build());

        var (text, summary) = await FileReader.ReadPdf(path, new Request("tess:eng"));
        var job = new FileJob(path) { Text = text };
        FileReader.SaveBeside(job);

        Assert.Equal("--- Page 1 ---\nThe first page says hello.\n\n--- Page 2 ---\nThe second page says goodbye.", text);
        // The summary record is compared as a whole against (2, 2, 0) for this two-page file.
        Assert.Equal(new FileReader.PdfSummary(2, 2, 0), summary);
        Assert.Equal(path + ".txt", job.SavedAs);
        // The saved file starts with a UTF-8 byte order mark and uses the platform's newline,
        // while the returned text keeps \n.
        Assert.Equal([0xEF, 0xBB, 0xBF, .. System.Text.Encoding.UTF8.GetBytes(text.Replace("\n", Environment.NewLine))], File.ReadAllBytes(path + ".txt"));
    }

    /// <summary>
    /// Extension matching ignores case, as b.PNG shows.
    /// </summary>
    [Theory]
    [InlineData("a.pdf", true)]
    [InlineData("b.PNG", true)]
    [InlineData("c.txt", false)]
    public void Supports_pdfs_and_pictures(string path, bool supported) => Assert.Equal(supported, FileReader.Supported(path));
}
