/*
 * Copies a screen rectangle, given in screen coordinates, into a Picture. It blits from the
 * screen's device context into a top-down 32-bit DIB section, then copies the section's pixel
 * memory out. Every GDI object it creates is released on each path, including the early exit when
 * the bitmap cannot be made.
 */
using System.Runtime.InteropServices;

namespace Glean.Core;

/// <summary>
/// Copies the screen into memory.
/// </summary>
public static class Pix
{
    public static Picture Grab(PixelRect r)
    {
        if (r.IsEmpty) throw new ArgumentException("Nothing to capture: the rectangle is empty.");

        Native.BITMAPINFOHEADER info = new()
        {
            biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            biWidth = r.Width,
            biHeight = -r.Height,           // negative: top-down, the order a picture is drawn in
            biPlanes = 1,
            biBitCount = 32,
        };

        nint screen = Native.GetDC(0);
        nint memory = Native.CreateCompatibleDC(screen);
        // bits receives a pointer to the DIB's pixel memory. Each row is r.Width * 4 bytes,
        // because 32-bit rows need no padding.
        nint bitmap = Native.CreateDIBSection(screen, ref info, 0, out nint bits, 0, 0);
        if (bitmap == 0)
        {
            Native.DeleteDC(memory);
            Native.ReleaseDC(0, screen);
            throw new InvalidOperationException("Windows could not make a bitmap of that size.");
        }

        // The previous object is kept so it can be selected back in before the bitmap is deleted.
        nint previous = Native.SelectObject(memory, bitmap);
        try
        {
            // SRCCOPY | CAPTUREBLT, so layered windows are copied too
            if (!Native.BitBlt(memory, 0, 0, r.Width, r.Height, screen, r.X, r.Y, 0x00CC0020 | 0x40000000))
                throw new InvalidOperationException("Windows refused to copy the screen (it may be locked or showing a protected window).");
            // Flushing makes sure the blit has finished writing to the bits before they are read.
            Native.GdiFlush();

            byte[] bgra = new byte[r.Width * 4 * r.Height];
            Marshal.Copy(bits, bgra, 0, bgra.Length);

            // The alpha byte the GDI hands back is not dependably 0xFF.
            for (int i = 3; i < bgra.Length; i += 4) bgra[i] = 255;

            return new Picture(bgra, r.Width, r.Height);
        }
        finally
        {
            Native.SelectObject(memory, previous);
            Native.DeleteObject(bitmap);
            Native.DeleteDC(memory);
            Native.ReleaseDC(0, screen);
        }
    }
}
