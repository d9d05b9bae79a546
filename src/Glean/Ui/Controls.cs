/*
 * Small WPF building blocks for the pages. Meter draws a filled bar for a percentage, and Table
 * lays rows of text into star-weighted columns under a header row. PageBase gives each page a
 * title and a stale flag, so Catch reruns Refresh only after Invalidate has been called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Glean.Ui;

/// <summary>A horizontal amount gauge that shows proportion.</summary>
public sealed class Meter : Border
{
    private readonly Border _fill = new() { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new(4) };
    private double _pct;

    public Meter(double height = 8)
    {
        Height = height;
        Background = Kit.Panel2;
        CornerRadius = new(4);
        Child = _fill;
        _fill.Background = Kit.Accent;
        // ActualWidth is zero until layout runs, so the fill width is worked out again whenever
        // the meter resizes.
        SizeChanged += (_, _) => Apply();
    }

    public void Set(double pct, Brush? color = null)
    {
        // NaN becomes 0 and any other value is held to 0..100. A null colour falls back to the
        // accent brush.
        _pct = double.IsNaN(pct) ? 0 : Math.Clamp(pct, 0, 100);
        _fill.Background = color ?? Kit.Accent;
        Apply();
    }

    /// <summary>
    /// The fill width is a share of the current width, so 37 percent of 200 pixels gives 74.
    /// </summary>
    private void Apply() => _fill.Width = Math.Max(0, ActualWidth * _pct / 100);
}

/// <summary>A simple grid of text cells, used in place of canvas tables.</summary>
public sealed class Table : Grid
{
    private readonly (string Header, double Weight, bool Right)[] _cols;

    public Table(params (string Header, double Weight, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols) ColumnDefinitions.Add(new() { Width = new GridLength(c.Weight, GridUnitType.Star) });
        SetRows([]);
    }

    /// <summary>Replaces the body rows. Cells are coloured by (row, col).</summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.")
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 is always kept for the header, even when no column has a title, so body rows start
        // at row 1.
        RowDefinitions.Add(new() { Height = GridLength.Auto });

        if (_cols.Any(c => c.Header != ""))
        {
            for (int i = 0; i < _cols.Length; i++) Add(Kit.T(_cols[i].Header, 11.5, Kit.Dim, true), 0, i, 0, 8);
            // The divider sits at the bottom of row 0 and spans every column under the titles.
            var line = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumnSpan(line, _cols.Length);
            Children.Add(line);
        }

        if (rows.Count == 0)
        {
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            var t = Kit.T(empty, 12.5, Kit.Faint);
            t.Margin = new(0, 10, 0, 4);
            Grid.SetRow(t, 1);
            Grid.SetColumnSpan(t, _cols.Length);
            Children.Add(t);
            return;
        }

        for (int r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            // Cells past the column count are ignored, and short rows leave their trailing columns
            // empty.
            for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                var brush = color?.Invoke(r, c);
                // When the callback gives no colour, the first column uses the main text brush and
                // the others the dimmer one.
                Add(Kit.T(rows[r][c], 12.5, brush ?? (c == 0 ? Kit.Fg : Kit.Dim)), r + 1, c, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column but the first gets an 8-pixel left gap. Top and bottom margins come from
        // the caller.
        t.Margin = new(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        Children.Add(t);
    }
}

/// <summary>A content page; the window just shows one at a time.</summary>
public abstract class PageBase : UserControl
{
    /// <summary>
    /// Starts stale, so the first Catch call always runs Refresh.
    /// </summary>
    private bool _stale = true;

    public abstract string Title { get; }
    public virtual bool Fills => false;
    public virtual void Shown() { }
    public virtual void Refresh() { }

    /// <summary>Mark this page as out of date. It reloads the next time Catch() is called.</summary>
    public void Invalidate() => _stale = true;

    /// <summary>Reload if something changed since last time.</summary>
    public void Catch()
    {
        if (!_stale) return;
        _stale = false;
        Refresh();
    }
}
