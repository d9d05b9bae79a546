/*
 * Builds the page that sets the grab language, lists the languages Windows can read, and adds or
 * removes the second engine's language files. Refresh draws four panels again from the saved
 * settings, Languages.Available and the offers not yet installed. Each handler either saves the
 * setting straight away or ends by calling Refresh, so the page shows what is on disk rather than
 * tracking changes itself. Add and Remove report through Say on _note, and _busy lets only one
 * download run at a time.
 */
using System.Windows.Controls;
using Glean.Ocr;

namespace Glean.Ui;

/// <summary>
/// Languages. Two engines need two different things, and the page says
/// which is which: a language Windows itself can read by using what
/// Windows already has, and another engine, built into Glean, that gets its
/// data only when this page asks it to.
/// </summary>
public sealed class LanguagesPage : PageBase
{
    public override string Title => "Languages";

    readonly StackPanel _default = new();
    readonly StackPanel _windows = new();
    readonly StackPanel _installed = new();
    readonly StackPanel _offers = new();
    /// <summary>
    /// Refresh never clears this line, so a message from Add or Remove stays visible after the
    /// redraw that follows it.
    /// </summary>
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
    /// <summary>
    /// Only true while a download is being awaited; a second Add click in that time returns at
    /// once.
    /// </summary>
    bool _busy;

    public LanguagesPage()
    {
        var open = Kit.Ghost("Open Windows language settings");
        open.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        open.Click += (_, _) => Kit.Open("ms-settings:regionlanguage");

        Content = Kit.Stack(14,
            Kit.Titled("Language used for a grab", Kit.Stack(10,
                _default,
                Kit.T("Automatic uses the language Windows picks from your own language list. " +
                      "Choose a language here, in the tray menu, or on the overlay " +
                      "(key L) when you know what you are reading.",
                      12.5, Kit.Dim))),

            Kit.Titled("Built into Windows", Kit.Stack(10,
                _windows,
                Kit.T("The recogniser that comes with Windows reads the languages whose " +
                      "Windows language pack includes text recognition. To add one, add the " +
                      "language in Windows' own settings and tick its optical character recognition " +
                      "feature. Glean does not install or change Windows languages itself.",
                      12.5, Kit.Dim),
                open)),

            Kit.Titled("Second engine: more languages", Kit.Stack(10,
                Kit.T("For languages Windows does not read, Glean has a second recogniser " +
                      "(Tesseract) built in. It also runs entirely on this PC. A language's data file is " +
                      "downloaded from the Tesseract project only when you press Add for it; nothing " +
                      "is fetched otherwise.",
                      12.5, Kit.Dim),
                _installed, _note,
                Kit.Caption("Add a language"), _offers)));
    }

    public override void Shown() => Refresh();

    public override void Refresh()
    {
        var s = App.Data.LoadSettings();
        var all = Languages.Available();

        _default.Children.Clear();
        // Automatic comes first and stores "auto". If the saved language is no longer in the list,
        // for example after its file was removed, the choice shows Automatic, but the setting
        // stays as it was until the user picks something.
        var choices = new List<(string, string)> { ("Automatic", "auto") };
        choices.AddRange(all.Select(l => (l.Name, l.Id)));
        _default.Children.Add(Kit.Choice(choices,
            choices.Any(o => o.Item2 == s.Language) ? s.Language : "auto",
            v =>
            {
                // Settings are loaded again here instead of reusing s, so a value saved elsewhere
                // after the page was drawn is not written over.
                var fresh = App.Data.LoadSettings();
                fresh.Language = v;
                App.Data.Save(fresh);
            }));

        _windows.Children.Clear();
        // Only an exact engine name of "Windows" or "Tesseract" puts a language in one of the two
        // lists; a language from any other engine still appears in the choice above.
        var built = all.Where(l => l.Engine == "Windows").ToList();
        if (built.Count == 0)
            _windows.Children.Add(Kit.T(
                "Windows has no language with text recognition installed on this PC.",
                13, Kit.Watch));
        foreach (var lang in built)
            _windows.Children.Add(Kit.Inline(8, Kit.Dot(Kit.Good), Kit.T(lang.Name, 13, null, false, false)));

        _installed.Children.Clear();
        foreach (var lang in all.Where(l => l.Engine == "Tesseract"))
        {
            var remove = Kit.Ghost("Remove");
            // Remove takes the id without its first five characters.
            var code = lang.Id[5..];
            // Only an IOException is caught. Refresh runs in both cases, so the row disappears
            // once the removal works and stays, with the note, when it fails.
            remove.Click += (_, _) =>
            {
                try { Languages.Remove(code); }
                catch (System.IO.IOException e)
                { Say("Could not remove it just now: " + e.Message, true); }
                Refresh();
            };
            // The docked button is added first so that the label, added last, fills the rest of
            // the row.
            var row = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(remove, System.Windows.Controls.Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(Kit.Inline(8, Kit.Dot(Kit.Good), Kit.T(lang.Name, 13, null, false, false),
                                        Kit.T("on this PC", 12, Kit.Dim, false, false)));
            _installed.Children.Add(row);
        }

        _offers.Children.Clear();
        // Offers whose code is already installed are left out, so a language moves from this list
        // to the one above after it is added.
        var have = TesseractEngine.Installed();
        foreach (var offer in Languages.Offers.Where(o => !have.Contains(o.Code)))
        {
            var add = Kit.Ghost("Add");
            add.Click += async (_, _) => await Add(offer, add);
            var row = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(add, System.Windows.Controls.Dock.Right);
            row.Children.Add(add);
            row.Children.Add(Kit.Inline(10, Kit.T(offer.Name, 13, null, false, false),
                Kit.T(offer.Tested ? "tested" : "not tested by us; may work less well", 12,
                      offer.Tested ? Kit.Good : Kit.Faint, false, false)));
            _offers.Children.Add(row);
        }
    }

    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
    }

    async System.Threading.Tasks.Task Add(Offer offer, Button button)
    {
        // Returns before the button is touched, so a refused or overlapping click shows nothing.
        if (_busy || !App.Allowed("adding a language")) return;
        _busy = true;
        try
        {
            // The button is not enabled again here. Refresh in the finally block replaces every
            // row, so after success the offer is gone, and after failure a fresh Add button
            // appears.
            button.IsEnabled = false;
            // Progress is created on the UI thread, so its reports come back there. A fraction of
            // 0.427 shows as "43%".
            var progress = new System.Progress<double>(p => button.Content = $"{p * 100:0}%");
            await Languages.Download(offer.Code, progress);
            Say(offer.Name + " was added. Choose it above, in the tray menu, or on the overlay.");
        }
        catch (System.Exception e) when (e is System.Net.Http.HttpRequestException
                                          or System.IO.IOException
                                          or System.Threading.Tasks.TaskCanceledException)
        { Say(offer.Name + " could not be downloaded: " + e.Message, true); }
        finally { _busy = false; Refresh(); }
    }
}
