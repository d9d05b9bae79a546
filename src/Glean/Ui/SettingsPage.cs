/*
 * Builds the settings page again each time it is shown. Every control saves through Change, which
 * loads the settings, applies one edit and saves at once. The shortcut rows come from BuildKeys,
 * which redraws itself whenever a capture starts or ends and uses _capturing to choose the one
 * button that listens for keys. History retention joins a set of pills to a days box, and
 * ApplyKeepDays saves the number, prunes old grabs and reloads the recent ones.
 */
using System.Windows.Controls;
using Glean.Core;

namespace Glean.Ui;

/// <summary>
/// Everything else.
///
/// Each change is read from disk and saved there at once. Other parts of the
/// program read the same settings, and saving everything a page happens to be
/// holding in memory could put back a value chosen elsewhere in the meantime.
/// So every change is read again first, then saved.
///
/// An erased shortcut is saved as an empty choice.
/// </summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    readonly StackPanel _keys = new();
    /// <summary>
    /// Reused by every Build and given its text from the settings each time, so unsaved edits are
    /// lost when the page is shown again.
    /// </summary>
    readonly TextBox _excluded = new() { AcceptsReturn = true, TextAlignment = System.Windows.TextAlignment.Left, Height = 150, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, TextWrapping = System.Windows.TextWrapping.NoWrap };
    /// <summary>
    /// Not readonly because Build makes a new box each time; the LostFocus and KeyDown handlers
    /// below then attach to a fresh box instead of piling up on an old one.
    /// </summary>
    TextBox _days = Kit.Input(70, "");
    readonly TextBlock _historyNote = Kit.T("", 12.5, Kit.Good);
    readonly StackPanel _body = new();

    public SettingsPage() => Content = _body;

    public override void Shown() => Build();

    /// <summary>
    /// Each call saves only what its own delegate changes. The start-up box sets two fields in a
    /// single call.
    /// </summary>
    static void Change(System.Action<Settings> change)
    {
        var s = App.Data.LoadSettings();
        change(s);
        App.Data.Save(s);
    }

    void Build()
    {
        var s = App.Data.LoadSettings();
        _body.Children.Clear();
        // Any capture left waiting when the page was last shown is dropped.
        _capturing = null;
        _days = Kit.Input(70, "");
        BuildKeys();

        var always = Kit.Check("Always open the result window after a grab", s.AlwaysOpenResult);
        always.Click += (_, _) => Change(c => c.AlwaysOpenResult = always.IsChecked == true);
        var toast = Kit.Check("Show a notice with the first line of what was copied", s.ShowToast);
        toast.Click += (_, _) => Change(c => c.ShowToast = toast.IsChecked == true);

        // A negative value maps to "Keep no history" (-1), zero to "Keep forever" (0) and a
        // positive value to days (1). With KeepDays 14 the box shows 14; with 0 it shows 30 and is
        // disabled.
        var keep = s.KeepDays < 0 ? -1 : s.KeepDays == 0 ? 0 : 1;
        _days.Text = (s.KeepDays > 0 ? s.KeepDays : 30).ToString();
        _days.IsEnabled = keep == 1;
        var retention = Kit.Pills(
            new[] { ("Keep forever", 0), ("Keep for a number of days", 1), ("Keep no history", -1) },
            keep, v =>
            {
                _days.IsEnabled = v == 1;
                // Choosing days saves whatever the box holds right away, which also prunes.
                if (v == 1) { ApplyKeepDays(); }
                else
                {
                    Change(c => c.KeepDays = v);
                    _historyNote.Text = v == 0
                        ? "Grabs are kept until you delete them."
                        : "Nothing new is kept. Grabs already in the history stay until you delete them.";
                }
            });
        _days.LostFocus += (_, _) => { if (_days.IsEnabled) ApplyKeepDays(); };
        _days.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter && _days.IsEnabled) ApplyKeepDays(); };
        var pause = Kit.Check("Pause history for now (grabs still go to the clipboard)", s.HistoryPaused);
        pause.Click += (_, _) => Change(c => c.HistoryPaused = pause.IsChecked == true);

        // Lines are joined with NewLine but split on '\n'. TrimEntries removes the '\r' of a CRLF,
        // and blank lines are dropped.
        _excluded.Text = string.Join(Environment.NewLine, s.Excluded);
        var saveExcluded = Kit.Ghost("Save the list");
        saveExcluded.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        saveExcluded.Click += (_, _) =>
        {
            // Duplicates are compared without case, so "Notepad.exe" and "notepad.exe" keep only
            // the first.
            Change(c => c.Excluded = _excluded.Text
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            _historyNote.Text = "The list was saved.";
        };
        var wipe = Kit.Ghost("Delete everything");
        wipe.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // When DeleteAll returns null, the note keeps its current text.
        wipe.Click += (_, _) => _historyNote.Text = HistoryPage.DeleteAll(this) ?? _historyNote.Text;

        // Any saved theme other than "light" or "dark" shows as Follow Windows.
        var theme = Kit.Pills(
            new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) },
            s.Theme == "light" ? 1 : s.Theme == "dark" ? 2 : 0,
            v =>
            {
                Change(c => c.Theme = v == 1 ? "light" : v == 2 ? "dark" : "system");
                // The theme is read back from disk before being applied. When App.ThemeForced is
                // set, the choice is only saved.
                if (!App.ThemeForced) Kit.ApplyTheme(App.Data.LoadSettings().Theme);
            });
        var startup = Kit.Check("Start Glean when I sign in to Windows (in the notification area)",
                                s.StartWithWindows);
        startup.Click += (_, _) =>
        {
            // StartupChosen is set on every click, whichever way the box ends up.
            Change(c => { c.StartWithWindows = startup.IsChecked == true; c.StartupChosen = true; });
            App.SetAutostart(startup.IsChecked == true);
        };

        _body.Children.Add(Kit.Stack(14,
            Kit.Titled("Shortcuts", Kit.Stack(10, _keys,
                Kit.T("Click a shortcut, then press the keys you want. Backspace clears it; Esc leaves it as it was.",
                      12, Kit.Faint))),
            Kit.Titled("After a grab", Kit.Stack(4, always, toast)),
            Kit.Titled("History", Kit.Stack(12,
                Kit.T("The history is stored only on this PC and is encrypted with a key " +
                      "that Windows keeps for your account (DPAPI).", 12.5, Kit.Dim),
                Kit.Inline(6, retention, _days, Kit.T("days", 12.5, Kit.Dim, false, false)),
                pause,
                Kit.Caption("Never save grabs from these apps"),
                Kit.T("One per line: a program's file name ending in .exe, or words that appear in a " +
                      "window's title (for a bank's website in a browser, say). Grabs from them still go " +
                      "to the clipboard.", 12.5, Kit.Dim),
                _excluded, saveExcluded, wipe, _historyNote)),
            Kit.Titled("Appearance and start-up", Kit.Stack(12, theme, startup))));
    }

    void ApplyKeepDays()
    {
        // Text that is not a number, or is below 1, becomes 30, and the value is capped at 3650.
        // "0" gives 30, " 7 " gives 7 and "5000" gives 3650.
        if (!int.TryParse(_days.Text.Trim(), out var n) || n < 1) n = 30;
        n = System.Math.Min(n, 3650);
        Change(c => c.KeepDays = n);
        // Prune runs against the settings just saved; the recent list is then reloaded and Changed
        // is raised so views of Grabs drop the removed grabs.
        var removed = App.Data.Prune(App.Data.LoadSettings());
        Grabs.LoadRecent();
        Grabs.RaiseChanged();
        // With n = 7 and nothing removed the note reads "Grabs are kept for 7 days."; when grabs
        // were removed, the phrase from Fmt.Count is added after a semicolon.
        _historyNote.Text = $"Grabs are kept for {n} days"
            + (removed > 0 ? "; " + Fmt.Count(removed, "older grab was", "older grabs were") + " removed" : "")
            + ".";
    }

    /// <summary>
    /// Which shortcut is taking a new binding. One at a time: a second click
    /// while a capture is waiting is simply another capture, not a stack of
    /// half-recorded ones.
    /// </summary>
    string? _capturing;

    void BuildKeys()
    {
        var s = App.Data.LoadSettings();
        _keys.Children.Clear();
        foreach (var (id, label) in Modes.All)
        {
            var choice = s.Hotkeys[id];
            var button = Kit.Ghost(_capturing == id ? "Press the new shortcut…"
                                                    : Hotkeys.Text(choice.Mods, choice.Key));
            button.MinWidth = 190;
            // App.Keys is cleared when a capture starts; ApplyHotkeys runs again once the capture
            // ends by key or by losing focus.
            button.Click += (_, _) => { _capturing = id; App.Keys?.Clear(); BuildKeys(); };
            if (_capturing == id)
            {
                // The button is new after every rebuild, so it can only take focus once it is
                // loaded.
                button.Loaded += (_, _) => button.Focus();
                button.PreviewKeyDown += (_, e) =>
                {
                    // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
                    var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
                    // Modifier on its own (shift, ctrl, alt or the Windows key) does nothing here.
                    if (key is System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
                            or System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
                            or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
                            or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)
                        return;
                    // The key is marked handled so Backspace, Enter and the like act only on the
                    // shortcut.
                    e.Handled = true;
                    // Escape saves nothing but still ends the capture below.
                    if (key is not System.Windows.Input.Key.Escape)
                    {
                        // The Windows keys are checked separately and add 8 to the modifier value.
                        var mods = Hotkeys.Mods(System.Windows.Input.Keyboard.Modifiers)
                                   | (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LWin)
                                       || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RWin) ? 8 : 0);
                        bool erase = key is System.Windows.Input.Key.Back or System.Windows.Input.Key.Delete;
                        // This return leaves _capturing set, so the capture keeps waiting. "A"
                        // alone is ignored, F5 alone is accepted, and Ctrl+A is accepted.
                        if (!erase && mods == 0 && (key < System.Windows.Input.Key.F1 || key > System.Windows.Input.Key.F24))
                            return; // a key on its own cannot be a shortcut
                        // Backspace or Delete stores an empty choice; any other key is stored as
                        // its virtual-key code with the modifiers.
                        Change(c => c.Hotkeys[id] = erase ? new HotkeyChoice()
                                    : new HotkeyChoice(mods, System.Windows.Input.KeyInterop.VirtualKeyFromKey(key)));
                    }
                    _capturing = null;
                    App.ApplyHotkeys();
                    BuildKeys();
                };
                // A click on another shortcut has already moved _capturing to that id, so this
                // returns and does not end the new capture.
                button.LostFocus += (_, _) =>
                {
                    if (_capturing != id) return;
                    _capturing = null;
                    App.ApplyHotkeys();
                    BuildKeys();
                };
            }
            var row = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(button, System.Windows.Controls.Dock.Right);
            row.Children.Add(button);
            // While any capture is waiting, no row shows the refused warning.
            var refused = (App.Keys?.Refused.Contains(id) ?? false) && _capturing == null;
            row.Children.Add(Kit.Inline(10, Kit.T(label, 13, null, false, false),
                Kit.T(refused ? "Windows or another program already uses this shortcut; choose another" : "",
                      12, Kit.Watch, false, false)));
            _keys.Children.Add(row);
        }
    }
}
