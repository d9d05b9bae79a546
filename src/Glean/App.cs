using System.Windows;
using System.Windows.Threading;
using Glean.Core;
using Glean.Ocr;
using Glean.Ui;
using Forms = System.Windows.Forms;

namespace Glean;

/// <summary>
/// Glean's start: the database, the theme, the shortcuts and the tray icon, then the main window unless it
/// was started with --tray. Closing the window leaves Glean in the notification area.
/// </summary>
public sealed class App : Application
{
    public static Db Data { get; private set; } = null!;
    public static Hotkeys? Keys { get; private set; }

    /// <summary>True when started with --theme light|dark, which then wins over the setting.</summary>
    public static bool ThemeForced { get; private set; }

    static Forms.NotifyIcon? _tray;
    static MainWindow? _main;

    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += (_, _) => app.Start(args);
        app.Run();
    }

    void Start(string[] args)
    {
        Data = new Db();
        var theme = Array.IndexOf(args, "--theme") is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        ThemeForced = theme is "light" or "dark";
        Kit.ApplyTheme(ThemeForced ? theme! : Data.LoadSettings().Theme);
        Keys = new Hotkeys();
        ApplyHotkeys();
        _tray = Tray();
        Grabs.LoadRecent();
        _ = Recognizer.WarmUp();
        var idle = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        idle.Tick += (_, _) => TesseractEngine.ReleaseIfIdle();
        idle.Start();
        Licensing.Changed += () => Dispatcher.BeginInvoke(ApplyHotkeys);
        if (!args.Contains("--tray")) ShowMain(null);
    }

    /// <summary>True while the trial or a licence runs; else it says so, shows the Licence page, and is false.</summary>
    public static bool Allowed(string what)
    {
        if (Licensing.Full) return true;
        Toast.Say("The trial has ended", $"Enter a licence key to carry on with {what}.");
        ShowMain("Licence");
        return false;
    }

    /// <summary>The saved shortcuts while the trial or a licence runs; none after.</summary>
    public static void ApplyHotkeys()
    {
        if (Keys is null) return;
        if (Licensing.Full) Keys.Register(Data.LoadSettings().Hotkeys);
        else Keys.Clear();
    }

    /// <summary>Starts Glean in the notification area when the user signs in, or stops doing so.</summary>
    public static void SetAutostart(bool on)
    {
        using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (on) run.SetValue("Glean", $"\"{Environment.ProcessPath}\" --tray");
        else run.DeleteValue("Glean", false);
    }

    /// <summary>Leaves at once, for an installer that is about to replace Glean.</summary>
    public static void QuitForUpdate()
    {
        if (_tray is not null) _tray.Visible = false;
        _tray?.Dispose();
        Data.Dispose();
        Current.Shutdown();
    }

    /// <summary>The main window, on the page with that title, or on the first one.</summary>
    public static void ShowMain(string? page)
    {
        _main ??= new MainWindow();
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
        _main.Open(page);
    }

    static Forms.NotifyIcon Tray()
    {
        using var icon = GetResourceStream(new Uri("pack://application:,,,/Assets/glean.ico")).Stream;
        var tray = new Forms.NotifyIcon { Icon = new System.Drawing.Icon(icon), Text = "Glean", Visible = true, ContextMenuStrip = new() };
        tray.DoubleClick += (_, _) => ShowMain(null);
        tray.ContextMenuStrip.Opening += (_, _) => Menu(tray.ContextMenuStrip);
        Menu(tray.ContextMenuStrip);
        return tray;
    }

    /// <summary>Built again each time it opens, so it shows the shortcuts and the language as they are now.</summary>
    static void Menu(Forms.ContextMenuStrip menu)
    {
        var s = Data.LoadSettings();
        menu.Items.Clear();
        foreach (var (id, name) in Modes.All)
        {
            var item = new Forms.ToolStripMenuItem(name) { ShortcutKeyDisplayString = Hotkeys.Text(s.Hotkeys[id].Mods, s.Hotkeys[id].Key) };
            // The grab waits for the menu to be gone, or the menu would be in the picture.
            item.Click += async (_, _) => { await Task.Delay(250); await Grabs.Run(id); };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Forms.ToolStripSeparator());

        var languages = new Forms.ToolStripMenuItem("Language");
        var available = Languages.Available();
        var chosen = available.Any(l => l.Id == s.Language) ? s.Language : Languages.Auto;
        foreach (var (name, id) in available.Select(l => (l.Name, l.Id)).Prepend(("Automatic", Languages.Auto)))
            languages.DropDownItems.Add(new Forms.ToolStripMenuItem(name, null, (_, _) =>
            {
                var fresh = Data.LoadSettings();
                fresh.Language = id;
                Data.Save(fresh);
            }) { Checked = id == chosen });
        menu.Items.Add(languages);

        menu.Items.Add(new Forms.ToolStripMenuItem("Open the last result", null, (_, _) =>
        {
            if (Grabs.Last is { } last) ResultWindow.Open(last);
        }) { Enabled = Grabs.Last is not null });
        menu.Items.Add("Read files…", null, (_, _) => ShowMain("Files"));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(new Forms.ToolStripMenuItem("Open Glean", null, (_, _) => ShowMain(null)) { Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold) });
        menu.Items.Add("Quit", null, (_, _) => QuitForUpdate());
    }
}
