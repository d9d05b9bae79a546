// A stand-in for the Tesseract NuGet package's wrapper: it hands the work to Debian's libtesseract.so.5
// and liblept.so.5 through their C API (tesseract/capi.h and leptonica/allheaders.h).
using System.Runtime.InteropServices;

namespace Tesseract;

/// <summary>The few C functions the wrapper calls. A C BOOL is an int here: non-zero is true.</summary>
internal static unsafe partial class Native
{
    private const string Tess = "libtesseract.so.5";
    private const string Lept = "liblept.so.5";

    [LibraryImport(Tess)] internal static partial nint TessBaseAPICreate();
    [LibraryImport(Tess)] internal static partial void TessBaseAPIDelete(nint api);

    [LibraryImport(Tess, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int TessBaseAPIInit2(nint api, string dataPath, string language, int oem);

    [LibraryImport(Tess, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int TessBaseAPISetVariable(nint api, string name, string value);

    [LibraryImport(Tess)] internal static partial void TessBaseAPISetPageSegMode(nint api, int mode);
    [LibraryImport(Tess)] internal static partial void TessBaseAPISetImage2(nint api, nint pix);
    [LibraryImport(Tess)] internal static partial int TessBaseAPIRecognize(nint api, nint monitor);
    [LibraryImport(Tess)] internal static partial nint TessBaseAPIGetIterator(nint api);
    [LibraryImport(Tess)] internal static partial void TessBaseAPIClear(nint api);

    [LibraryImport(Tess)] internal static partial void TessDeleteText(byte* text);

    [LibraryImport(Tess)] internal static partial void TessResultIteratorDelete(nint it);
    [LibraryImport(Tess)] internal static partial nint TessResultIteratorGetPageIterator(nint it);
    [LibraryImport(Tess)] internal static partial byte* TessResultIteratorGetUTF8Text(nint it, int level);
    [LibraryImport(Tess)] internal static partial float TessResultIteratorConfidence(nint it, int level);

    [LibraryImport(Tess)] internal static partial void TessPageIteratorBegin(nint it);
    [LibraryImport(Tess)] internal static partial int TessPageIteratorNext(nint it, int level);
    [LibraryImport(Tess)] internal static partial int TessPageIteratorIsAtBeginningOf(nint it, int level);

    [LibraryImport(Tess)]
    internal static partial int TessPageIteratorBoundingBox(nint it, int level, out int left, out int top, out int right, out int bottom);

    [LibraryImport(Lept)] internal static partial nint pixReadMem(byte* data, nuint size);
    [LibraryImport(Lept)] internal static partial void pixDestroy(ref nint pix);
}
