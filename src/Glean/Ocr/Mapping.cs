namespace Glean.Ocr;

/// <summary>
/// How recognized boxes map back onto the image as it was given, when OCR had to rotate
/// or scale it to read it.
/// </summary>
public sealed record Mapping(double Scale, double AngleDeg, double SrcCx, double SrcCy, double OutCx, double OutCy)
{
    /// <summary>a point of the recognized (rotated) image, in source coordinates</summary>
    public (double x, double y) ToSource(double x, double y)
    {
        var rad = AngleDeg * Math.PI / 180;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        // Undo the scale about the output center, rotate by AngleDeg, then add the source center.
        // With Scale 2, angle 0, OutCx 100 and SrcCx 50, x 120 maps to 60.
        double dx = (x - OutCx) / Scale, dy = (y - OutCy) / Scale;
        return (dx * cos - dy * sin + SrcCx, dx * sin + dy * cos + SrcCy);
    }

    public Box ToSource(Box b)
    {
        // All four corners are mapped because rotation changes which corner ends up outermost.
        var corners = new[] { ToSource(b.X, b.Y), ToSource(b.Right, b.Y), ToSource(b.X, b.Bottom), ToSource(b.Right, b.Bottom) };
        var (x0, y0, x1, y1) = (double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
        foreach (var (x, y) in corners)
        {
            x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
            y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
        }
        return new Box(x0, y0, x1 - x0, y1 - y0);
    }
}
