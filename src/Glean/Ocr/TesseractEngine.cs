using Glean.Core;
using Tesseract;
using Pix = Tesseract.Pix;

namespace Glean.Ocr;

/// <summary>The add-on recogniser — many languages, confidence per word.</summary>
public static class TesseractEngine
{
    private static Tesseract.TesseractEngine? _engine;
    private static string _loaded = "";
    private static readonly object Gate = new();
    private static long _usedAt;

    public static List<string> Installed()
    {
        try
        {
            // "osd" holds orientation and script detection data, not a language.
            return Directory.Exists(Paths.TessData)
                ? [.. Directory.GetFiles(Paths.TessData, "*.traineddata").Select(f => Path.GetFileNameWithoutExtension(f)).Where(c => c != "osd").Order()]
                : [];
        }
        catch { return []; }
    }

    public static Task<List<TextLine>> Read(Gray g, string code, bool sparse = false) => Task.Run(() =>
    {
        // One engine serves every caller. The lock serialises use, and a change of language
        // reloads it.
        lock (Gate)
        {
            if (_engine is null || _loaded != code)
            {
                // The old engine goes before the file check, so a missing language leaves none
                // loaded and the next call loads afresh.
                _engine?.Dispose();
                _engine = null;
                if (!File.Exists(Path.Combine(Paths.TessData, code + ".traineddata")))
                    throw new InvalidOperationException($"The language data for \"{code}\" is not on this PC. " +
                        "Add the language again on the Languages page.");
                // Tell the engine the real resolution: an unset DPI has it guess, and it guesses small,
                // which is the classic cause of garbage on otherwise legible text.
                _engine = new(Paths.TessData, code, EngineMode.LstmOnly);
                // This matches the 300 DPI written into the bitmap header as 11811 pixels per
                // metre.
                _engine.SetVariable("user_defined_dpi", "300");
                _loaded = code;
            }

            _usedAt = Environment.TickCount64;
            using var pix = Pix.LoadFromMemory(Bmp(g));

            // Automatic page layout first, or sparse text when asked for. If that comes back empty,
            // plain block reading is tried next.
            var lines = Pass(pix, sparse ? PageSegMode.SparseText : PageSegMode.Auto);
            if (lines.Count == 0) lines = Pass(pix, PageSegMode.SingleBlock);
            return lines;
        }
    });

    private static List<TextLine> Pass(Pix pix, PageSegMode mode)
    {
        var lines = new List<TextLine>();
        using var page = _engine!.Process(pix, mode);
        using var iter = page.GetIterator();
        iter.Begin();
        TextLine? line = null;
        do
        {
            // The null check opens a line for the first word even if no line start is reported.
            if (iter.IsAtBeginningOf(PageIteratorLevel.TextLine) || line is null)
            {
                line = new();
                lines.Add(line);
            }
            var text = iter.GetText(PageIteratorLevel.Word)?.Trim();
            if (!string.IsNullOrEmpty(text) && iter.TryGetBoundingBox(PageIteratorLevel.Word, out var r))
                line.Words.Add(new()
                {
                    Text = text,
                    Box = new(r.X1, r.Y1, r.Width, r.Height),
                    Confidence = iter.GetConfidence(PageIteratorLevel.Word) / 100f
                });
        }
        while (iter.Next(PageIteratorLevel.Word));
        // Lines whose words all lacked text or a box are dropped.
        lines.RemoveAll(l => l.Words.Count == 0);
        return lines;
    }

    /// <summary>Frees the recogniser if nothing has used it for a while.</summary>
    public static void ReleaseIfIdle(int afterMs = 60_000)
    {
        // These checks run without the lock as a cheap early exit. TryEnter never waits, so an
        // engine in use is left alone.
        if (_engine is null || Environment.TickCount64 - _usedAt < afterMs) return;
        if (!Monitor.TryEnter(Gate)) return; // busy is fine
        try { _engine?.Dispose(); _engine = null; _loaded = ""; }
        finally { Monitor.Exit(Gate); }
    }

    /// <summary>Writes the grayscale image as an 8-bit BMP. Tesseract takes it with no extra decoding
    /// library to ship; the rows are padded as BMP expects and copied one at a time.</summary>
    private static byte[] Bmp(Gray g)
    {
        // Rows pad to a multiple of four bytes: width 101 gives stride 104. The padding bytes stay
        // zero.
        int stride = (g.W + 3) & ~3, paddedSize = stride * g.H;
        // A 14-byte file header, a 40-byte info header and 256 four-byte palette entries.
        int headers = 14 + 40 + 256 * 4;
        var bmp = new byte[headers + paddedSize];
        using (var w = new BinaryWriter(new MemoryStream(bmp)))
        {
            w.Write((byte)0x42); w.Write((byte)0x4D);    // "BM"
            w.Write(bmp.Length);
            w.Write(0);
            w.Write(headers);
            w.Write(40);
            w.Write(g.W);
            w.Write(-g.H);                               // negative height = top-down rows, which is what we hold in memory
            w.Write((short)1);
            w.Write((short)8);
            // Uncompressed.
            w.Write(0);
            w.Write(paddedSize);
            w.Write(11811); w.Write(11811);              // 300 DPI in pixels per metre
            w.Write(256); w.Write(0);                    // colours used, important colours
            for (int i = 0; i < 256; i++)               // greyscale identity palette
            {
                w.Write((byte)i); w.Write((byte)i); w.Write((byte)i); w.Write((byte)0);
            }
        }
        // Pixel data copies a row at a time straight from the image array: no GDI surface to
        // lock or set dimensions on.
        for (int y = 0; y < g.H; y++)
            Buffer.BlockCopy(g.Px, y * g.W, bmp, headers + y * stride, g.W);
        return bmp;
    }
}
