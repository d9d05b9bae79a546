using Glean.Core;

namespace Glean.Ocr;

/// <summary>
/// Grayscale image with no coupling to how it was made.
/// </summary>
public sealed class Gray
{
    public readonly byte[] Px;
    public readonly int W, H;

    public Gray(byte[] px, int w, int h)
    {
        Px = px; W = w; H = h;
    }

    public static Gray From(Picture p)
    {
        var px = new byte[p.Width * p.Height];
        var b = p.Bgra;
        for (int i = 0, j = 0; i < px.Length; i++, j += 4)
            px[i] = (byte)((b[j] * 114 + b[j + 1] * 587 + b[j + 2] * 299 + 500) / 1000);
        return new Gray(px, p.Width, p.Height);
    }

    /// <summary>as a BGRA picture, for engines that only accept one</summary>
    public byte[] ToBgra()
    {
        var o = new byte[Px.Length * 4];
        for (int i = 0, j = 0; i < Px.Length; i++, j += 4)
            o[j] = o[j + 1] = o[j + 2] = Px[i];
        for (int j = 3; j < o.Length; j += 4) o[j] = 255;
        return o;
    }
}
