namespace Glean.Core;

/// <summary>A window as the taskbar sees it.</summary>
public sealed record WinInfo(nint Handle, PixelRect Bounds, string Title, string App, string Exe);

public static class Wins
{
    private static readonly uint OurPid = (uint)Environment.ProcessId;

    /// <summary>
    /// Every window you can see, front first, in physical pixels.
    /// </summary>
    public static List<WinInfo> Visible(PixelRect screen)
    {
        List<WinInfo> windows = [];
        Dictionary<uint, (string, string)> names = [];

        Native.EnumWindows((hwnd, _) =>
        {
            if (!Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd)) return true;

            bool cloaked = Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, out int flags, sizeof(int)) == 0
                && flags != 0;
            if (cloaked) return true;               // on another desktop, or hidden, but still "visible"

            Native.GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == OurPid) return true;         // not our own overlay, our own settings, or our own toast

            PixelRect bounds = Native.FrameBounds(hwnd).Intersect(screen);
            if (bounds.Width < 4 || bounds.Height < 4) return true;

            string cls = Native.ClassName(hwnd);
            if (cls is "Progman" or "WorkerW") return true;   // the desktop, and the thing behind it

            long ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
            if ((ex & 0x20) != 0 && (ex & 0x80000) != 0) return true;   // transparent and layered: a click-through overlay

            if (!names.TryGetValue(pid, out (string app, string exe) pair))
                names[pid] = pair = AppName(pid);

            windows.Add(new WinInfo(hwnd, bounds, Native.WindowText(hwnd), pair.app, pair.exe));
            return true;
        }, 0);

        return windows;
    }

    /// <summary>The topmost of `windows` the point is over, if any. The list arrives front first.</summary>
    public static WinInfo? At(IReadOnlyList<WinInfo> windows, int x, int y) =>
        windows.FirstOrDefault(w => w.Bounds.Contains(x, y));

    /// <summary>The window you are in. For "the active window".</summary>
    public static WinInfo? Foreground()
    {
        nint hwnd = Native.GetForegroundWindow();
        if (hwnd == 0) return null;
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == OurPid) return null;
        (string app, string exe) = AppName(pid);
        return new WinInfo(hwnd, Native.FrameBounds(hwnd), Native.WindowText(hwnd), app, exe);
    }

    /// <summary>
    /// What a window's program calls itself, and the name of its exe. The process name for
    /// everything that does not say. Unreadable is not an error; it is a process that has gone.
    /// </summary>
    public static (string App, string Exe) AppName(uint pid)
    {
        try
        {
            using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)pid);
            string exe = process.ProcessName + ".exe";
            try
            {
                string? described = process.MainModule?.FileVersionInfo.FileDescription;
                if (!string.IsNullOrEmpty(described)) return (described.Trim(), exe);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.InvalidOperationException)
            {
                // MainModule is refused for processes Windows will not show the path of
            }
            return (process.ProcessName, exe);
        }
        catch
        {
            return ("", "");
        }
    }
}
