using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Glean.Core;

namespace Glean.Ui;

/// <summary>Glean's own window: a list of pages beside the one shown. After the trial, only the Licence page.</summary>
public sealed class MainWindow : Window
{
    readonly List<PageBase> _all = [new HistoryPage(), new FilesPage(), new LanguagesPage(), new SettingsPage(), new LicencePage()];
    readonly ListBox _nav = new() { Width = 170, BorderThickness = new(0), Background = Kit.Bg, Padding = new(8, 14, 8, 8) };
    readonly ContentControl _shown = new();

    public MainWindow()
    {
        Title = "Glean";
        Width = 1000; Height = 720; MinWidth = 760; MinHeight = 480;
        Background = Kit.Bg;
        Foreground = Kit.Fg;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        SourceInitialized += (_, _) => TitleBar(this);
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/glean.ico")); }
        catch { }

        _nav.SelectionChanged += (_, _) => { if (_nav.SelectedItem is ListBoxItem { Tag: PageBase page }) Show(page); };
        Grabs.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            foreach (var page in _all) page.Invalidate();
            if (_shown.Tag is PageBase shown) shown.Catch();
        });
        Licensing.Changed += () => Dispatcher.BeginInvoke(() => Open(null));
        // Closing only hides it: Glean stays in the notification area.
        Closing += (_, e) => { e.Cancel = true; Hide(); };

        var root = new DockPanel();
        DockPanel.SetDock(_nav, Dock.Left);
        root.Children.Add(_nav);
        root.Children.Add(_shown);
        Content = root;
        Build();
    }

    /// <summary>The pages the licence allows in the navigation list.</summary>
    void Build()
    {
        _nav.Items.Clear();
        foreach (var page in Licensing.Full ? _all : _all.Where(p => p is LicencePage))
            _nav.Items.Add(new ListBoxItem { Content = page.Title, Tag = page, Foreground = Kit.Fg, Padding = new(10, 7, 10, 7), FontSize = 14 });
    }

    /// <summary>Shows the page with that title, else the one shown, else the first allowed page.</summary>
    public void Open(string? title)
    {
        title ??= (_shown.Tag as PageBase)?.Title;
        Build();
        var items = _nav.Items.Cast<ListBoxItem>().ToList();
        _nav.SelectedItem = items.FirstOrDefault(i => ((PageBase)i.Tag).Title == title) ?? items[0];
    }

    void Show(PageBase page)
    {
        if (page.Parent is Border old) old.Child = null;
        var body = new Border { Child = page, Padding = new(24, 20, 24, 24) };
        _shown.Content = page.Fills ? body : new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _shown.Tag = page;
        page.Shown();
        page.Catch();
    }

    /// <summary>A dark title bar while the theme is dark.</summary>
    public static void TitleBar(Window window)
    {
        var dark = Kit.Bg.Color.R < 128 ? 1 : 0;
        Native.DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
    }
}
