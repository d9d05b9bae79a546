// A stand-in for the Tesseract NuGet package's wrapper: it hands the work to Debian's libtesseract.so.5
// and liblept.so.5 through their C API (tesseract/capi.h and leptonica/allheaders.h).
using System.Runtime.InteropServices;
using static Tesseract.Native;

namespace Tesseract;

/// <summary>Which recogniser inside Tesseract does the reading.</summary>
public enum EngineMode { TesseractOnly = 0, LstmOnly = 1, TesseractAndLstm = 2, Default = 3 }

/// <summary>How Tesseract splits the picture into blocks, lines and words.</summary>
public enum PageSegMode
{
    OsdOnly = 0, AutoOsd = 1, AutoOnly = 2, Auto = 3, SingleColumn = 4, SingleBlockVertText = 5, SingleBlock = 6,
    SingleLine = 7, SingleWord = 8, CircleWord = 9, SingleChar = 10, SparseText = 11, SparseTextOsd = 12, RawLine = 13
}

/// <summary>The unit an iterator steps over or reports on.</summary>
public enum PageIteratorLevel { Block = 0, Para = 1, TextLine = 2, Word = 3, Symbol = 4 }

/// <summary>A box in pixels: left, top, right and bottom edges, top-left origin.</summary>
public readonly record struct Rect(int X1, int Y1, int X2, int Y2)
{
    public int Width => X2 - X1;
    public int Height => Y2 - Y1;
}

/// <summary>A picture held by leptonica.</summary>
public sealed class Pix : IDisposable
{
    internal nint Handle;

    private Pix(nint handle) => Handle = handle;

    /// <summary>Decodes a picture file (BMP, PNG, ... whatever leptonica reads) from memory.</summary>
    public static unsafe Pix LoadFromMemory(byte[] bytes)
    {
        nint pix;
        fixed (byte* p = bytes) pix = pixReadMem(p, (nuint)bytes.Length);
        return pix != 0 ? new(pix) : throw new InvalidOperationException("Leptonica could not read the picture.");
    }

    public void Dispose()
    {
        if (Handle != 0) pixDestroy(ref Handle);
    }
}

/// <summary>One Tesseract instance, set up for one language.</summary>
public sealed class TesseractEngine : IDisposable
{
    private nint _api;

    public TesseractEngine(string dataPath, string language, EngineMode mode)
    {
        _api = TessBaseAPICreate();
        if (TessBaseAPIInit2(_api, dataPath, language, (int)mode) == 0) return;
        TessBaseAPIDelete(_api);
        _api = 0;
        throw new InvalidOperationException(
            $"Tesseract could not start for language \"{language}\" with data in \"{dataPath}\" (engine mode {mode}).");
    }

    /// <summary>Sets one of Tesseract's variables; false if it has no such variable.</summary>
    public bool SetVariable(string name, string value) => TessBaseAPISetVariable(_api, name, value) != 0;

    /// <summary>Reads the picture. The result lasts until the page is disposed, and only one page can be open at a time.</summary>
    public Page Process(Pix image, PageSegMode mode)
    {
        TessBaseAPISetPageSegMode(_api, (int)mode);
        TessBaseAPISetImage2(_api, image.Handle);
        // A failed reading leaves no results, which the page then shows as empty.
        TessBaseAPIRecognize(_api, 0);
        return new(_api);
    }

    public void Dispose()
    {
        if (_api != 0) TessBaseAPIDelete(_api);
        _api = 0;
    }
}

/// <summary>The results of one reading.</summary>
public sealed class Page : IDisposable
{
    private nint _api;

    internal Page(nint api) => _api = api;

    /// <summary>Walks the results; on an empty page it has nothing to walk.</summary>
    public ResultIterator GetIterator() => new(TessBaseAPIGetIterator(_api));

    /// <summary>Ends the page, letting the engine read another picture.</summary>
    public void Dispose()
    {
        if (_api != 0) TessBaseAPIClear(_api);
        _api = 0;
    }
}

/// <summary>Steps over blocks, lines, words or letters. Tesseract has none to give for an empty page,
/// and then this acts as a page with nothing on it.</summary>
public sealed class ResultIterator : IDisposable
{
    private nint _it;
    private nint Page => _it == 0 ? 0 : TessResultIteratorGetPageIterator(_it);

    internal ResultIterator(nint it) => _it = it;

    public void Begin()
    {
        if (_it != 0) TessPageIteratorBegin(Page);
    }

    public bool IsAtBeginningOf(PageIteratorLevel level) => _it != 0 && TessPageIteratorIsAtBeginningOf(Page, (int)level) != 0;

    public unsafe string? GetText(PageIteratorLevel level)
    {
        if (_it == 0) return null;
        var text = TessResultIteratorGetUTF8Text(_it, (int)level);
        if (text == null) return null;
        try { return Marshal.PtrToStringUTF8((nint)text); }
        finally { TessDeleteText(text); }
    }

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect rect)
    {
        rect = default;
        if (_it == 0 || TessPageIteratorBoundingBox(Page, (int)level, out var l, out var t, out var r, out var b) == 0) return false;
        rect = new(l, t, r, b);
        return true;
    }

    /// <summary>How sure Tesseract is, from 0 to 100.</summary>
    public float GetConfidence(PageIteratorLevel level) => _it == 0 ? 0 : TessResultIteratorConfidence(_it, (int)level);

    /// <summary>Moves to the next item at this level; false at the end.</summary>
    public bool Next(PageIteratorLevel level) => _it != 0 && TessPageIteratorNext(Page, (int)level) != 0;

    public void Dispose()
    {
        if (_it != 0) TessResultIteratorDelete(_it);
        _it = 0;
    }
}
