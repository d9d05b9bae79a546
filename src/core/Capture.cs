/*
 * Holds an image as raw BGRA bytes, four per pixel, with rows packed one after another and no
 * padding, and converts it to and from WPF bitmaps. Load decodes a file's first frame and passes
 * it to From, which accepts any BitmapSource. Going out, ToBitmap wraps the bytes as a frozen
 * bitmap, Crop copies a sub-rectangle, and ThumbnailPng builds on ToBitmap to encode a scaled PNG.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Glean.Core;

public sealed record Picture(byte[] Bgra, int Width, int Height)
{
    /// <summary>A picture as something WPF will put on the screen.</summary>
    public BitmapSource ToBitmap()
    {
        // The stride of Width * 4 matches the packed layout, and at 96 DPI the bitmap's size in
        // WPF units equals its size in pixels.
        BitmapSource bitmap = BitmapSource.Create(Width, Height, 96, 96,
            PixelFormats.Bgra32, null, Bgra, Width * 4);
        // Freezing makes the bitmap read-only, so it can be passed to other threads.
        bitmap.Freeze();
        return bitmap;
    }

    public static Picture From(BitmapSource source)
    {
        // Any other format is converted first, so the copied bytes always follow the Bgra32 layout
        // that the record assumes.
        if (source.Format != PixelFormats.Bgra32)
            source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        byte[] bgra = new byte[source.PixelWidth * 4 * source.PixelHeight];
        source.CopyPixels(bgra, source.PixelWidth * 4, 0);
        return new Picture(bgra, source.PixelWidth, source.PixelHeight);
    }

    public static Picture Load(string file)
    {
        using Stream stream = File.OpenRead(file);
        BitmapFrame frame = BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.OnLoad).Frames[0];
        return From(frame);
    }

    /// <summary>Pulls a rectangle out. The rectangle must be inside the picture.</summary>
    public Picture Crop(int x, int y, int w, int h)
    {
        byte[] bgra = new byte[w * 4 * h];
        // Each row copies w * 4 bytes starting at ((y + row) * Width + x) * 4. For example, with
        // Width 100, x 10 and y 5, row 0 starts at byte 2040.
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(Bgra, ((y + row) * Width + x) * 4, bgra, row * w * 4, w * 4);
        return new Picture(bgra, w, h);
    }

    /// <summary>The picture, small, for the recent-grabs list.</summary>
    public byte[] ThumbnailPng(int box)
    {
        // The scale fits the picture inside a box-by-box square and never enlarges it. A 400x200
        // picture with box 100 gets 0.25 and becomes 100x50, while a smaller picture keeps a scale
        // of 1.
        double scale = Math.Min(1, Math.Min((double)box / Width, (double)box / Height));
        BitmapSource shown = ToBitmap();
        if (scale < 1)
        {
            TransformedBitmap small = new(shown, new ScaleTransform(scale, scale));
            small.Freeze();
            shown = small;
        }
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(shown));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
