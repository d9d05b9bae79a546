/*
 * Captures part of the screen, reads its text, puts that text on the clipboard, stores it in the
 * history where allowed and shows the result. Run picks a capture path by mode. Each path works
 * out a pixel area and the window under it, then hands the picture to Finish, which recognizes,
 * copies, saves and notifies. Last, Recent and the Changed event are shared static state for the
 * companion windows. When a test window title is set, reads of anything else are refused.
 * FromHistory rebuilds an Outcome from a stored entry by undoing the fractional word positions
 * that ToEntry writes.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Glean;

/// <summary>A read of the screen, in every form the app works with.</summary>
public sealed class Outcome
{
    public required BitmapSource Image { get; init; }
    /// <summary>
    /// Left null when the outcome is rebuilt from history, since only a thumbnail is kept there.
    /// </summary>
    public Core.Picture? Pixels { get; init; }
    public required Ocr.Recognition Result { get; set; }
    /// <summary>
    /// Stays 0 until Finish stores the read, or is copied from the entry in FromHistory.
    /// </summary>
    public long HistoryId { get; set; }
    /// <summary>
    /// When recognition found no text, the first code's text is used instead; with neither, this is
    /// empty.
    /// </summary>
    public string Text => Result.Text.Length > 0 ? Result.Text : Result.Codes.FirstOrDefault()?.Text ?? "";
    public string App { get; init; } = "";
    public string Exe { get; init; } = "";
    public string Mode { get; init; } = "";
    /// <summary>
    /// Defaults to the moment the outcome is built; FromHistory overrides it with the stored time.
    /// </summary>
    public long Ts { get; init; } = Core.Fmt.NowMs;
}

/// <summary>
/// The grab itself, on its own so the app and anything behind it can use it without the hotkey
/// machinery around it.
/// </summary>
public static class Grabs
{
    /// <summary>The most recent read, for the companion windows to have something to show.</summary>
    public static Outcome? Last { get; private set; }
    /// <summary>
    /// Raised after every Finish, whether or not the read was kept, and by RaiseChanged.
    /// </summary>
    public static event Action? Changed;
    /// <summary>
    /// Newest first and at most five long: LoadRecent asks for five and Finish trims to five.
    /// </summary>
    public static List<Core.Entry> Recent { get; private set; } = [];

    /// <summary>
    /// A selection made for the smoke test instead of by hand. The hotkey never sets it.
    /// </summary>
    public static Core.PixelRect? AutoSelect { get; set; }

    /// <summary>
    /// The title of the window the smoke test reads; while it is set, reads of anything else are refused.
    /// </summary>
    public static string? AutoSelectTitle { get; set; }

    /// <summary>While a test window is named, a read of any other place is refused.</summary>
    private static bool OnlyTestWindow(IReadOnlyList<Core.WinInfo> windows, Core.PixelRect area,
        string what)
    {
        // With no test title set, every area is allowed.
        if (AutoSelectTitle is null) return true;
        // Samples the four corners, each one pixel in, and the centre of the area.
        foreach (var (x, y) in new[] { (area.X + 1, area.Y + 1), (area.Right - 2, area.Y + 1),
                (area.X + 1, area.Bottom - 2), (area.Right - 2, area.Bottom - 2),
                (area.X + area.Width / 2, area.Y + area.Height / 2) })
        {
            var w = Core.Wins.At(windows, x, y);
            // At each sample the topmost window must carry the test title and must contain both
            // the area's top-left and bottom-right pixels. One failing point refuses the whole
            // read.
            if (w is not null && w.Title == AutoSelectTitle && w.Bounds.Contains(area.X, area.Y)
                && w.Bounds.Contains(area.Right - 1, area.Bottom - 1)) continue;
            Core.Log.Write($"Test guard: {what} refused. The test window is not on top at {x},{y}; nothing was read.");
            return false;
        }
        return true;
    }

    /// <summary>Let the windows refresh from somewhere other than a grab.</summary>
    public static void RaiseChanged() => Changed?.Invoke();

    public static void LoadRecent()
    {
        // On failure Recent keeps whatever it held before.
        try { Recent = App.Data.List(limit: 5); }
        catch (Exception ex) { Core.Log.Write("Recent grabs: " + ex.Message); }
    }

    /// <summary>Clear the last read and what it showed, so nothing of it stays available.</summary>
    public static void Forget()
    {
        Last = null;
        Recent = [];
    }

    private static bool _busy;

    /// <summary>
    /// Capture a screen area, a table, the active window, or the last area again, and copy the text read from it.
    /// </summary>
    public static async Task Run(string mode)
    {
        if (!App.Allowed("grab")) return;
        // A second Run that starts while one is still awaiting returns at once; the finally below
        // clears the flag even after an error.
        if (_busy) return;
        _busy = true;
        try
        {
            var s = App.Data.LoadSettings();
            // An unknown mode does nothing.
            switch (mode)
            {
                case "region": await Region(s, false); break;
                case "table": await Region(s, true); break;
                case "window": await ActiveWindow(s); break;
                case "repeat": await Repeat(s); break;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged in full, but the user sees only the message.
            Core.Log.Write($"Grab ({mode}): {ex}");
            Ui.Toast.Say("Glean could not read that", ex.Message);
        }
        finally { _busy = false; }
    }

    private static async Task Region(Core.Settings s, bool table)
    {
        var sw = Stopwatch.StartNew();
        // The overlay is drawn over this snapshot and the cut is taken from it too, so the read
        // matches the pixels the selection was made on.
        var frame = Core.Frame.Freeze();                       // every screen, where everything was
        if (AutoSelect is { } pass                             // the smoke test's overlay driver
            && !OnlyTestWindow(frame.Windows, pass, "region grab")) return;
        // A table grab forces the Table layout; other grabs start from the saved layout.
        var pick = await Ui.Overlay.Run(frame, s.Language, table ? Ocr.LayoutMode.Table : (Ocr.LayoutMode)s.Layout,
            () => Core.Log.Write($"Overlay on screen {sw.ElapsedMilliseconds} ms after the shortcut."),
            AutoSelect);
        // Null means the selection was cancelled, so nothing is saved or read.
        if (pick is null) return;
        // Started after the selection, so Finish logs only the time spent reading.
        var took = Stopwatch.StartNew();
        s.Language = pick.Language;
        // A table grab does not store Table as the usual layout, but a different layout chosen in
        // its overlay is stored.
        if (!table || pick.Layout != Ocr.LayoutMode.Table) s.Layout = (int)pick.Layout;
        // Kept so that Repeat can read the same place again.
        s.LastRegion = pick.Area.ToString();
        App.Data.Save(s);
        var source = Core.Wins.At(frame.Windows, pick.Area.X + pick.Area.Width / 2, pick.Area.Y + pick.Area.Height / 2);
        await Finish(frame.Cut(pick.Area), source, table ? "table" : "region", pick.Language, pick.Layout, took);
    }

    private static async Task ActiveWindow(Core.Settings s)
    {
        var sw = Stopwatch.StartNew();
        var w = Core.Wins.Foreground();
        // With no foreground window or empty bounds there is nothing to grab.
        if (w is null || w.Bounds.IsEmpty)
        {
            Ui.Toast.Say("No window to read", "Click the window you want first, then press the shortcut.");
            return;
        }
        // Clipped to the desktop, so the off-screen parts of the window are not grabbed.
        var area = w.Bounds.Intersect(Core.Screens.Virtual(Core.Screens.All()));
        // Unlike OnlyTestWindow, this guard checks only the title.
        if (AutoSelectTitle is not null && w.Title != AutoSelectTitle)
        {
            Core.Log.Write("Test guard: window grab refused. The test window is not the active window; nothing was read.");
            return;
        }
        await Finish(Core.Pix.Grab(area), w, "window", s.Language, (Ocr.LayoutMode)s.Layout, sw);
    }

    private static async Task Repeat(Core.Settings s)
    {
        var sw = Stopwatch.StartNew();
        // Repeat gives up when no region was saved, when the saved one cannot be parsed, or when
        // it lies wholly off the current screens.
        if (Core.PixelRect.Parse(s.LastRegion) is not { } last ||
            last.Intersect(Core.Screens.Virtual(Core.Screens.All())).IsEmpty)
        {
            Ui.Toast.Say("Nothing to repeat yet", "Grab a region once; after that this shortcut reads the same place again.");
            return;
        }
        last = last.Intersect(Core.Screens.Virtual(Core.Screens.All()));
        // Unlike a region grab, the window list is taken now rather than from a frozen frame.
        var ws = Core.Wins.Visible(Core.Screens.Virtual(Core.Screens.All()));
        if (!OnlyTestWindow(ws, last, "repeat grab")) return;
        await Finish(Core.Pix.Grab(last), Core.Wins.At(ws, last.X + last.Width / 2, last.Y + last.Height / 2),
            "repeat", s.Language, (Ocr.LayoutMode)s.Layout, sw);
    }

    /// <summary>
    /// Read the picture, copy the text, keep it in the history where that is allowed, and show the result.
    /// </summary>
    public static async Task<Outcome> Finish(Core.Picture picture, Core.WinInfo? source, string mode, string language,
        Ocr.LayoutMode layout, Stopwatch? timer = null)
    {
        // Reloaded because Finish is public and may run without the caller's settings; Region has
        // just saved new ones.
        var s = App.Data.LoadSettings();
        var result = await Ocr.Recognizer.Run(picture, new Ocr.Request(
            language, layout, true, true, true));
        var outcome = new Outcome
        {
            Image = picture.ToBitmap(),
            Pixels = picture,
            Result = result,
            App = source?.App ?? "",
            Exe = source?.Exe ?? "",
            Mode = mode,
        };
        // Empty text is never copied, so the clipboard keeps its previous contents.
        var copied = outcome.Text.Length > 0 && Pasteboard.Copy(outcome.Text);
        Core.Log.Write($"Grab ({mode}): {picture.Width}x{picture.Height} px read by {result.Engine} in {result.Ms:0} ms; " +
            $"{(copied ? "on the clipboard" : "nothing copied")} {timer?.ElapsedMilliseconds ?? 0} ms after the selection.");

        // Set even when nothing was read, so the windows can still show the picture.
        Last = outcome;
        if (outcome.Text.Length > 0 && Keeps(s, source))
        {
            var entry = ToEntry(outcome);
            // The database write and pruning run off the calling thread; HistoryId is set once the
            // write completes, and pruning comes after the add.
            await Task.Run(() =>
            {
                outcome.HistoryId = App.Data.Add(entry, picture.ThumbnailPng(360));
                App.Data.Prune(s);
            });
            Recent.Insert(0, entry);
            // Keeps the five newest, matching LoadRecent.
            if (Recent.Count > 5) Recent.RemoveAt(5);
        }
        Changed?.Invoke();

        // A recognition problem takes precedence, and at most one of the error toast, the result
        // window and the result toast is shown.
        if (result.Problem is not null) Ui.Toast.Say("Glean could not read that", result.Problem);
        else if (s.AlwaysOpenResult) Ui.ResultWindow.Open(outcome);
        else if (s.ShowToast) Ui.Toast.Show(outcome, copied);
        return outcome;
    }

    public static bool Keeps(Core.Settings s, Core.WinInfo? source)
    {
        // A negative KeepDays or a paused history stores nothing.
        if (s.KeepDays < 0 || s.HistoryPaused) return false;
        // A read whose window is unknown is kept, because no rule can apply to it.
        return source is null || !IsExcluded(s, source.Exe, source.App, source.Title);
    }

    /// <summary>A rule ending in .exe matches the program; any other rule matches the window title or the app name.</summary>
    public static bool IsExcluded(Core.Settings s, string exe, string app, string title)
    {
        // A rule ending in ".exe" must equal the program name, ignoring case: "notepad.exe"
        // matches "NOTEPAD.EXE" but never a title. Other rules match anywhere in the title or app
        // name: "Bank" matches "My Bank - Browser". Blank rules are skipped.
        foreach (var raw in s.Excluded)
        {
            var rule = raw.Trim();
            if (rule.Length == 0) continue;
            if (rule.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { if (exe.Equals(rule, StringComparison.OrdinalIgnoreCase)) return true; }
            else if (title.Contains(rule, StringComparison.OrdinalIgnoreCase) ||
                app.Contains(rule, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static Core.Entry ToEntry(Outcome o)
    {
        // Clamped to 1 to avoid dividing by zero. A word at x 150 in a 300-pixel picture is stored
        // as 0.5, and FromHistory turns that into 75 on a thumbnail 150 pixels wide.
        var w = Math.Max(1, (double)o.Image.PixelWidth);
        var h = Math.Max(1, (double)o.Image.PixelHeight);
        return new Core.Entry
        {
            Timestamp = o.Ts,
            Text = o.Text,
            App = o.App,
            Exe = o.Exe,
            Mode = o.Mode,
            Engine = o.Result.Engine,
            Language = o.Result.LanguageName,
            Layout = (int)o.Result.Layout,
            Codes = o.Result.Codes,
            // positions as fractions of the picture, so they survive the picture being shrunk
            Words = [.. o.Result.Words.Where(x => x.Start >= 0)
                .Select(x => new Core.SavedWord { X = x.Source.X / w, Y = x.Source.Y / h,
                    W = x.Source.W / w, H = x.Source.H / h, Size = x.Start, Line = x.Length, IsLowConfidence = x.Low })],
        };
    }

    /// <summary>A hit in the history, opened on its own rather than over a fresh read.</summary>
    public static Outcome FromHistory(Core.Entry e)
    {
        BitmapSource img;
        // A missing thumbnail becomes a 1x1 blank image, so Image is never null.
        var png = App.Data.Thumbnail(e.Id);
        if (png is not null)
        {
            using var ms = new MemoryStream(png);
            // OnLoad decodes the whole stream before the using disposes it, and Freeze lets the
            // image be used from other threads.
            img = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            img.Freeze();
        }
        else img = BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[4], 4);
        // Stored fractions are scaled back to the thumbnail's own size.
        var w = img.PixelWidth;
        var h = img.PixelHeight;
        // Words whose range falls outside the stored text are dropped, so Substring cannot throw.
        var result = new Ocr.Recognition
        {
            Text = e.Text,
            Engine = e.Engine,
            LanguageName = e.Language,
            Layout = (Ocr.LayoutMode)e.Layout,
            Codes = e.Codes,
            Words = [.. e.Words.Where(x => x.Size >= 0 && x.Size + x.Line <= e.Text.Length)
                .Select(x => new Ocr.Word
                {
                    Text = e.Text.Substring(x.Size, x.Line),
                    Source = new Ocr.Box(x.X * w, x.Y * h, x.W * w, x.H * h),
                    Start = x.Size,
                    Length = x.Line,
                    Low = x.IsLowConfidence,
                })],
        };
        return new Outcome
        {
            Image = img,
            Result = result,
            App = e.App,
            Exe = e.Exe,
            Mode = e.Mode,
            Ts = e.Timestamp,
            HistoryId = e.Id,
        };
    }
}
/// <summary>
/// Writes text to the Windows clipboard in the Unicode text format.
/// </summary>
public static class Pasteboard
{
    private const uint GMemMoveable = 2;
    private const uint CfUnicodeText = 13;

    // Puts text on the clipboard, waiting out the moments when another program holds it open.
    public static bool Copy(string text)
    {
        // Line endings become CRLF: both "a\r\nb" and "a\nb" give "a\r\nb", and a lone "\r" is
        // dropped.
        text = text.Replace("\r", "").Replace("\n", "\r\n");
        var owner = App.Keys?.Handle ?? 0;
        // Up to 60 tries, 10 ms apart, or about 0.6 s while another program holds the clipboard.
        for (var i = 0; i < 60; i++)
        {
            if (!OpenClipboard(owner)) { Thread.Sleep(10); continue; }
            try
            {
                // Emptying the clipboard makes the owner window its owner before the new data is
                // set.
                EmptyClipboard();
                // The terminating null is included and each UTF-16 char takes two bytes, so "hi"
                // needs 3 chars or 6 bytes.
                var chars = (text + "\0").ToCharArray();
                var bytes = (nuint)(chars.Length * 2);
                var mem = GlobalAlloc(GMemMoveable, bytes);
                // Returning from inside the try still closes the clipboard in the finally.
                if (mem == 0) return false;
                var target = GlobalLock(mem);
                Marshal.Copy(chars, 0, target, chars.Length);
                GlobalUnlock(mem);
                // Once SetClipboardData succeeds the system owns the memory, so it is freed only
                // when that call fails.
                if (SetClipboardData(CfUnicodeText, mem) != 0) return true;
                GlobalFree(mem);
                return false;
            }
            finally { CloseClipboard(); }
        }
        Core.Log.Write("The clipboard was busy; nothing was copied.");
        return false;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool CloseClipboard();
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint format, nint memory);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);
}
