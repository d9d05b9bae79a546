/*
 * Lists the recent grabs with thumbnails, or the stored grabs matching a search without them, and
 * lets each one be opened, deleted or exported. Every change to the search box calls Refresh,
 * which rebuilds all the rows. Deleting one grab or all of them updates Grabs' recent list and
 * then raises Grabs.Changed, so other views follow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Glean.Core;

namespace Glean.Ui;

/// <summary>The history: the recent grabs with their pictures, or every grab that matches a search.</summary>
public sealed class HistoryPage : PageBase
{
    public override string Title => "History";

    readonly TextBox _search = Kit.Input(320, "");
    readonly StackPanel _rows = new();
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);

    public HistoryPage()
    {
        var export = Kit.Ghost("Export as text…");
        // A cancelled export leaves the note empty rather than null.
        export.Click += (_, _) => _note.Text = Export() ?? "";
        _search.TextChanged += (_, _) => Refresh();
        Content = Kit.Stack(14,
            Kit.Inline(10, Kit.T("Search", 13, Kit.Dim, false, false), _search, export),
            _note, _rows);
    }

    public override void Refresh()
    {
        var search = _search.Text.Trim();
        // A blank or whitespace-only search shows the in-memory recent list; any other text is
        // looked up in the database.
        var entries = search.Length == 0 ? Grabs.Recent : App.Data.List(search, 200);
        _rows.Children.Clear();
        if (entries.Count == 0)
            _rows.Children.Add(Kit.T(search.Length == 0 ? "Nothing grabbed yet." : "No grab has those words.", 12.5, Kit.Faint));
        foreach (var entry in entries) _rows.Children.Add(Row(entry, search.Length == 0));
    }

    Border Row(Entry entry, bool picture)
    {
        var delete = Kit.Ghost("Delete");
        delete.Click += (_, _) =>
        {
            App.Data.Delete(entry.Id);
            // The recent list is reloaded before the change is raised, so views that rebuild on
            // Changed no longer show the deleted grab.
            Grabs.LoadRecent();
            Grabs.RaiseChanged();
        };
        var row = new DockPanel();
        DockPanel.SetDock(delete, Dock.Right);
        row.Children.Add(delete);
        // Thumbnails appear only when there is no search, and only when the database has one for
        // this grab.
        if (picture && App.Data.Thumbnail(entry.Id) is { } png)
        {
            // OnLoad decodes the PNG right away, so the image does not depend on the memory stream
            // afterwards.
            var image = new Image { Source = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad), MaxWidth = 120, MaxHeight = 70, Margin = new(0, 0, 14, 0) };
            DockPanel.SetDock(image, Dock.Left);
            row.Children.Add(image);
        }
        row.Children.Add(Kit.Stack(4, Kit.T(Fmt.FirstLine(entry.Text), 13.5, Kit.Fg, wrap: false),
            Kit.T(string.Join("   ·   ", new[] { entry.App, Fmt.When(entry.Timestamp) }.Where(p => p.Length > 0)), 12, Kit.Dim)));
        var card = Kit.Card(row);
        card.Margin = new(0, 0, 0, 8);
        card.Cursor = Cursors.Hand;
        card.MouseLeftButtonUp += (_, _) => ResultWindow.Open(Grabs.FromHistory(entry));
        return card;
    }

    /// <summary>The whole history into a text file the user picks. What to say after, or null when cancelled.</summary>
    public static string? Export()
    {
        // The suggested file name carries today's date.
        var file = Kit.AskTextFile($"Glean history {DateTime.Now:yyyy-MM-dd}.txt");
        // The count comes from ExportText: 1 gives "1 grab was exported." and 12 gives "12 grabs
        // were exported."
        return file is null ? null : Fmt.Count(App.Data.ExportText(file), "grab was", "grabs were") + " exported.";
    }

    /// <summary>Erases every grab once the user agrees. What to say after, or null when they did not.</summary>
    public static string? DeleteAll(DependencyObject from)
    {
        var count = App.Data.Count();
        // The dialog is owned by the window that holds the caller. Any answer but OK, including
        // closing the dialog, leaves the history untouched.
        if (System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(from),
                $"Delete all {count:N0} grabs in the history, with their pictures?\n\n"
                + "This cannot be undone.",
                "Glean", System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
            return null;
        App.Data.DeleteAllHistory();
        Grabs.Forget();
        Grabs.RaiseChanged();
        return "The history is empty: every grab and every picture was removed.";
    }
}
