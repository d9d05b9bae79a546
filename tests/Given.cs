using Glean.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Glean.Tests;

/// <summary>What the tests start from: pictures of text from tests/data, and a data folder of their own.</summary>
static class Given
{
    /// <summary>
    /// This machine has no Windows Runtime. Asking it for Windows' OCR then fails at once, as it does on a PC
    /// without the OCR feature, and WindowsEngine reports no languages; left alone, the runtime's COM set-up
    /// would fail later on the finalizer thread and end the test run.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void NoWindowsRuntime() =>
        WinRT.ActivationFactory.ActivationHandler = (name, _) => throw new PlatformNotSupportedException("No Windows Runtime for " + name);

    /// <summary>A 1-bit PBM (P4) file as a picture: black ink on white, or white on dark when inverted.</summary>
    public static Picture Pbm(string name, bool inverted = false)
    {
        var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));
        var fields = new List<int>();
        // Starts after the two bytes of the "P4" magic.
        var at = 2;
        while (fields.Count < 2)
        {
            while (char.IsWhiteSpace((char)bytes[at])) at++;
            // A comment runs to the end of its line.
            if (bytes[at] == '#') { while (bytes[at] != '\n') at++; continue; }
            var start = at;
            while (char.IsAsciiDigit((char)bytes[at])) at++;
            fields.Add(int.Parse(System.Text.Encoding.ASCII.GetString(bytes, start, at - start)));
        }
        // One whitespace byte parts the height from the packed pixels.
        at++;
        // Rows are padded to whole bytes: a width of 10 gives a stride of 2.
        int w = fields[0], h = fields[1], stride = (w + 7) / 8;
        var bgra = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // The highest bit is the leftmost pixel, and 1 is black.
                var ink = (bytes[at + y * stride + x / 8] >> (7 - x % 8) & 1) == 1;
                // Ink is 20 and paper 240, swapped when inverted; all four BGRA bytes get the same
                // value, alpha included.
                var v = (byte)(ink ^ inverted ? 20 : 240);
                bgra.AsSpan((y * w + x) * 4, 4).Fill(v);
            }
        return new Picture(bgra, w, h);
    }

    /// <summary>Points Glean's data folder at a new empty folder, with Debian's English pack in tessdata when asked.</summary>
    public static string DataFolder(bool english = true)
    {
        var home = Directory.CreateTempSubdirectory("glean-").FullName;
        // The variable is process-wide, which is why the assembly turns off parallel tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Directory.CreateDirectory(Paths.TessData);
        // Debian's packaged English pack, at its fixed install path.
        if (english) File.Copy("/usr/share/tesseract-ocr/5/tessdata/eng.traineddata", Path.Combine(Paths.TessData, "eng.traineddata"));
        return home;
    }
}
