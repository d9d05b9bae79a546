using System.Threading.Tasks;

namespace Glean.Ocr;

/// <summary>Prepares the image. Otsu threshold, invert if dark, stretch contrast,
/// and estimate the two numbers that really matter: glyph height (decides whether
/// the image is too small for the engine) and skew angle.</summary>
public static class Preprocess
{
    public static int Otsu(Gray g)
    {
        long[] hist = new long[256];
        foreach (byte p in g.Px) hist[p]++;
        long total = g.Px.Length;
        long sum = 0;
        for (int i = 0; i < 256; i++) sum += i * hist[i];
        // thresh stays 127 when every pixel shares one level, since the loop breaks before any
        // split is scored.
        long wB = 0; double best = -1; int thresh = 127;
        long sumB = 0;
        for (int t = 0; t < 256; t++)
        {
            wB += hist[t];
            if (wB == 0) continue;
            long wF = total - wB;
            if (wF == 0) break;
            sumB += t * hist[t];
            double mB = (double)sumB / wB;
            double mF = (double)(sum - sumB) / wF;
            // The product is formed in double, so multiplied pixel counts cannot overflow.
            double between = (double)wB * wF * (mB - mF) * (mB - mF);
            if (between > best) { best = between; thresh = t; }
        }
        return thresh;
    }

    /// <summary>True if ink dominates paper. Decides whether we invert.</summary>
    public static bool IsDark(Gray g, int threshold)
    {
        long dark = 0;
        foreach (byte p in g.Px) if (p <= threshold) dark++;
        return dark > g.Px.Length / 2;
    }

    /// <summary>Linear contrast stretch from the 0.5th percentile of luminance up
    /// to the most common level above it.</summary>
    public static Gray Stretch(Gray g)
    {
        int[] hist = new int[256];
        foreach (byte p in g.Px) hist[p]++;
        long total = g.Px.Length;

        int lo = 0, hi = 255;
        long acc = 0;
        long tail = Math.Max(1, total / 200); // 0.5%
        for (int i = 0; i < 256; i++) { acc += hist[i]; if (acc >= tail) { lo = i; break; } }
        // The paper's own mode marks the top of the range.
        int mode = 0;
        // Strictly greater, so on a tie the darker level wins; if nothing lies above lo, hi stays
        // 255.
        for (int i = lo + 1; i < 256; i++) if (hist[i] > mode) { mode = hist[i]; hi = i; }

        // A range under 24 levels is left alone rather than amplified about tenfold or more, and
        // one already spanning nearly 0–255 needs nothing. lo 40 and hi 220 map level 130 to 127.
        if (hi - lo < 24 || (hi >= 250 && lo <= 8)) return g; // already there

        byte[] map = new byte[256];
        for (int i = 0; i < 256; i++)
            map[i] = (byte)Math.Clamp((i - lo) * 255.0 / (hi - lo), 0, 255);

        byte[] output = new byte[g.Px.Length];
        for (int i = 0; i < output.Length; i++) output[i] = map[g.Px[i]];
        return new Gray(output, g.W, g.H);
    }

    public static Gray Invert(Gray g)
    {
        byte[] t = new byte[g.Px.Length];
        for (int i = 0; i < t.Length; i++) t[i] = (byte)(255 - g.Px[i]);
        return new Gray(t, g.W, g.H);
    }

    /// <summary>Median height of a connected ink component. Lowercase x-heights
    /// and digits land near the real thing; long rules, underscores and picture
    /// edges get rejected by elongation.</summary>
    public static double GlyphHeight(Gray g, int threshold)
    {
        int w = g.W, h = g.H;
        int[] lab = new int[w * h];
        var par = new List<int> { 0 };
        // Path halving keeps later lookups short.
        int Find(int a) { while (par[a] != a) { par[a] = par[par[a]]; a = par[a]; } return a; }

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (g.Px[i] > threshold) continue;
                // Only pixels already scanned are looked at (left, up-left, up, up-right), giving
                // 8-connectivity.
                int left = x > 0 ? lab[i - 1] : 0, up = y > 0 ? lab[i - w] : 0;
                int ul = x > 0 && y > 0 ? lab[i - w - 1] : 0, ur = x < w - 1 && y > 0 ? lab[i - w + 1] : 0;
                int lb = 0;
                foreach (int n in (int[])[left, up, ul, ur])
                {
                    if (n == 0) continue;
                    int f = Find(n);
                    if (lb == 0) lb = f;
                    else if (f != lb) { par[Math.Max(f, lb)] = Math.Min(f, lb); lb = Math.Min(f, lb); }
                }
                if (lb == 0) { lb = par.Count; par.Add(lb); }
                lab[i] = lb;
            }

        int labels = par.Count;
        int[] minY = new int[labels], maxY = new int[labels], minX = new int[labels], maxX = new int[labels], count = new int[labels];
        Array.Fill(minY, int.MaxValue); Array.Fill(minX, int.MaxValue);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int l = lab[y * w + x]; if (l == 0) continue; l = Find(l);
                if (y < minY[l]) minY[l] = y;
                if (y > maxY[l]) maxY[l] = y;
                if (x < minX[l]) minX[l] = x;
                if (x > maxX[l]) maxX[l] = x;
                count[l]++;
            }

        var heights = new List<int>();
        for (int l = 1; l < labels; l++)
        {
            if (count[l] <= 0) continue;
            int ch = maxY[l] - minY[l] + 1, cw = maxX[l] - minX[l] + 1;
            // Rejected: specks under 4 rows or 6 pixels, anything over 70% of the image height or
            // 90% of its width, and anything wider than the larger of 40 and 30 times its height,
            // like a rule.
            if (ch < 4 || count[l] < 6 || ch > h * 0.7 || cw > Math.Max(40, ch * 30) || cw > w * 0.9) continue;
            heights.Add(ch);
        }
        // Fewer than three survivors returns 0, which Analyse treats as unmeasurable and answers
        // with scale 2.
        if (heights.Count < 3) return 0;
        heights.Sort();
        return heights[heights.Count / 2];
    }

    /// <summary>Turn that would maximise line energy at 0.5° steps in ±12°,
    /// refined at 0.1°. Text lines are near-rows; projecting every black pixel
    /// onto an angle and summing squared bin counts peaks at the true angle.</summary>
    public static double SkewAngle(Gray g, int threshold)
    {
        // Subsample the ink so the sweep stays cheap on large pages: roughly 24K
        // points is plenty for a robust projection.
        var xs = new List<float>(); var ys = new List<float>();
        long total = 0;
        foreach (byte p in g.Px) if (p <= threshold) total++;
        if (total < 200) return 0;
        // With 480,000 ink pixels the step is 20, keeping about 24,000 points.
        int step = (int)Math.Max(1, total / 24000);
        long idx = 0;
        for (int y = 0; y < g.H; y++)
            for (int x = 0; x < g.W; x++)
            {
                if (g.Px[y * g.W + x] > threshold) continue;
                if (idx++ % step != 0) continue;
                // Coordinates are centred so each trial rotation turns about the image centre.
                xs.Add(x - g.W / 2f); ys.Add(y - g.H / 2f);
            }

        // The diagonal plus two, offset by half, leaves room for every rotated coordinate.
        int span = (int)Math.Ceiling(Math.Sqrt((double)g.W * g.W + (double)g.H * g.H)) + 2;
        int[] bins = new int[span];

        double Score(double deg)
        {
            Array.Clear(bins);
            double r = deg * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
            for (int i = 0; i < xs.Count; i++)
            {
                int b = (int)(-xs[i] * s + ys[i] * c + span / 2.0);
                if ((uint)b < (uint)span) bins[b]++;
            }
            double score = 0;
            // Squared counts reward ink piled into few bins, which is what lines parallel to the
            // trial angle produce.
            foreach (int b in bins) score += (double)b * b;
            return score;
        }

        double zero = Score(0), best = zero, bestDeg = 0;
        // 49 angles from -12° to +12° in 0.5° steps.
        for (double d = -12; d <= 12; d += 0.5)
        {
            double result = Score(d);
            if (result > best) { best = result; bestDeg = d; }
        }
        // No angle beat the unrotated score, so refinement is skipped.
        if (bestDeg == 0) return 0;
        // Refine around the winner at 0.1°.
        double refMid = bestDeg;
        for (double d = refMid - 0.4; d <= refMid + 0.4; d += 0.1)
        {
            double result = Score(d);
            if (result > best) { best = result; bestDeg = d; }
        }
        // Demand a clear win over the horizontal projection before bothering.
        return best > zero * 1.12 && Math.Abs(bestDeg) >= 0.3 ? Math.Round(bestDeg, 1) : 0;
    }

    /// <summary>What each image actually needs. Measured before touching the
    /// pixels, so preprocessing can be skipped when it would only cost time.</summary>
    public sealed record Plan(
        bool Invert,        // white ink on dark
        double GlyphHeight, // median component height; 0 if unmeasurable
        double Scale,        // resample factor
        double AngleDeg,     // correction (positive = anticlockwise)
        int Threshold);      // ink cut-off

    public static Plan Analyse(Gray g, bool deskew = true)
    {
        int thr = Otsu(g);
        bool inv = IsDark(g, thr);
        var work = inv ? Invert(g) : g;
        // After inversion a level p becomes 255 - p. Ink was above thr, so it now lies at or below
        // 254 - thr: for thr 100, ink from 101 up lands at 154 and below.
        if (inv) thr = 255 - thr - 1;

        double glyph = GlyphHeight(work, thr);
        // Small text is enlarged toward TargetGlyph, between 1× and 5×: glyph 9 gives 2. An
        // unmeasured height also gives 2. Only text taller than 70 px shrinks, toward 44 px, so 88
        // px gives 0.5.
        double scale = glyph <= 0 ? 2.0 : Math.Clamp(TargetGlyph / glyph, 1, 5);
        if (glyph > 70) scale = 44 / glyph;

        double angle = deskew ? SkewAngle(work, thr) : 0;
        return new Plan(inv, glyph, scale, angle, thr);
    }

    /// <summary>The glyph height text wants after resampling.</summary>
    public static double TargetGlyph = 18;

    /// <summary>Largest scale that fits the pixel budget. Keep it 32-bit clean:
    /// a 7000² float plane is 196 MB before padding.</summary>
    public static double Fit(double scale, int w, int h, int maxSide, long maxPixels)
    {
        // The longest side is capped first, then the total pixel count.
        scale = Math.Min(scale, Math.Min(maxSide / (double)w, maxSide / (double)h));
        if ((double)w * h * scale * scale > maxPixels)
            scale = Math.Sqrt(maxPixels / ((double)w * h));
        return scale;
    }

    /// <summary>Catmull-Rom cubic kernel.</summary>
    private static double Cubic(double x)
    {
        x = Math.Abs(x);
        // The kernel is 1 at 0 and 0 at other integers, so a sample landing exactly on a source
        // pixel reproduces it.
        if (x <= 1) return 1.5 * x * x * x - 2.5 * x * x + 1;
        if (x < 2) return -0.5 * x * x * x + 2.5 * x * x - 4 * x + 2;
        return 0;
    }

    /// <summary>The one resample every stage passes through. Unrotated cases take
    /// a faster separable path; everything else pays the full 2-D cost.</summary>
    public static (Gray, Mapping) Resample(Gray g, double scale, double angleDeg)
    {
        if (angleDeg == 0)
        {
            // Within 1% of unity, the source itself is returned with an identity mapping.
            if (Math.Abs(scale - 1) < 0.01) return (g, new Mapping(1, 0, 0, 0, 0, 0));
            var o = ScaleOnly(g, scale);
            // The mapping uses the real width ratio after rounding, not the requested scale.
            return (o, new Mapping(o.W / (double)g.W, 0, 0, 0, 0, 0));
        }

        double r = angleDeg * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
        int ow = (int)Math.Ceiling((Math.Abs(g.W * c) + Math.Abs(g.H * s)) * scale);
        int oh = (int)Math.Ceiling((Math.Abs(g.W * s) + Math.Abs(g.H * c)) * scale);
        var m = new Mapping(scale, angleDeg, g.W / 2.0, g.H / 2.0, ow / 2.0, oh / 2.0);

        byte paper = Paper(g);
        var output = new byte[ow * oh];
        Parallel.For(0, oh, y =>
        {
            Span<double> wx = stackalloc double[4], wy = stackalloc double[4];
            for (int x = 0; x < ow; x++)
            {
                // Each output pixel centre is carried back into source coordinates, so every
                // output pixel gets exactly one value.
                double ux = (x + 0.5 - m.OutCx) / scale, uy = (y + 0.5 - m.OutCy) / scale;
                double px = ux * c - uy * s + m.SrcCx - 0.5;
                double py = ux * s + uy * c + m.SrcCy - 0.5;
                int x0 = (int)Math.Floor(px), y0 = (int)Math.Floor(py);
                // Positions beyond this margin take paper outright. Taps outside the source read
                // paper too, so edges blend into the page colour rather than into black.
                if (x0 < -1 || y0 < -1 || x0 > g.W || y0 > g.H) { output[y * ow + x] = paper; continue; }
                for (int k = 0; k < 4; k++) { wx[k] = Cubic(px - (x0 - 1 + k)); wy[k] = Cubic(py - (y0 - 1 + k)); }
                double acc = 0;
                for (int j = 0; j < 4; j++)
                {
                    int yy = y0 - 1 + j; double row = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        int xx = x0 - 1 + i;
                        row += wx[i] * ((uint)xx < (uint)g.W && (uint)yy < (uint)g.H ? g.Px[yy * g.W + xx] : paper);
                    }
                    acc += wy[j] * row;
                }
                // The cubic's negative lobes can overshoot 0–255, hence the clamp; adding 0.5
                // rounds.
                output[y * ow + x] = (byte)Math.Clamp(acc + 0.5, 0, 255);
            }
        });
        return (new Gray(output, ow, oh), m);
    }

    /// <summary>Most common level along the border; fills whatever falls outside
    /// the source picture.</summary>
    private static byte Paper(Gray g)
    {
        int[] h = new int[256];
        // Corners are counted twice; ties go to the darker level.
        for (int x = 0; x < g.W; x++) { h[g.Px[x]]++; h[g.Px[(g.H - 1) * g.W + x]]++; }
        for (int y = 0; y < g.H; y++) { h[g.Px[y * g.W]]++; h[g.Px[y * g.W + g.W - 1]]++; }
        int mode = 0;
        for (int i = 1; i < 256; i++) if (h[i] > h[mode]) mode = i;
        return (byte)mode;
    }

    /// <summary>Separable resample: horizontal pass then vertical, in float so
    /// the filter weights do not accumulate rounding across two passes.</summary>
    private static Gray ScaleOnly(Gray g, double scale)
    {
        // Height derives from the rounded width, so both axes share one factor and the aspect
        // ratio holds.
        int ow = Math.Max(1, (int)Math.Round(g.W * scale)), oh = Math.Max(1, (int)Math.Round(g.H * ow / (double)g.W));
        double fx = (double)g.W / ow, fy = fx;
        // When shrinking, k = fx widens the kernel over the whole source footprint; when enlarging
        // it stays 1.
        var (firstX, weightX) = ResampleWeights(ow, g.W, fx, Math.Max(1, fx));

        var mid = new float[ow * g.H];
        Parallel.For(0, g.H, y =>
        {
            int row = y * g.W;
            for (int x = 0; x < ow; x++)
            {
                var w = weightX[x]; int start = firstX[x];
                float acc = 0;
                for (int k = 0; k < w.Length; k++)
                    acc += w[k] * g.Px[row + Math.Clamp(start + k, 0, g.W - 1)];
                mid[y * ow + x] = acc;
            }
        });

        var (firstY, weightY) = ResampleWeights(oh, g.H, fy, Math.Max(1, fy));
        var output = new byte[ow * oh];
        Parallel.For(0, oh, y =>
        {
            var w = weightY[y]; int start = firstY[y];
            for (int x = 0; x < ow; x++)
            {
                float acc = 0;
                for (int k = 0; k < w.Length; k++)
                    acc += w[k] * mid[Math.Clamp(start + k, 0, g.H - 1) * ow + x];
                output[y * ow + x] = (byte)Math.Clamp(acc + 0.5f, 0f, 255f);
            }
        });
        return new Gray(output, ow, oh);
    }

    /// <summary>Per-output-index weights for a Catmull-Rom filter widened by k,
    /// normalised so a flat field comes out exactly flat.</summary>
    internal static (int[] firstIndex, float[][] weights) ResampleWeights(int n, int src, double f, double k)
    {
        var first = new int[n];
        var weights = new float[n][];
        for (int i = 0; i < n; i++)
        {
            // With f 2 and k 2, output 0 centres on source 0.5 and takes taps -3 to 4.
            double centre = (i + 0.5) * f - 0.5;
            int a = (int)Math.Floor(centre - 2 * k) + 1, b = (int)Math.Floor(centre + 2 * k);
            var w = new float[b - a + 1]; float sum = 0;
            for (int t = a; t <= b; t++) sum += w[t - a] = (float)Cubic((t - centre) / k);
            for (int t = 0; t < w.Length; t++) w[t] /= sum;
            first[i] = a; weights[i] = w;
        }
        return (first, weights);
    }
}
