/*
 * Builds the licence screen in code and keeps it in step with Licensing.Status: Render sets texts,
 * colours and which panels show, and runs at construction, on every Licensing.Changed event, and
 * each time the page is shown. Every button action runs through Busy, which allows one async
 * action at a time and turns unexpected exceptions into a logged error note. Activate, Check and
 * Deactivate call Licensing.Client and then pass the resulting status to Licensing.Set.
 * CheckUpdate stores any update it finds in Licensing.PendingUpdate, where ShowPendingUpdate and
 * Install read it later.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Glean.Core;
using Mint.Client;

namespace Glean.Ui;

/// <summary>
/// Licence management: the status, activating a key, checking in, releasing this PC and buying
/// one, plus checking for and installing updates. Buying and managing are plain links opened in the browser.
/// </summary>
public sealed class LicencePage : PageBase
{
    readonly TextBlock _state;
    readonly TextBlock _message;
    readonly TextBlock _detail;
    readonly TextBlock _note;
    readonly TextBox _key;
    readonly Button _activate;
    readonly Button _buy;
    readonly Button _check;
    readonly Button _deactivate;
    readonly Button _manage;
    readonly StackPanel _keyPanel;
    readonly StackPanel _ownerPanel;
    readonly StackPanel _history;
    readonly TextBlock _updateText;
    readonly Button _updateCheck;
    readonly Button _install;
    /// <summary>
    /// Set and cleared only by Busy. Handlers and their await continuations run on the WPF UI
    /// thread, so a plain bool is enough to stop a double click or a repeated Enter from starting a
    /// second action.
    /// </summary>
    bool _busy;

    public override string Title => "Licence";

    /// <summary>
    /// The right margin of 10 keeps buttons in a row apart; the key box gets the same margin
    /// further down.
    /// </summary>
    static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Each FrameworkElement child is centred vertically so the text box and buttons in one row
    /// line up.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            sp.Children.Add(k);
        }
        return sp;
    }

    public LicencePage()
    {
        _state = Kit.T("", 24, bold: true);
        _message = Kit.T("", 13.5, wrap: true);
        _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _note = Kit.T("", 12.5, Kit.Dim, wrap: true);

        // Upper casing changes what is typed into the box; Activate only trims the text before
        // sending it.
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
        _activate = Btn("Activate");
        _buy = Btn("Buy a licence");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");
        _updateText = Kit.T("", 13, wrap: true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        _key.Margin = new Thickness(0, 0, 10, 0);

        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));
        // After the trial the history is still the user's: the same export and delete as the History and Settings pages.
        var export = Btn("Export as text…");
        var wipe = Btn("Delete everything");
        // Export and DeleteAll return a message or null. The ?? "" turns null into an empty note,
        // and Say hides the note when it is empty.
        export.Click += (_, _) => Say(HistoryPage.Export() ?? "");
        wipe.Click += (_, _) => Say(HistoryPage.DeleteAll(this) ?? "");
        _history = Kit.Stack(10, Kit.T("Your history is kept on this PC.", 13, Kit.Dim, wrap: true), Line(export, wipe));

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box activates as well. If an activation is already running, Busy drops
        // the second request.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        // Plain words so people know the difference before buying.
        var features = new Table(
            ("", 2.2, false),
            ("After the trial", 0.8, false),
            ("Licensed", 0.8, false));
        // Colours by cell: column 2 ("Licensed") is always Good and column 0 uses the normal
        // foreground. Column 1 is Dim except in row 4, the export and delete row. For example, row
        // 4, column 1 ("Yes") is Good, while row 0, column 1 ("No") is Dim.
        features.SetRows(
            [
                [ "Grabbing text from the screen: region, active window, repeat, table", "No", "Yes" ],
                [ "The result window, QR codes and barcodes", "No", "Yes" ],
                [ "Text from picture files and PDFs", "No", "Yes" ],
                [ "History and search", "No", "Yes" ],
                [ "Exporting your history as text, and deleting it", "Yes", "Yes" ],
            ],
            (r, c) => c switch { 2 => Kit.Good, 0 => Kit.Fg, _ => r == 4 ? Kit.Good : Kit.Dim },
            "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _history, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                features,
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. "
                    + "The version you have keeps working after that. After the trial Glean shows only a screen "
                    + "for entering a key, and its shortcuts are switched off. Your history is kept, and from that "
                    + "screen it can still be exported as text or deleted.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // ShowPendingUpdate overwrites this text whenever an update is pending.
        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;
        // Status changes made anywhere else also repaint this page.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        // Licensed shows Good. Any other state that can still run, such as a trial, shows Accent,
        // and a state that cannot run shows Watch.
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good : (s.CanRun ? Kit.Accent : Kit.Watch);
        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything works during the trial. After it ends, Glean stops working until a licence key is entered; your history is kept, and you can still export or delete it.",
            LicenceState.TrialExpired => "The trial has ended. Enter a licence key to carry on.",
            _ => s.Message,
        };

        var detail = new List<string>();
        if (s.Licence is { } lic)
        {
            detail.Add($"Covers versions released until {lic.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means there is no limit on offline use.
            detail.Add(lic.OfflineUntil is { } until
                ? $"Works without reaching the licence server until {until.ToLocalTime():d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) detail.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", detail);
        _detail.Visibility = detail.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Whether a licence object is present decides between the key entry panel and the owner
        // buttons. The history panel appears only when the app cannot run.
        var keyOnThisPc = s.Licence is not null;
        _keyPanel.Visibility = keyOnThisPc ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = keyOnThisPc ? Visibility.Visible : Visibility.Collapsed;
        _history.Visibility = s.CanRun ? Visibility.Collapsed : Visibility.Visible;
        // The note's visibility follows its current text, so repainting never shows an empty note.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        // A problem is shown in the Bad colour and any other note in Good.
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Opens a link in the default browser.</summary>
    static void Open(string url)
    {
        // UseShellExecute must be true for a URL to be handed to the shell, which opens it in the
        // default browser. The returned Process may be null. A failure is only logged and the user
        // sees nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Core.Log.Write("Open link: " + ex.Message); }
    }

    async Task Busy(Func<Task> action)
    {
        // A request made while another action runs is ignored, not queued.
        if (_busy) return;
        _busy = true;
        // This catches whatever the action itself does not handle. The update actions handle their
        // own expected errors.
        try { await action(); }
        catch (Exception ex) { Core.Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message, problem: true); }
        finally { _busy = false; }
    }

    Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty key stops here, before any server call.
        if (key == "") { Say("Enter your licence key first.", problem: true); return; }
        // Clears the note left by an earlier action.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key is cleared only on success, so a mistyped key stays in the box for correction.
        if (result.Success) _key.Clear();
        // The status is applied on failure too, because a failed result still carries a status.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        // Any outcome other than these three leaves the note unchanged.
        switch (result.Outcome)
        {
            case CheckOutcome.Checked: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", problem: true); break;
            case CheckOutcome.Rejected: Say(result.Status.Message, problem: true); break;
        }
    });

    Task Deactivate() => Busy(async () =>
    {
        // Cancelling returns before anything reaches the server. The ! assumes the page is hosted
        // in a window.
        if (MessageBox.Show(Window.GetWindow(this)!,
            "Deactivate this PC so the licence can be used on another one?", "Glean",
            MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        var released = await Licensing.Client.DeactivateAsync();
        // The status from Reload goes back through Set, the same path Activate and Check use to
        // apply a new status.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(released ? "This PC is deactivated. The licence can now be used on another PC."
                     : "The licence server could not be reached, so this PC is still activated.", problem: !released);
    });

    /// <summary>
    /// Shows a pending update, with its size and notes, and offers to install it.
    /// </summary>
    void ShowPendingUpdate()
    {
        var update = Licensing.PendingUpdate;
        if (update is null) return;
        // Size is in bytes, divided by 1,048,576 per MB; for example, 15,728,640 bytes shows as
        // "15.0 MB". TrimEnd removes the trailing newline when Notes is empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1_048_576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    Task CheckUpdate() => Busy(async () =>
    {
        // The old pending update and the install button are cleared first, so a failed check
        // leaves nothing stale to install.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var b = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = b.Update;
            if (b.Update is not null) { ShowPendingUpdate(); return; }
            // When no installable update comes back, Entitled tells apart "already latest" from
            // "newer version exists but the update period has ended".
            _updateText.Text = b.Entitled
                ? $"You have the latest version ({Licensing.Version})."
                : $"Version {b.LatestVersion} is out, but your licence's update period has ended. "
                  + $"Renew at {b.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    Task Install() => Busy(async () =>
    {
        // Install uses only the update stored by the last successful check.
        var update = Licensing.PendingUpdate;
        if (update is null) return;
        try
        {
            // The Progress object is created on the UI thread, so its callback updates the text
            // there. p is a fraction; for example, 0.42 shows as 42%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            // The installer runs with silent, no message box and no restart switches, and the app
            // then quits through QuitForUpdate.
            Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
