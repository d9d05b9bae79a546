using System.Net.Http;

using Glean.Core;

namespace Glean.Ocr;

/// <summary>One downloadable language pack.</summary>
public sealed record Offer(string Code, string Name, bool Tested, string Note = "");

/// <summary>The language catalogue. The list below mirrors what the app knows about.</summary>
public static class Languages
{
    public const string Auto = "auto";

    /// <summary>Where language packs come from (Tesseract's published data).</summary>
    public const string Source =
        "https://raw.githubusercontent.com/tesseract-ocr/tessdata_fast/main/";

    /// <summary>Languages offered by this release. Entries marked as tested have been
    /// validated; the rest are listed as "not yet validated" — they are fully
    /// available, the app just has no internal benchmark for them.</summary>
    public static readonly Offer[] Offers =
    [
        new("hin", "Hindi", true),
        new("mar", "Marathi", true),
        new("ben", "Bengali", true),
        new("guj", "Gujarati", true),
        new("pan", "Punjabi (Gurmukhi)", true),
        new("tam", "Tamil", true),
        new("tel", "Telugu", true),
        new("kan", "Kannada", true),
        new("mal", "Malayalam", true),
        new("ori", "Odia", true),
        new("urd", "Urdu", true),
        new("eng", "English (second engine)", true),
        new("asm", "Assamese", false),
        new("nep", "Nepali", false),
        new("san", "Sanskrit", false),
        new("sin", "Sinhala", false),
        new("ara", "Arabic", false),
        new("fas", "Persian", false),
        new("heb", "Hebrew", false),
        new("tha", "Thai", false),
        new("vie", "Vietnamese", false),
        new("ind", "Indonesian", false),
        new("msa", "Malay", false),
        new("ukr", "Ukrainian", false),
        new("rus", "Russian", false),
        new("deu", "German", false),
        new("fra", "French", false),
        new("spa", "Spanish", false),
        new("por", "Portuguese", false),
        new("ita", "Italian", false),
        new("nld", "Dutch", false),
        new("tur", "Turkish", false),
        new("pol", "Polish", false),
        new("jpn", "Japanese", false),
        new("kor", "Korean", false),
        new("chi_sim", "Chinese (Simplified)", false),
        new("chi_tra", "Chinese (Traditional)", false),
    ];

    /// <summary>Languages available right now, from every engine. Windows' own pack
    /// list comes first; Tesseract's packs are added behind it.</summary>
    public static List<Lang> Available()
    {
        var list = new List<Lang>();
        foreach (var (tag, name) in WindowsEngine.Languages())
        {
            // The "win:" and "tess:" prefixes keep ids from the two engines distinct; Name and
            // Resolve match on the prefixed form.
            list.Add(new Lang("win:" + tag, name, "Windows"));
        }

        foreach (var code in TesseractEngine.Installed())
        {
            list.Add(new Lang("tess:" + code,
                Offers.FirstOrDefault(o => o.Code == code)?.Name ?? code, "Tesseract"));
        }

        return list;
    }

    /// <summary>Finds a language entry by id, for display.</summary>
    public static string Name(string id)
    {
        if (id == Auto) { return "Automatic"; }
        // An unknown id is displayed unchanged.
        return Available().FirstOrDefault(l => l.Id == id)?.Name ?? id;
    }

    /// <summary>The language that will actually be used for <paramref name="id"/>:
    /// itself if installed, else the auto default, else the first installed. Null
    /// when nothing is installed — OCR cannot run at all then.</summary>
    public static string? Resolve(string id)
    {
        var have = Available();
        // "auto" is never returned as-is. Any other id is kept only while its engine still lists
        // it, so a removed pack falls through to the defaults.
        if (id != Auto && have.Any(l => l.Id == id)) { return id; }

        // Automatic: the OS display language's own Windows pack first, then the
        // first available language.
        var osTag = WindowsEngine.Preferred();
        // The OS language wins only if its Windows pack is actually present; otherwise the first
        // entry is used, so Windows packs take precedence over Tesseract ones.
        if (osTag != null && have.Any(l => l.Id == "win:" + osTag)) { return "win:" + osTag; }

        return have.FirstOrDefault()?.Id;
    }

    /// <summary>Number of language files downloaded this session.</summary>
    public static int Downloads { get; private set; }

    /// <summary>Downloads a language pack into the data folder. Safe to retry; progress
    /// runs 0..1.</summary>
    public static async Task Download(string code, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Only catalogue codes reach the URL and the file name.
        if (!Offers.Any(o => o.Code == code))
        {
            throw new ArgumentException("Unknown language: " + code);
        }

        Directory.CreateDirectory(Paths.TessData);

        var final = Path.Combine(Paths.TessData, code + ".traineddata");
        // The pack is written under a .part name and moved only after the size check, so a
        // cancelled or failed download never sits under the final name. File.Create truncates a
        // leftover .part on retry.
        var part = final + ".part";
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Glean");

        using var response = await http.GetAsync(Source + code + ".traineddata",
            HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header the total is 0 and no progress is reported. With
        // 2,000,000 bytes total and 500,000 done, the report is 0.25.
        var total = response.Content.Headers.ContentLength ?? 0;
        long done = 0;
        await using (var from = await response.Content.ReadAsStreamAsync(ct))
        await using (var to = File.Create(part))
        {
            var buffer = new byte[81920];
            int n;
            while ((n = await from.ReadAsync(buffer, ct)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                if (total > 0) { progress?.Report(done / (double)total); }
            }
        }

        // Anything tiny is an error page saved with a .traineddata name, and
        // moving it in would break every OCR call.
        if (new FileInfo(part).Length < 50_000)
        {
            File.Delete(part);
            throw new IOException("The download was not a language file.");
        }
        // An existing pack with the same code is replaced.
        File.Move(part, final, overwrite: true);
        // Only files that passed the size check are counted.
        Downloads++;
        Log.Write($"Language data added: {code} ({Fmt.Size(done)}).");
    }

    /// <summary>Deletes a language pack.</summary>
    public static void Remove(string code)
    {
        var path = Path.Combine(Paths.TessData, code + ".traineddata");
        TesseractEngine.ReleaseIfIdle(0);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
