using Glean.Core;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Glean.Ocr;

/// <summary>Windows' own OCR (the OcrEngine from Windows.Media.Ocr). No model to ship, and its word
/// boxes come with the result.</summary>
public static class WindowsEngine
{
    public static int MaxSide => (int)OcrEngine.MaxImageDimension;

    public static List<(string Tag, string Name)> Languages()
    {
        try
        {
            return [.. OcrEngine.AvailableRecognizerLanguages.Select(l => (l.LanguageTag, l.DisplayName))];
        }
        catch (Exception ex) { Log.Write("Windows recogniser: " + ex.Message); return new(); }
    }

    public static string? Preferred()
    {
        try { return OcrEngine.TryCreateFromUserProfileLanguages()?.RecognizerLanguage.LanguageTag; }
        catch { return null; }
    }

    // Recognisers are built from a Windows language pack, so they are cached per language tag for
    // the life of the process.
    private static readonly Dictionary<string, OcrEngine> Cache = new(StringComparer.OrdinalIgnoreCase);

    private static OcrEngine? Engine(string tag)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(tag, out var e)) return e;
            e = OcrEngine.TryCreateFromLanguage(new Language(tag));
            if (e is not null) Cache[tag] = e;
            return e; // null if no recogniser is installed for that language
        }
    }

    /// <summary>Lines with word boxes, in original-image pixels. The grayscale image goes in via a
    /// SoftwareBitmap.</summary>
    public static async Task<List<TextLine>> Read(Gray g, string tag)
    {
        var engine = Engine(tag) ?? throw new InvalidOperationException(
            "Windows cannot read " + tag + " on this PC. Its language pack may have been removed.");

        using var bmp = SoftwareBitmap.CreateCopyFromBuffer(g.ToBgra().AsBuffer(), BitmapPixelFormat.Bgra8, g.W, g.H, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bmp);

        var lines = new List<TextLine>();
        foreach (var ol in result.Lines)
        {
            var line = new TextLine();
            foreach (var w in ol.Words)
                line.Words.Add(new() { Text = w.Text, Box = new(w.BoundingRect.X, w.BoundingRect.Y, w.BoundingRect.Width, w.BoundingRect.Height) });
            if (line.Words.Count > 0) lines.Add(line);
        }
        return lines;
    }
}
