using System.Text;

namespace Glean.Ocr;

public static class Layout
{
    private sealed class Seg
    {
        public Box Box;
        public List<Word> Words = new();
    }

    private sealed class Row
    {
        public Box Box;
        public IEnumerable<Word> Words => Segs.SelectMany(s => s.Words);
        public List<Seg> Segs = new();
    }

    public sealed record Options(LayoutMode Mode, bool Spaceless = false, bool RightToLeft = false);

    /// <summary>
    /// Non-positive values are ignored. With an even count the upper middle is taken ([1, 2, 3, 4]
    /// gives 3), and fallback is returned when nothing remains.
    /// </summary>
    private static double Median(IEnumerable<double> values, double fallback = 0)
    {
        var xs = values.Where(x => x > 0).Order().ToList();
        return xs.Count == 0 ? fallback : xs[xs.Count / 2];
    }

    /// <summary>
    /// Turns ordered line geometry into text, writing each word's source range back
    /// onto it (Start/Length) as a side effect so copy/highlight can map offsets back to boxes.
    /// </summary>
    public static string Compose(List<TextLine> lines, Options o)
    {
        // Reset first: words left out of the output, such as rules dropped in table mode, keep
        // Start -1 rather than an offset from a previous call.
        foreach (var w in lines.SelectMany(l => l.Words)) { w.Start = -1; w.Length = 0; }
        var all = lines.SelectMany(l => l.Words).ToList();
        if (all.Count == 0) return "";

        // With no positive line height, h falls back to 16.
        var h = Median(lines.Select(l => l.Box.H), 16);
        return o.Mode == LayoutMode.Table ? Table(all, h) : Prose(lines, h, o);
    }

    // -------------------------------------------------------- prose (X-Y cut)

    private static string Prose(List<TextLine> lines, double h, Options o)
    {
        // Words that are far apart belong to different formats sharing one band;
        // splitting them lets sidebar stamps stand alone while title text reassembles.
        var segs = new List<Seg>();
        foreach (var line in lines)
        {
            // A segment splits where the gap exceeds twice the larger of this line's height and
            // 0.6 h; for h 20 and a 10-high line, that is anything over 24.
            var gap = Math.Max(line.Box.H, h * 0.6);
            Seg? seg = null;
            Word? prev = null;
            foreach (var word in line.Words)
            {
                // Taking the larger of both directions measures the gap whichever way the words
                // are ordered.
                var g = prev == null ? 0 : Math.Max(word.Box.X - prev.Box.Right, prev.Box.X - word.Box.Right);
                if (seg == null || g > gap * 2) { seg = new Seg(); segs.Add(seg); }
                seg.Words.Add(word);
                prev = word;
            }
        }
        foreach (var s in segs) s.Box = Box.Around(s.Words.Select(w => w.Box));

        var blocks = new List<List<Row>>();
        Cut(segs, h, o, blocks, 0);

        var sb = new StringBuilder();
        foreach (var rows in blocks)
        {
            if (rows.Count == 0) continue;
            if (sb.Length > 0) sb.Append("\n\n");
            if (o.Mode == LayoutMode.Lines) WriteLines(sb, rows, h, o);
            else WriteParagraphs(sb, rows, h, o);
        }
        return sb.ToString();
    }

    // XY-cut over word boxes: split on the widest empty vertical gutter first, then on
    // horizontal bands, and only fall back to reading order within; invaluable for
    // multi-column documents.
    private static void Cut(List<Seg> segs, double h, Options o, List<List<Row>> blocks, int depth)
    {
        if (segs.Count == 0) return;

        // The depth cap of six bounds the recursion.
        if (depth < 6 && Gutter(segs, h) is { } col)
        {
            // Each segment goes wholly to one side by its horizontal centre.
            var left = segs.Where(s => s.Box.X + s.Box.W / 2 < col).ToList();
            var right = segs.Where(s => s.Box.X + s.Box.W / 2 >= col).ToList();
            // Mutual structure keeps full-width headlines over a two-column body from
            // being read across both columns; a stray paragraph across a real gutter
            // stops the split, which is the accepted cost of that.
            if (ColumnLike(left, h) && ColumnLike(right, h))
            {
                Cut(o.RightToLeft ? right : left, h, o, blocks, depth + 1);
                Cut(o.RightToLeft ? left : right, h, o, blocks, depth + 1);
                return;
            }
        }

        // Horizontal bands separated by vertical gaps, split apart only when some band
        // divides into column-like pieces on its own.
        var bands = new List<List<Seg>>();
        double bandBottom = double.MinValue;
        foreach (var s in segs.OrderBy(s => s.Box.Y))
        {
            // A new band starts when a segment's top lies more than 1.4 h below the lowest bottom
            // seen so far.
            if (bands.Count == 0 || s.Box.Y - bandBottom > h * 1.4) bands.Add(new());
            bands[^1].Add(s);
            bandBottom = Math.Max(bandBottom, s.Box.Bottom);
        }
        // Bands are recursed only when at least one has a two-column split of its own; otherwise
        // the whole set is read as rows.
        if (bands.Count > 1 && depth < 6 && bands.Any(b =>
            Gutter(b, h) is { } gx
            && ColumnLike(b.Where(s => s.Box.X + s.Box.W / 2 < gx).ToList(), h)
            && ColumnLike(b.Where(s => s.Box.X + s.Box.W / 2 >= gx).ToList(), h)))
        {
            foreach (var band in bands) Cut(band, h, o, blocks, depth + 1);
            return;
        }

        blocks.Add(Rows(segs, o));
    }

    // Widest horizontal gap of more than 1.5 line heights between the segment boxes
    // of the whole set, as a column-divider midpoint, or none.
    private static double? Gutter(List<Seg> segs, double h)
    {
        // Starting best at 1.5 h means narrower gaps never qualify. reach is the furthest right
        // edge seen so far, so overlapping segments never open a gap.
        double best = h * 1.5, at = 0, reach = double.MinValue;
        bool found = false;
        foreach (var s in segs.OrderBy(s => s.Box.X))
        {
            if (reach != double.MinValue && s.Box.X - reach > best)
            {
                best = s.Box.X - reach;
                at = (s.Box.X + reach) / 2;
                found = true;
            }
            reach = Math.Max(reach, s.Box.Right);
        }
        return found ? at : null;
    }

    // A tall side stamp or a lone outlier bold token must not be read as two columns of
    // prose.
    private static bool ColumnLike(List<Seg> segs, double h)
    {
        // Enough segments on separate lines, and enough words per segment, that they
        // are columns of prose rather than loose stamps.
        if (segs.Count < 3) return false;
        int bands = 0;
        double bottom = double.MinValue;
        foreach (var s in segs.OrderBy(s => s.Box.MidY))
        {
            // The running bottom is pulled up by 30% of each box's height, so a segment whose
            // centre sits below that counts as a new line despite slight overlap.
            if (s.Box.MidY > bottom) bands++;
            bottom = Math.Max(bottom, s.Box.Bottom - s.Box.H * 0.3);
        }
        // Needs three or more distinct lines and an average of at least 2.5 words per segment.
        return bands >= 3 && segs.Average(s => s.Words.Count) >= 2.5;
    }

    private static List<Row> Rows(List<Seg> segs, Options o)
    {
        var rows = new List<Row>();
        foreach (var s in segs.OrderBy(s => s.Box.MidY))
        {
            // A segment joins the current row when its centre lies above the row's lower
            // part and its top does not reach far below the row's centre.
            var row = rows.Count > 0
                && s.Box.MidY < rows[^1].Box.Bottom - rows[^1].Box.H * 0.25
                && s.Box.Y < rows[^1].Box.MidY + rows[^1].Box.H * 0.2
                    ? rows[^1] : null;
            if (row == null) rows.Add(row = new());
            row.Segs.Add(s);
            row.Box = Box.Around(row.Segs.Select(x => x.Box));
        }
        foreach (var row in rows)
        {
            // Right-to-left rows are ordered from the rightmost right edge leftwards.
            row.Segs = o.RightToLeft
                ? row.Segs.OrderByDescending(s => s.Box.Right).ToList()
                : row.Segs.OrderBy(s => s.Box.X).ToList();
        }
        return rows;
    }

    // List-item markers that should stay on their own line.
    private static bool StartsItem(string first)
    {
        if (first.Length == 0) return false;
        if (first is "*" or "-" or "·" or "–" or "—" or "•" or "■" or "□" or "▪" or "►" or "○" or "●" or "➤") return true;
        var s = first.TrimStart('(');
        var digits = s.TakeWhile(char.IsAsciiDigit).Count();
        // One to three digits followed by ')' or '.', after stripping opening parentheses: "1.",
        // "12)" and "(3)" all qualify.
        if (digits > 0 && digits <= 3 && s.Length == digits + 1 && s[^1] is ')' or '.') return true;
        // A single letter and ')', such as "a)".
        return s.Length == 2 && char.IsAsciiLetter(s[0]) && s[1] == ')';
    }

    // Gap between neighbouring rows above which a paragraph break is read: the lower
    // quartile of the row gaps scaled up, with a floor; with too few rows to measure,
    // 1.1 h.
    private static double ParagraphGap(List<Row> rows, double h)
    {
        var pitch = new List<double>();
        for (int i = 1; i < rows.Count; i++)
            pitch.Add(Math.Max(0.01, rows[i].Box.Y - rows[i - 1].Box.Bottom));
        if (pitch.Count < 2) return h * 1.1;
        pitch.Sort();
        // Sorted gaps [4, 5, 6, 20] with h 20 give max(5 × 1.7 + 4, 11) = 12.5.
        return Math.Max(pitch[pitch.Count / 4] * 1.7 + h * 0.2, h * 0.55);
    }

    private static void AppendRow(StringBuilder sb, Row row, Options o)
    {
        bool first = true;
        foreach (var w in row.Words)
        {
            if (!first && !o.Spaceless) sb.Append(' ');
            first = false;
            // Start is taken before appending, so it indexes the word's first character in the
            // final string.
            w.Start = sb.Length;
            w.Length = w.Text.Length;
            sb.Append(w.Text);
        }
    }

    // Lines within a paragraph are joined with a space, or nothing for languages written
    // without them, after undoing a hyphenation at the wrap. The baseline spacing is what
    // starts a new paragraph: larger than the gap between lines, or a new kind of block.
    private static void WriteParagraphs(StringBuilder sb, List<Row> rows, double h, Options o)
    {
        double gap = ParagraphGap(rows, h);
        var innerRight = rows.Max(r => r.Box.Right);
        var innerLeft = rows.Min(r => r.Box.X);
        var measure = Math.Max(1, innerRight - innerLeft);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (i > 0)
            {
                var prev = rows[i - 1];
                var prevWord = prev.Words.Last();
                var firstText = row.Words.First().Text;
                var prevText = prevWord.Text;

                // A paragraph also breaks at a list marker, or when either row is over 1.45 times
                // the other's height.
                bool newParagraph = row.Box.Y - prev.Box.Bottom > gap
                                    || StartsItem(firstText) || row.Box.H > prev.Box.H * 1.45 || prev.Box.H > row.Box.H * 1.45
                                    // A line ending well short of the measure with
                                    // closing punctuation ends its paragraph too.
                                    || (!o.RightToLeft
                                        && prev.Box.Right < innerRight - measure * 0.22
                                        && prevText.Length > 0 && prevText[^1] is '!' or '.' or ':' or '?' or '।');
                if (newParagraph) sb.Append('\n');
                else if (!o.Spaceless && prevText.Length > 1 && Hyphens.Contains(prevText[^1])
                         && char.IsLetter(prevText[^2]) && firstText.Length > 0 && char.IsLower(firstText[0]))
                {
                    // The hyphen is the last character written, since AppendRow ended with the
                    // previous word. Dropping it from the builder and from that word's Length
                    // keeps the word's range exact, so "infor-" then "mation" reads "information".
                    sb.Length -= 1;
                    prevWord.Length -= 1;
                }
                else if (!o.Spaceless) sb.Append(' ');
            }
            AppendRow(sb, row, o);
        }
    }

    // In display mode each row is its own line, padded toward its original left edge so
    // indentation survives; a wider gap between rows leaves a blank line.
    private static void WriteLines(StringBuilder sb, List<Row> rows, double h, Options o)
    {
        var gap = Math.Max(ParagraphGap(rows, h), h * 1.1);
        var innerLeft = rows.Min(r => r.Box.X);
        // The median width per character of multi-character words sets the indent unit, falling
        // back to half a line height.
        var eps = Median(rows.SelectMany(r => r.Words).Where(w => w.Text.Length > 1).Select(w => w.Box.W / w.Text.Length), h * 0.5);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (i > 0) sb.Append(row.Box.Y - rows[i - 1].Box.Bottom > gap ? "\n\n" : "\n");
            // Right-to-left rows get no padding.
            if (!o.RightToLeft)
            {
                // 40 px in with eps 10 gives four spaces. Fewer than two is dropped and more than
                // 60 is capped.
                int indent = (int)Math.Round((row.Box.X - innerLeft) / eps);
                if (indent >= 2) sb.Append(' ', Math.Min(indent, 60));
            }
            AppendRow(sb, row, o);
        }
    }

    // -------------------------------------------------------- table

    // Underlines and boxes recognised as words stay out of the grid: stroke-like
    // characters only, with at least one that is a plain line.
    private static bool IsRule(string text) =>
        text.All(c => c is '!' or '-' or 'I' or '[' or ']' or '_' or 'l' or '|' or '¦' or '—')
        && text.Any(c => c is '_' or '|' or '¦' or '—');

    private static readonly char[] Hyphens = { '-', '‐', '\u00AD' };

    // Columns are derived from gaps wide relative to the text size that are clear in
    // nearly all rows (ignoring stray cells). Rows with ragged cell counts then
    // still grid cleanly, without spacing being guessed per row.
    private static string Table(List<Word> all, double h)
    {
        // Rule-like words are dropped before rows are formed and keep Start -1.
        var words = all.Where(w => !IsRule(w.Text)).ToList();
        if (words.Count == 0) return "";

        // A word joins the current row when its vertical centre lies within half the
        // row's (or the typical line's) height of the row's centre.
        const double rowPitch = 0.5;

        var rows = new List<List<Word>>();
        double cy = 0, rowH = 0;
        foreach (var w in words.OrderBy(w => w.Box.MidY))
        {
            // A word starts a new row when its centre is more than half the larger of the row's
            // tallest word and h from the row's average centre. Both are recomputed after each
            // word.
            if (rows.Count == 0 || Math.Abs(w.Box.MidY - cy) > Math.Max(rowH, h) * rowPitch)
            {
                rows.Add(new()); cy = w.Box.MidY; rowH = w.Box.H;
            }
            rows[^1].Add(w);
            cy = rows[^1].Average(x => x.Box.MidY);
            rowH = rows[^1].Max(x => x.Box.H);
        }
        foreach (var r in rows) r.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));

        double minX = words.Min(w => w.Box.X), maxX = words.Max(w => w.Box.Right);
        // The two extra slots cover rounding the span up and Mark's inclusive last index.
        int width = (int)Math.Ceiling(maxX - minX) + 2;
        var cover = new int[width];
        foreach (var row in rows)
        {
            // Adjacent words count as one run, so a table's ordinary word space never
            // reads as a gutter; only consistently wider gaps become columns.
            double runStart = row[0].Box.X, runEnd = row[0].Box.Right;
            void Mark() { for (int x = (int)(runStart - minX); x <= (int)(runEnd - minX) && x < width; x++) cover[x]++; }
            for (int i = 1; i < row.Count; i++)
            {
                // A gap over 0.75 of the larger of the word height and h ends a run.
                if (row[i].Box.X - runEnd > Math.Max(row[i].Box.H, h) * 0.75)
                {
                    Mark();
                    runStart = row[i].Box.X;
                }
                runEnd = Math.Max(runEnd, row[i].Box.Right);
            }
            Mark();
        }
        // A position counts as clear when at most a tenth of the rows cover it. With 25 rows, two
        // stray cells may cross a gutter; under 10 rows, none may.
        int max = rows.Count / 10;
        // With three or more rows to confirm it, a narrower gap counts as a column.
        double minGap = h * (rows.Count >= 3 ? 0.7 : 1.2);
        var cols = new List<double>();
        int clearStart = -1;
        for (int x = 0; x < width; x++)
        {
            bool clear = cover[x] <= max;
            if (clear && clearStart < 0) clearStart = x;
            if (!clear || x == width - 1)
            {
                if (clearStart >= 0)
                {
                    // Clear stretches touching the left or right edge are margins, not dividers,
                    // so only interior stretches of at least minGap become columns.
                    if (clearStart > 0 && x < width - 1 && x - clearStart >= minGap)
                        cols.Add(minX + (clearStart + x) / 2.0);
                    clearStart = -1;
                }
            }
        }

        var sb = new StringBuilder();
        for (int r = 0; r < rows.Count; r++)
        {
            if (r > 0) sb.Append('\n');
            int col = 0;
            bool atStart = true;
            foreach (var w in rows[r])
            {
                double centre = w.Box.X + w.Box.W / 2;
                // A word's column is the count of dividers left of its centre. Tabs are written to
                // reach it, and atStart suppresses the space after them.
                int target = cols.Count(c => c < centre);
                if (target > col)
                {
                    sb.Append('\t', target - col);
                    col = target;
                    atStart = true;
                }
                if (!atStart) sb.Append(' ');
                atStart = false;
                w.Start = sb.Length;
                w.Length = w.Text.Length;
                sb.Append(w.Text);
            }
            // Short rows are padded with tabs to the full column count.
            if (col < cols.Count) sb.Append('\t', cols.Count - col);
        }
        return sb.ToString();
    }
}
