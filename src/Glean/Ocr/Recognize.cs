using System.Diagnostics;

namespace Glean.Ocr;

/// <summary>
/// The whole OCR pipeline: picture in, plain text out. Also finds the barcodes and QR codes when asked to.
/// </summary>
public static class Recognizer
{
    /// <summary>Below this a Tesseract word's own confidence marks it as uncertain.</summary>
    public const float LowConfidence = 0.75f;

    public static async Task<Recognition> Run(Core.Picture picture, Request rq)
    {
        var sw = Stopwatch.StartNew();
        var result = new Recognition { Layout = rq.Layout };

        var codesTask = rq.FindCodes ? Task.Run(() => Codes.Find(picture)) : Task.FromResult(new List<CodeHit>());

        var resolved = Languages.Resolve(rq.Language);
        if (resolved is null)
        {
            result.Problem = "There is no language Glean can read on this PC. " +
                             "Add one on the Languages page, or install a Windows language pack that includes text recognition.";
            result.Codes = await codesTask;
            result.Ms = sw.Elapsed.TotalMilliseconds;
            return result;
        }
        var windows = resolved.StartsWith("win:");
        var code = resolved[(resolved.IndexOf(':') + 1)..];
        result.Engine = windows ? "Windows" : "Tesseract";
        result.Language = resolved;
        result.LanguageName = Languages.Name(resolved);

        Task<List<TextLine>> Read(Gray g) =>
            windows ? WindowsEngine.Read(g, code) : TesseractEngine.Read(g, code, rq.Layout == LayoutMode.Table);

        try
        {
            var source = Gray.From(picture);
            var plan = rq.CleanUp ? Preprocess.Analyse(source, true) : new Preprocess.Plan(false, 0, 1, 0, 127);
            var prepared = plan.Invert ? Preprocess.Invert(source) : source;
            if (rq.CleanUp) prepared = Preprocess.Stretch(prepared);

            var maxSide = windows ? WindowsEngine.MaxSide : 8000;
            var maxPixels = windows ? 14_000_000 : 9_000_000;
            // The limits bound the picture as it is read: turned, its box is larger than the source.
            double FitTurned(double s)
            {
                double r = plan.AngleDeg * Math.PI / 180, c = Math.Abs(Math.Cos(r)), n = Math.Abs(Math.Sin(r));
                return Preprocess.Fit(s, (int)Math.Ceiling(source.W * c + source.H * n), (int)Math.Ceiling(source.W * n + source.H * c), maxSide - 8, maxPixels);
            }
            var scale = FitTurned(plan.Scale);

            var (ready, map) = Preprocess.Resample(prepared, scale, plan.AngleDeg);
            var lines = await Read(ready);

            // Nothing was read at this scale: the picture is read once more at the other scale, unrotated.
            if (lines.Count == 0 && rq.CleanUp)
            {
                var other = Preprocess.Fit(scale > 1.6 ? 1 : 2.5, source.W, source.H, maxSide - 8, maxPixels);
                (ready, map) = Preprocess.Resample(prepared, other, 0);
                lines = await Read(ready);
                scale = other; plan = plan with { AngleDeg = 0 };
            }

            result.Scale = map.Scale;
            result.AngleDeg = plan.AngleDeg;
            result.Inverted = plan.Invert;

            var words = lines.SelectMany(l => l.Words).ToList();
            foreach (var w in words) w.Source = map.ToSource(w.Box);

            if (windows)
            {
                // The Windows engine gives no confidence, so a word that is not read the same again at
                // another scale, in the same place, is marked as uncertain.
                if (rq.SecondLook && words.Count > 0 && (long)ready.W * ready.H <= 6_000_000)
                {
                    // Where the limits leave no room to read it bigger, it is read smaller instead.
                    var bigger = FitTurned(scale * 1.3);
                    if (bigger < scale * 1.15) bigger = scale * 0.78;
                    var (ready2, map2) = Preprocess.Resample(prepared, bigger, plan.AngleDeg);
                    var again = (await Read(ready2)).SelectMany(l => l.Words).ToList();
                    foreach (var w in again) w.Source = map2.ToSource(w.Box);

                    foreach (var w in words)
                        w.Low = !again.Any(c => c.Text == w.Text && Overlaps(c.Source, w.Source));

                    // Words the first look missed are added in their own place and order, in the line
                    // they sit on, or in a new line of their own.
                    var known = words.ToList();
                    foreach (var extra in again)
                    {
                        if (known.Any(w => Overlaps(extra.Source, w.Source) || Overlaps(w.Source, extra.Source))) continue;
                        var k = map.Scale / map2.Scale;
                        extra.Box = new Box((extra.Box.X - map2.OutCx) * k + map.OutCx, (extra.Box.Y - map2.OutCy) * k + map.OutCy,
                                            extra.Box.W * k, extra.Box.H * k);
                        extra.Low = true;
                        var line = lines.OrderBy(l => Math.Abs(l.Box.MidY - extra.Box.MidY)).First();
                        if (Math.Abs(line.Box.MidY - extra.Box.MidY) > Math.Max(line.Box.H, extra.Box.H) * 0.5)
                        { line = new TextLine(); lines.Add(line); }
                        var at = line.Words.FindIndex(w => w.Box.X > extra.Box.X);
                        line.Words.Insert(at < 0 ? line.Words.Count : at, extra);
                        words.Add(extra);
                    }
                    lines.Sort((x, y) => x.Box.Y.CompareTo(y.Box.Y));
                }
            }
            else
            {
                foreach (var w in words) w.Low = w.Confidence >= 0 && w.Confidence < LowConfidence;
            }

            var spaceless = Spaceless.Any(p => code.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            var rtl = RightToLeft.Any(p => code.Equals(p, StringComparison.OrdinalIgnoreCase) ||
                                           code.StartsWith(p + "-", StringComparison.OrdinalIgnoreCase));
            result.Text = Layout.Compose(lines, new Layout.Options(rq.Layout, spaceless, rtl));
            result.Words = words;
        }
        catch (Exception ex)
        {
            Core.Log.Write("Recognition: " + ex);
            result.Problem = ex.Message;
        }

        result.Codes = await codesTask;
        result.Ms = sw.Elapsed.TotalMilliseconds;
        return result;
    }

    private static readonly string[] RightToLeft = ["urd", "ara", "fas", "heb", "ar", "he", "fa", "ur"];
    private static readonly string[] Spaceless = ["jpn", "chi_sim", "chi_tra", "ja", "zh"];

    private static bool Overlaps(Box a, Box b)
    {
        var (x, y) = (a.X + a.W / 2, a.MidY);
        var slack = b.H * 0.35;
        return x >= b.X - slack && x <= b.Right + slack && y >= b.Y - slack && y <= b.Bottom + slack;
    }

    /// <summary>
    /// The first reading pays for Windows constructing its recognizer engine. Reading a small blank
    /// picture early spares the first real reading that cost.
    /// </summary>
    public static async Task WarmUp()
    {
        try
        {
            var code = Languages.Resolve("auto");
            if (code is null || !code.StartsWith("win:")) return;
            var blank = new byte[64 * 64]; Array.Fill(blank, (byte)255);
            await WindowsEngine.Read(new Gray(blank, 64, 64), code[4..]);
        }
        catch (Exception ex) { Core.Log.Write("Warm-up: " + ex.Message); }
    }
}
