using System.Text;
using System.Windows.Media.Imaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using WinPdf = Windows.Data.Pdf;

namespace Glean.Core;

/// <summary>
/// A file on disk instead of a capture. PDFs are rendered a page at a time through the same OCR.
/// </summary>
public sealed class FileJob(string path)
{
    public string Path { get; } = path;
    public string Name => System.IO.Path.GetFileName(Path);
    public string Status { get; set; } = "Waiting";
    public bool Done { get; set; }
    public bool Failed { get; set; }
    public string Text { get; set; } = "";
    public string? SavedAs { get; set; }
}

public static class FileReader
{
    // A PDF page with fewer visible letters than this is taken to have no real text layer.
    private const int RealTextLetters = 12;

    public static bool Supported(string path)
    {
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return extension == ".pdf" || Pictures.Contains(extension);
    }

    private static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".jfif"];

    /// <summary>A whole file becomes text. A picture is read with its barcodes and QR codes; a PDF
    /// is read a page at a time.</summary>
    public static async Task<string> Read(string path, Ocr.Request request, Action<string>? status = null)
    {
        // Anything that is not a PDF is read as a picture. Supported is not checked here.
        if (!System.IO.Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var recognised = await Ocr.Recognizer.Run(await Task.Run(() => Picture.Load(path)), request with { FindCodes = true });
            if (recognised.Problem is { } problem) throw new InvalidOperationException(problem);
            return WithCodes(recognised);
        }
        return (await ReadPdf(path, request, status)).Text;
    }

    private static string WithCodes(Ocr.Recognition r)
    {
        if (r.Codes.Count == 0) return r.Text;
        var sb = new StringBuilder(r.Text);
        // A blank line separates each code from whatever came before, but not when the text is
        // empty.
        foreach (var c in r.Codes) sb.Append(sb.Length > 0 ? "\n\n" : "").Append($"[{c.Format}: {c.Kind}]\n{c.Text}");
        return sb.ToString();
    }

    public sealed record PdfSummary(int Pages, int WithText, int Recognised);

    /// <summary>A PDF a page at a time. A page with a text layer gives that text; any other page is
    /// rendered and read through the OCR.</summary>
    public static async Task<(string Text, PdfSummary Summary)> ReadPdf(string path, Ocr.Request request, Action<string>? status = null)
    {
        var pages = await Task.Run(() => ReadPages(path));
        var recognised = 0;
        // The Windows document is opened only when at least one page needs OCR.
        if (pages.Any(p => p is null))
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(System.IO.Path.GetFullPath(path));
            var document = await WinPdf.PdfDocument.LoadFromFileAsync(file);
            // Both counts bound the loop because the two libraries may disagree on page count.
            // Pages past the Windows count stay null and come out as empty text.
            for (var i = 0; i < pages.Count && i < document.PageCount; i++)
            {
                if (pages[i] is not null) continue;
                status?.Invoke($"Reading page {i + 1} of {pages.Count}…");
                using var page = document.GetPage((uint)i);
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                // Caps the render at twice the page size and the longer side at 4000 units. A
                // 612×792 page gives min(2, 5.05) = 2, so 1224×1584; a 3000-wide page gives 1.33,
                // so 4000 wide.
                var scale = Math.Min(2.0, 4000.0 / Math.Max(page.Size.Width, page.Size.Height));
                await page.RenderToStreamAsync(stream, new WinPdf.PdfPageRenderOptions
                {
                    DestinationWidth = (uint)(page.Size.Width * scale),
                    DestinationHeight = (uint)(page.Size.Height * scale),
                });
                var picture = await Task.Run(() => RenderPicture(stream));
                var recognition = await Ocr.Recognizer.Run(picture, request with { FindCodes = false });
                if (recognition.Problem is { } problem) throw new InvalidOperationException(problem);
                pages[i] = recognition.Text;
                recognised++;
            }
        }

        var sb = new StringBuilder();
        for (var i = 0; i < pages.Count; i++)
        {
            // Page headers appear only when there is more than one page.
            if (pages.Count > 1) sb.Append(i > 0 ? "\n\n" : "").Append($"--- Page {i + 1} ---\n");
            sb.Append(pages[i] ?? "");
        }
        return (sb.ToString(), new PdfSummary(pages.Count, pages.Count - recognised, recognised));
    }

    /// <summary>Each page's text layer, or null for a page with too little real text to trust.</summary>
    private static List<string?> ReadPages(string path)
    {
        var pages = new List<string?>();
        using var document = PdfDocument.Open(path);
        foreach (var page in document.GetPages())
        {
            var letters = page.Letters.Count(l => !string.IsNullOrWhiteSpace(l.Value));
            // Whitespace letters are not counted, so a page with fewer than 12 visible letters
            // goes to OCR.
            pages.Add(letters >= RealTextLetters ? ContentOrderTextExtractor.GetText(page, false).Replace("\r", "").Trim() : null);
        }
        return pages;
    }

    private static Picture RenderPicture(Windows.Storage.Streams.InMemoryRandomAccessStream stream)
    {
        // Rendering leaves the stream at its end, so it is rewound before decoding. OnLoad decodes
        // everything now, so the stream can be disposed once this returns.
        stream.Seek(0);
        using var read = stream.AsStreamForRead();
        return Picture.From(BitmapDecoder.Create(read, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]);
    }

    public static string TextFileFor(string path) => path + ".txt";

    public static void SaveBeside(FileJob job)
    {
        job.SavedAs = TextFileFor(job.Path);
        // Line ends are first reduced to \n, then written as the platform newline, in UTF-8 with a
        // BOM.
        File.WriteAllText(job.SavedAs, job.Text.Replace("\r", "").Replace("\n", Environment.NewLine), new UTF8Encoding(true));
    }
}
