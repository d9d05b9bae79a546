namespace Glean.Core;

/// <summary>
/// A moment, frozen. Every monitor, what is on it, which window each thing belongs to, taken
/// once, when the hotkey goes. Working out what was under the cursor is one loop over that list.
/// </summary>
public sealed class Frame
{
    public required List<Display> Monitors { get; init; }
    public required PixelRect Bounds { get; init; }       // the virtual desktop, in physical pixels
    public required Picture Image { get; init; }          // everything in Bounds, copied once
    public required List<WinInfo> Windows { get; init; } // every visible window, front first, in physical pixels
    public WinInfo? Front { get; init; }

    /// <summary>Takes the moment. The capture is the expensive part, and it happens on the hotkey.</summary>
    public static Frame Freeze()
    {
        List<Display> monitors = Screens.All();
        PixelRect bounds = Screens.Virtual(monitors);
        WinInfo? front = Wins.Foreground();
        return new Frame
        {
            Monitors = monitors,
            Bounds = bounds,
            Image = Pix.Grab(bounds),
            Front = front,
            Windows = Wins.Visible(bounds),
        };
    }

    /// <summary>Cuts a rectangle given in physical pixels out of the moment. It has to be on a monitor.</summary>
    public Picture Cut(PixelRect r)
    {
        r = r.Intersect(Bounds);
        if (r.IsEmpty) throw new ArgumentException("That rectangle is not on any monitor.");
        return Image.Crop(r.X - Bounds.X, r.Y - Bounds.Y, r.Width, r.Height);
    }
}
