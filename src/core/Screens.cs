/*
 * Lists the monitors through EnumDisplayMonitors, joins them into one bounding rectangle and reads
 * the cursor position, all in physical pixels.
 */
using System.Runtime.InteropServices;

namespace Glean.Core;

/// <summary>One monitor, in physical pixels.</summary>
public sealed record Display(PixelRect Bounds);

/// <summary>The monitors and the cursor, as Windows reports them.</summary>
public static class Screens
{
    public static List<Display> All()
    {
        List<Display> all = [];
        Native.EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
            // A monitor whose info cannot be read is skipped, and returning true keeps the
            // enumeration going.
            if (Native.GetMonitorInfo(monitor, ref info)) all.Add(new Display(info.rcMonitor.ToPixelRect()));
            return true;
        }, 0);
        return all;
    }

    /// <summary>The rectangle around every monitor.</summary>
    public static PixelRect Virtual(List<Display> monitors)
    {
        if (monitors.Count == 0) return default;
        int x0 = monitors.Min(m => m.Bounds.X), y0 = monitors.Min(m => m.Bounds.Y);
        // Monitors at 0,0 1920x1080 and -1280,0 1280x1024 give -1280,0 3200x1080; an empty list
        // gives an empty rectangle.
        return new(x0, y0, monitors.Max(m => m.Bounds.Right) - x0, monitors.Max(m => m.Bounds.Bottom) - y0);
    }

    /// <summary>
    /// A failed read gives 0,0.
    /// </summary>
    public static Native.POINT Cursor() => Native.GetCursorPos(out var p) ? p : default;
}
