/*
 * Shows one OCR grab as its picture beside an editable text, where each recognised word is a Run
 * tagged with its Word so that putting the caret in it outlines the word's box on the picture. The
 * constructor builds the layout once and then calls Fill. Fill draws the current `_o.Result` and
 * rebuilds the action, re-read and code rows. ReadAgain runs the recognizer on the kept pixels
 * with the pickers' language and layout, stores the new result on `_o`, and calls Fill again. Copy
 * and Save read the text back from the document, so the user's edits are what leave the window.
 */
using Glean.Core;
using Glean.Ocr;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Wc = System.Windows.Controls;
using Wm = System.Windows.Media;
using System.Windows.Media.Imaging;
using Wshape = System.Windows.Shapes;

namespace Glean.Ui;

/// <summary>
/// What to do with a grab once its words are known.
/// </summary>
public sealed class ResultWindow : Window
{
    /// <summary>Open a result on screen, for the user to read and act on.</summary>
    public static void Open(Outcome outcome)
    {
        // When App.Allowed refuses, no window is made; otherwise Show then Activate brings the new
        // window to the front.
        if (!App.Allowed("the result window")) return;
        var w = new ResultWindow(outcome);
        w.Show();
        w.Activate();
    }

    /// <summary>A result window that is not shown, for a test to drive.</summary>
    public static ResultWindow Make(Outcome outcome) => new(outcome);

    /// <summary>
    /// The grab being shown; ReadAgain replaces its Result, and Fill always draws from it.
    /// </summary>
    Outcome _o;
    readonly RichTextBox _text = new();
    readonly Wc.Image _image = new() { Stretch = Wm.Stretch.Fill };
    /// <summary>
    /// One canvas over the picture holds the single highlight rectangle, which ShowWordAtCaret
    /// moves and resizes rather than creating a new one per word.
    /// </summary>
    readonly Wc.Canvas _marks = new();
    readonly Wshape.Rectangle _mark = new()
    {
        Visibility = Visibility.Collapsed, RadiusX = 2, RadiusY = 2
    };
    readonly Wc.Grid _picture = new();
    readonly Wc.TextBlock _status = Kit.T("", 12, Kit.Dim);
    readonly Wc.TextBlock _note = Kit.T("", 12, Kit.Good);
    readonly Wc.StackPanel _codes = new();
    readonly Wc.WrapPanel _actions = new();
    readonly Wc.StackPanel _rerun = new();
    /// <summary>
    /// Set by the re-read pickers; each change is kept even when ReadAgain declines to run, so the
    /// next read uses it.
    /// </summary>
    string _language;
    LayoutMode _layout;
    /// <summary>
    /// True while a re-read is in flight, so overlapping ReadAgain calls return at once.
    /// </summary>
    bool _reading;

    ResultWindow(Outcome outcome)
    {
        _o = outcome;
        var settings = App.Data.LoadSettings();
        // The result's language wins only if it is non-empty and settings are not "auto": settings
        // "de" with a result in "en" gives "en", while settings "auto" stays "auto" whatever the
        // result reports.
        _language = outcome.Result.Language.Length > 0 && settings.Language != "auto"
            ? outcome.Result.Language : settings.Language;
        _layout = outcome.Result.Layout;

        Title = "Glean – result";
        // Capped by the work area less 40, so a 1024-wide work area gives a 984-wide window.
        Width = Math.Min(1180, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(720, SystemParameters.WorkArea.Height - 40);
        MinWidth = 760; MinHeight = 420;
        Background = Kit.Bg;
        FontFamily = new Wm.FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        Wm.TextOptions.SetTextFormattingMode(this, Wm.TextFormattingMode.Display);
        // The title bar is styled only once SourceInitialized fires, when the window has a native
        // handle.
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
        // A missing or unreadable icon is ignored and the window opens without one.
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/glean.ico")); }
        catch { }

        _text.Background = Kit.Panel;
        _text.Foreground = Kit.Fg;
        _text.BorderThickness = new(0);
        _text.FontSize = 14;
        _text.AcceptsTab = true;
        _text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _text.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _text.CaretBrush = Kit.Fg;
        // SelectionChanged also fires on plain caret moves, so clicks and arrow keys both update
        // the mark.
        _text.SelectionChanged += (_, _) => ShowWordAtCaret();

        _mark.Stroke = Kit.Accent;
        _mark.Fill = Kit.Alpha(Kit.Accent, 56);
        _marks.Children.Add(_mark);

        // The canvas goes in after the image so it draws on top in the same grid cell.
        _picture.Children.Add(_image);
        _picture.Children.Add(_marks);
        // DownOnly shrinks large pictures but never enlarges small ones; because the whole grid is
        // scaled, canvas coordinates stay in image pixels.
        var zoom = new Wc.Viewbox { Child = _picture, Stretch = Wm.Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly, Margin = new(12) };
        var pic = new Border { Child = zoom, Background = Kit.Panel2, CornerRadius = new(10),
            BorderBrush = Kit.Line, BorderThickness = new(1) };
        var words = new Border { Child = _text, Background = Kit.Panel, CornerRadius = new(10),
            BorderBrush = Kit.Line, BorderThickness = new(1), Padding = new(6) };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        grid.Children.Add(pic);
        Grid.SetColumn(words, 2);
        grid.Children.Add(words);

        var footer = new DockPanel { Margin = new(0, 10, 0, 0) };
        DockPanel.SetDock(_note, Dock.Right);
        footer.Children.Add(_note);
        footer.Children.Add(_status);

        var space = new DockPanel { Margin = new(18, 14, 18, 14) };
        _actions.Margin = new(0, 0, 0, 6);
        // Rows docked Top stack in this order, the footer docks to the bottom, and the grid, added
        // last, fills what remains.
        foreach (FrameworkElement row in new FrameworkElement[] { _actions, _rerun, _codes })
        {
            DockPanel.SetDock(row, Dock.Top);
            space.Children.Add(row);
        }
        DockPanel.SetDock(footer, Dock.Bottom);
        space.Children.Add(footer);
        space.Children.Add(grid);
        Content = space;
        Fill();
    }

    /// <summary>
    /// Joins the paragraphs with "\n", and Fill makes one paragraph per line, so this round-trips
    /// the text with any edits; blocks that are not Paragraphs are skipped.
    /// </summary>
    string CurrentText() => string.Join("\n", _text.Document.Blocks.OfType<Paragraph>()
        .Select(p => new TextRange(p.ContentStart, p.ContentEnd).Text));

    /// <summary>
    /// There is one note slot, and each message replaces the last one.
    /// </summary>
    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
    }

    void Fill()
    {
        var result = _o.Result;
        _image.Source = _o.Image;
        // Sizing the grid and image to the pixel size is what lets word boxes be used as canvas
        // units.
        _picture.Width = _image.Width = _o.Image.PixelWidth;
        _picture.Height = _image.Height = _o.Image.PixelHeight;
        // Stroke grows with width: 800 px gives 2, and anything at or under 600 px stays at 1.5.
        _mark.StrokeThickness = Math.Max(1.5, _o.Image.PixelWidth / 400.0);
        _mark.Visibility = Visibility.Collapsed;

        var doc = new FlowDocument
        {
            PagePadding = new(10),
            FontFamily = new Wm.FontFamily(result.Layout == LayoutMode.Lines ? "Consolas, Segoe UI" : "Segoe UI"),
            FontSize = 14,
            Foreground = Kit.Fg,
            // Paragraphs reflow to fit; the other layouts keep their lines.
            PageWidth = result.Layout == LayoutMode.Paragraphs ? double.NaN : 4000
        };
        // Only the Paragraphs layout puts space between paragraphs.
        var para = new Paragraph { Margin = new(0, 0, 0, result.Layout == LayoutMode.Paragraphs ? 8 : 0) };
        // Falls back to the grab's own text when the result has none; word offsets are checked
        // against whichever text is chosen.
        var text = result.Text.Length > 0 ? result.Text : _o.Text;
        int pos = 0;
        var tint = Kit.Alpha(Kit.Accent, 72);
        // Each "\n" in a gap closes the current paragraph and opens a new one with the same
        // margin, and empty bits add no Run, so "a\n\nb" gives paragraphs "a", "" and "b".
        void Piece(string piece)
        {
            var bits = piece.Split('\n');
            for (int b = 0; b < bits.Length; b++)
            {
                if (b > 0)
                {
                    doc.Blocks.Add(para);
                    para = new() { Margin = para.Margin };
                }
                if (bits[b].Length > 0) para.Inlines.Add(new Run(bits[b]));
            }
        }
        // Words whose span falls outside the text are dropped, and the rest are taken in start
        // order.
        foreach (var w in result.Words.Where(w => w.Start >= 0 && w.Start + w.Length <= text.Length)
                                       .OrderBy(w => w.Start))
        {
            // A word that begins inside the previous one is skipped: after a word at 5 with length
            // 4, a word at 7 is left out.
            if (w.Start < pos) continue;
            Piece(text[pos..w.Start]);
            // Word text goes in as one Run, whose Tag lets the caret find the Word again.
            var run = new Run(text.Substring(w.Start, w.Length)) { Tag = w };
            if (w.Low)
            {
                run.Background = tint;
                run.ToolTip = "Worth a second look";
            }
            para.Inlines.Add(run);
            pos = w.Start + w.Length;
        }
        // Writes the tail after the last word, or the whole text when there are no usable words.
        Piece(text[pos..]);
        doc.Blocks.Add(para);
        _text.Document = doc;

        var parts = new List<string>();
        if (result.Engine.Length > 0) parts.Add(result.Engine + " · " + result.LanguageName);
        if (result.Ms > 0) parts.Add($"{result.Ms:0} ms");
        if (result.LowCount > 0) parts.Add(Fmt.Count(result.LowCount, "word", "words") + " marked to double-check");
        if (_o.App.Length > 0) parts.Add("from " + _o.App);
        parts.Add(Fmt.When(_o.Ts));
        if (result.Layout == LayoutMode.Table) parts.Add("table mode is best effort");
        _status.Text = string.Join("   ·   ", parts);
        // The note changes only when the result reports a problem.
        if (result.Problem is not null) Say(result.Problem, problem: true);
        BuildActions();
        BuildRerun();
        BuildCodes();
    }

    void BuildActions()
    {
        // Clearing matters because Fill runs again after each re-read; without it, the buttons
        // would pile up.
        _actions.Children.Clear();
        void Add(string label, Action click, bool filled = false)
        {
            var b = filled ? new Button { Content = label } : Kit.Ghost(label);
            b.Margin = new(0, 0, 8, 8);
            // An exception from any action becomes a red note instead of escaping the click
            // handler.
            b.Click += (_, _) =>
            {
                try { click(); } catch (Exception ex) { Say(ex.Message, problem: true); }
            };
            _actions.Children.Add(b);
        }
        Add("Copy", () => Say(Pasteboard.Copy(CurrentText()) ? "Copied." : "The clipboard is busy."), filled: true);
        Add("Copy as one line", () =>
        {
            // Splits on newline, CR and tab, trims pieces, drops empty ones and joins with spaces:
            // "a \n\n b" becomes "a b".
            var once = string.Join(" ", CurrentText().Split(new[] { '\n', '\r', '\t' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            Say(Pasteboard.Copy(once) ? "Copied as one line." : "The clipboard is busy.");
        });
        Add("Save as .txt", () =>
        {
            var path = Kit.AskTextFile($"Glean {Fmt.Local(_o.Ts):yyyy-MM-dd HHmm}.txt");
            if (path is null) return;
            // Lines are written with the platform newline, and UTF8Encoding(true) adds a byte
            // order mark.
            File.WriteAllText(path, CurrentText().Replace("\n", Environment.NewLine),
                new System.Text.UTF8Encoding(true));
            Say("Saved.");
        });
        Add("Search the web", () =>
        {
            // Uses the selection if there is one, else all the text; all whitespace collapses to
            // single spaces, and the query is cut to 300 characters before escaping.
            var seed = _text.Selection.IsEmpty ?
                CurrentText() : _text.Selection.Text;
            var q = string.Join(" ", seed.Split(new[] { '\n', '\r', '\t', ' ' },
                StringSplitOptions.RemoveEmptyEntries));
            if (q.Length > 300) q = q[..300];
            if (q.Length > 0) Kit.Open("https://www.google.com/search?q=" + Uri.EscapeDataString(q));
        });

        // Link, phone and email are looked for in the grab's own text, not in the edited or
        // re-read text; each button appears only when its finder returns a value.
        var text = _o.Text;
        var link = Finds.Link(text);
        if (link is not null) Add("Open link", () => Kit.Open(link));
        var phone = Finds.Phone(text);
        if (phone is not null) Add("Dial " + phone, () => Kit.Open("tel:" + phone));
        var email = Finds.Email(text);
        if (email is not null) Add("Email " + email, () => Kit.Open("mailto:" + email));
    }

    void BuildRerun()
    {
        _rerun.Children.Clear();
        // Without pixels a re-read is impossible, so no pickers are shown.
        if (_o.Pixels is null)
        {
            // A grab that came from the History tab only kept a thumbnail, so it can
            // not be read again another way. Say that rather than offering buttons
            // that would do nothing.
            if (_o.HistoryId > 0)
            {
                var note = Kit.T("This grab is from the history, which keeps only a small " +
                    "picture, so it cannot be read again another way.", 12, Kit.Faint, italic: true);
                note.Margin = new(0, 0, 0, 10);
                _rerun.Children.Add(note);
            }
            return;
        }
        // Layout values are the enum's integers as strings, cast back after int.Parse when a
        // choice is made.
        var shape = Kit.Choice(new[]
        {
            ("Paragraphs", "0"), ("Keep line breaks", "1"), ("Table (best effort)", "2")
        }, ((int)_layout).ToString(), v =>
        {
            _layout = (LayoutMode)int.Parse(v);
            _ = ReadAgain();
        });
        var names = new List<(string Name, string Id)> { ("Automatic", "auto") };
        // Tesseract entries get "(second engine)" appended unless the name already says so.
        names.AddRange(Languages.Available().Select(l => (
            l.Engine == "Tesseract" && !l.Name.Contains("second engine") ? l.Name + " (second engine)" : l.Name,
            l.Id)));
        // A language missing from the list shows as Automatic in the picker, though `_language`
        // keeps its value until a choice is made.
        var lang = Kit.Choice(names, names.Any(x => x.Id == _language) ? _language : "auto", v =>
        {
            _language = v;
            _ = ReadAgain();
        });
        var row = new Wc.WrapPanel();
        var read = Kit.T("Read again as", 12, Kit.Dim);
        read.Margin = new(0, 6, 10, 0);
        row.Children.Add(read);
        row.Children.Add(shape);
        var lab = Kit.T("in", 12, Kit.Dim);
        lab.Margin = new(6, 6, 10, 0);
        row.Children.Add(lab);
        row.Children.Add(lang);
        _rerun.Children.Add(row);
    }

    async Task ReadAgain()
    {
        // Returns at once if a read is running, there are no pixels, or App.Allowed refuses.
        if (_reading || _o.Pixels is null || !App.Allowed("reading again")) return;
        _reading = true;
        Say("Reading…");
        try
        {
            var request = new Request(_language, _layout, FindCodes: true,
                CleanUp: true, SecondLook: true);
            var result = await Recognizer.Run(_o.Pixels, request);
            // Storing the result on the grab lets Fill redraw the text, status, codes and pickers
            // from it.
            _o.Result = result;
            Fill();
            // Shows the problem if any, else says whether any text was found.
            Say(result.Problem ?? (string.IsNullOrEmpty(result.Text)
                ? "No text found that way." : "Read again. Press Copy to put it on the clipboard."),
                problem: result.Problem is not null);
        }
        finally { _reading = false; }
    }

    void BuildCodes()
    {
        _codes.Children.Clear();
        // One row per code: Open appears only when the code has a link, and Copy copies the code's
        // text with a label that differs for Wi-Fi.
        foreach (var code in _o.Result.Codes)
        {
            var row = new Wc.StackPanel { Orientation = Wc.Orientation.Horizontal, Margin = new(0, 0, 0, 10) };
            var text = Kit.T($"{code.Format}: {code.Kind} — {code.Summary}", 12.5);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.MaxWidth = 640;
            text.Margin = new(0, 0, 12, 0);
            row.Children.Add(text);
            if (code.Link is not null)
            {
                var open = Kit.Ghost("Open");
                open.Margin = new(0, 0, 8, 0);
                open.Click += (_, _) => Kit.Open(code.Link);
                row.Children.Add(open);
            }
            var copy = Kit.Ghost(code.Kind == "Wi-Fi" ? "Copy Wi-Fi details" : "Copy its content");
            copy.Click += (_, _) => Say(Pasteboard.Copy(code.Text) ? "Copied." : "The clipboard is busy.");
            row.Children.Add(copy);
            _codes.Children.Add(row);
        }
    }

    /// <summary>
    /// When the reader puts the caret in a word, show where that word is in the
    /// picture.
    /// </summary>
    void ShowWordAtCaret()
    {
        // Wherever the caret sits, even at a word's edge, count it as that word.
        var caret = _text.CaretPosition;
        // Inside a word the caret's parent is its Run; at an edge the parent is the paragraph, so
        // the Run just before, then just after, is tried.
        var run = caret.Parent as Run
            ?? caret.GetAdjacentElement(LogicalDirection.Backward) as Run
            ?? caret.GetAdjacentElement(LogicalDirection.Forward) as Run;
        // Hidden when no tagged word is at the caret or its box has no width.
        if (run?.Tag is not Word w || w.Source.W <= 0)
        {
            _mark.Visibility = Visibility.Collapsed;
            return;
        }
        // The canvas is the picture's size, so pixels are canvas units directly.
        double pad = Math.Max(2, w.Source.H * 0.12);
        Wc.Canvas.SetLeft(_mark, w.Source.X - pad);
        Wc.Canvas.SetTop(_mark, w.Source.Y - pad);
        _mark.Width = w.Source.W + 2 * pad;
        _mark.Height = w.Source.H + 2 * pad;
        _mark.Visibility = Visibility.Visible;
    }

    /// <summary>Put the caret on the N-th word and mark it in the picture.</summary>
    public void SelectWord(int n)
    {
        // Word runs in document order, the same order Fill wrote them.
        var runs = _text.Document.Blocks.OfType<Paragraph>()
            .SelectMany(p => p.Inlines.OfType<Run>())
            .Where(r => r.Tag is Word)
            .ToList();
        if (runs.Count == 0) return;
        // n beyond the last word picks the last; an offset of 1 puts the caret inside the run,
        // falling back to the first run's start when that position is null.
        _text.CaretPosition = runs[Math.Min(n, runs.Count - 1)].ContentStart.GetPositionAtOffset(1)
            ?? runs[0].ContentStart;
        ShowWordAtCaret();
    }
}
