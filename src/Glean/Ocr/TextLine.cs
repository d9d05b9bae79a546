namespace Glean.Ocr;

/// <summary>axis-aligned rectangle on the source picture (pixels)</summary>
public readonly record struct Box(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    public double MidY => Y + H / 2;

    /// <summary>box covering a set of boxes</summary>
    public static Box Around(IEnumerable<Box> boxes)
    {
        // Starting at the extremes lets the first box set every edge.
        double x = double.MaxValue, y = double.MaxValue, r = double.MinValue, b = double.MinValue;
        foreach (var box in boxes)
        {
            x = Math.Min(x, box.X); y = Math.Min(y, box.Y);
            r = Math.Max(r, box.Right); b = Math.Max(b, box.Bottom);
        }
        // With no boxes, x keeps its start value, so an empty set gives the default all-zero box.
        return x == double.MaxValue ? default : new Box(x, y, r - x, b - y);
    }
}

/// <summary>one recognized token</summary>
public sealed class Word
{
    public required string Text { get; set; }
    public Box Box { get; set; }
    public Box Source { get; set; }
    public bool Low { get; set; }
    public float Confidence { get; set; } = -1f;

    /// <summary>character offset within the whole text; -1 = not part of the text</summary>
    public int Start { get; set; } = -1;
    public int Length { get; set; }
}

public sealed class TextLine
{
    public List<Word> Words { get; } = [];
    /// <summary>
    /// This is recomputed on every read, and a line without words yields the default box.
    /// </summary>
    public Box Box => Box.Around(Words.Select(w => w.Box));
}

/// <summary>a barcode or QR code, decoded outside of the text</summary>
public sealed record CodeHit(string Format, string Kind, string Text, string Summary, string? Link);

/// <summary>everything one recognition pass produced</summary>
public sealed class Recognition
{
    public string Text { get; set; } = "";
    public List<Word> Words { get; set; } = [];
    public List<CodeHit> Codes { get; set; } = [];
    public LayoutMode Layout { get; set; }

    /// <summary>how the image was rotated (degrees)</summary>
    public double AngleDeg { get; set; }
    public bool Inverted { get; set; }
    public double Scale { get; set; } = 1;
    public string Engine { get; set; } = "";
    public string Language { get; set; } = "";
    public string LanguageName { get; set; } = "";
    public double Ms { get; set; }

    /// <summary>words recognized unreliably</summary>
    public int LowCount => Words.Count(w => w.Low && w.Start >= 0);
    public string? Problem { get; set; }
}
