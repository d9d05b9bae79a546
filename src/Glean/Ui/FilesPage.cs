/*
 * Reads picture and PDF files one after another, from the file dialog or a drop, and can save each
 * text beside its file. Add queues the supported paths as jobs and starts ReadAll, which a flag
 * keeps to one running loop. Show rebuilds the meter and every row from the job list after each
 * change.
 */
using System.Windows;
using System.Windows.Controls;
using Glean.Core;
using Glean.Ocr;

namespace Glean.Ui;

/// <summary>Pictures and PDFs from disk, added or dropped here and read one at a time.</summary>
public sealed class FilesPage : PageBase
{
    public override string Title => "Files";

    readonly List<FileJob> _jobs = [];
    readonly StackPanel _rows = new();
    readonly Meter _meter = new();
    bool _reading;

    public FilesPage()
    {
        var add = Kit.Ghost("Add files…");
        add.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Pictures and PDFs to read" };
            if (dialog.ShowDialog() == true) Add(dialog.FileNames);
        };
        // The box starts from the saved setting; each click reloads the settings first, so only
        // this one value is changed when they are saved.
        var beside = Kit.Check("Save the text beside each file", App.Data.LoadSettings().FilesSaveBeside);
        beside.Click += (_, _) =>
        {
            var s = App.Data.LoadSettings();
            s.FilesSaveBeside = beside.IsChecked == true;
            App.Data.Save(s);
        };
        AllowDrop = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] files) Add(files); };
        Content = Kit.Stack(14,
            Kit.T("Add pictures or PDFs, or drop them here. Each is read on this PC, one after another.", 12.5, Kit.Dim),
            Kit.Inline(14, add, beside), _meter, _rows);
    }

    void Add(IEnumerable<string> paths)
    {
        // After the trial nothing is queued; Allowed has already told the user and opened the
        // Licence page.
        if (!App.Allowed("reading files")) return;
        _jobs.AddRange(paths.Where(FileReader.Supported).Select(p => new FileJob(p)));
        Show();
        _ = ReadAll();
    }

    /// <summary>Reads the waiting files one at a time, in the order they came.</summary>
    async Task ReadAll()
    {
        // A second call while the loop runs returns at once. The running loop still reaches files
        // added meanwhile, because it looks afresh for the next waiting job on each pass.
        if (_reading) return;
        _reading = true;
        while (_jobs.FirstOrDefault(j => !j.Done && !j.Failed) is { } job)
        {
            // Settings are read for each file, so a language, layout or save choice changed
            // mid-queue applies from the next file on.
            var s = App.Data.LoadSettings();
            job.Status = "Reading…";
            Show();
            try
            {
                // Progress reports go through Dispatcher.Invoke, so a report made off the UI
                // thread still updates the row on it.
                job.Text = await FileReader.Read(job.Path, new Request(s.Language, (LayoutMode)s.Layout),
                    status => Dispatcher.Invoke(() => { job.Status = status; Show(); }));
                job.Status = "Done";
                if (s.FilesSaveBeside)
                {
                    FileReader.SaveBeside(job);
                    job.Status = "Saved as " + Path.GetFileName(job.SavedAs);
                }
                job.Done = true;
            }
            catch (Exception ex)
            {
                // A failed job is marked Failed, so the loop skips it from then on and never
                // retries it; its message becomes the row's status.
                Log.Write($"Reading {job.Path}: {ex}");
                job.Failed = true;
                job.Status = ex.Message;
            }
            Show();
        }
        _reading = false;
    }

    void Show()
    {
        // Done and failed files both count: 1 done and 1 failed out of 3 gives 66.7, and an empty
        // list gives 0 rather than dividing by zero.
        _meter.Set(_jobs.Count == 0 ? 0 : 100.0 * _jobs.Count(j => j.Done || j.Failed) / _jobs.Count);
        _rows.Children.Clear();
        foreach (var job in _jobs)
        {
            var row = new DockPanel { Margin = new(0, 0, 0, 8) };
            if (job.Done)
            {
                var copy = Kit.Ghost("Copy");
                copy.Click += (_, _) => Pasteboard.Copy(job.Text);
                DockPanel.SetDock(copy, Dock.Right);
                row.Children.Add(copy);
            }
            row.Children.Add(Kit.Stack(2, Kit.T(job.Name, 13.5, Kit.Fg, wrap: false),
                Kit.T(job.Status, 12, job.Failed ? Kit.Bad : Kit.Dim)));
            _rows.Children.Add(row);
        }
    }
}
