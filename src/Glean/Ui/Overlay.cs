/*
 * Shows a frozen desktop capture across every monitor as borderless topmost windows, lets the user
 * drag out a rectangle in desktop pixels, and completes a task with that rectangle and the current
 * language and layout choices, or with null on cancel. Run builds one Pane per monitor, shows them
 * all, and returns the task at once. All panes share the Overlay's drag state, so a drag can start
 * on one monitor and end on another. Each mouse event updates that state and redraws every pane,
 * and each pane clips the selection to its own monitor. Finish closes all panes and resolves the
 * task; only its first call has any effect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Glean.Core;
using Glean.Ocr;
using static Glean.Core.Native;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Frame = Glean.Core.Frame;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Rectangle = System.Windows.Shapes.Rectangle;
using ResizeMode = System.Windows.ResizeMode;
using Size = System.Windows.Size;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Glean.Ui;

/// <summary>
/// The selection surface: the frozen desktop, dimmed, one window per monitor sharing a single
/// coordinate space, with a control bar on top.
/// </summary>
public sealed class Overlay
{
    private readonly Frame _frame;
    private readonly BitmapSource _picture;
    private readonly List<Lang> _languages;
    private string _language;
    private LayoutMode _layout;

    /// <summary>
    /// One pane per entry of frame.Monitors, in that order; _panes[0] is the fallback front window
    /// when no monitor contains the cursor.
    /// </summary>
    private readonly List<Pane> _panes = [];
    /// <summary>
    /// True only between a left-button press and its release; outside that span Selection is empty
    /// and no outline is drawn.
    /// </summary>
    private bool _dragging;
    private bool _closed;
    /// <summary>
    /// Both ends come from Screens.Cursor in desktop pixels rather than window coordinates, so they
    /// stay comparable across panes with different DPI scales.
    /// </summary>
    private POINT _from;
    private POINT _to;

    /// <summary>
    /// Resolved only through Finish; a null result means the user cancelled.
    /// </summary>
    private readonly TaskCompletionSource<Pick?> _done = new();

    private Overlay(Frame frame, string language, LayoutMode layout)
    {
        _frame = frame;
        // The capture is converted once; every pane slice and every magnifier crop is cut from
        // this one bitmap.
        _picture = frame.Image.ToBitmap();
        _languages = Languages.Available();
        // An unknown language id falls back to "auto", so the IndexOf in CycleLanguage always
        // finds the current value.
        _language = language == "auto" || _languages.Any(l => l.Id == language) ? language : "auto";
        _layout = layout;
    }

    public static Task<Pick?> Run(Frame frame, string language, LayoutMode layout,
        Action? shown = null, PixelRect? autoSelect = null)
    {
        var overlay = new Overlay(frame, language, layout);
        var cursor = Screens.Cursor();

        foreach (var monitor in frame.Monitors)
            overlay._panes.Add(new Pane(overlay, monitor));

        // Only the front window notifies the request (a late fire is harmless, the call is one-shot).
        var front = overlay._panes.FirstOrDefault(p => p.Monitor.Bounds.Contains(cursor.X, cursor.Y))
                    ?? overlay._panes[0];
        // Guards against ContentRendered firing more than once, so shown and the automatic
        // selection run a single time.
        var told = false;
        front.ContentRendered += (_, _) =>
        {
            if (told)
                return;
            told = true;
            shown?.Invoke();
            // With autoSelect the user never drags: the given rectangle is returned at idle
            // priority, after the first render has been handled.
            if (autoSelect is { } r)
                front.Dispatcher.BeginInvoke(() => overlay.Finish(new Pick(r, overlay._language, overlay._layout)),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };

        // Each pane is positioned and shown before the front one takes activation and keyboard
        // focus.
        foreach (var pane in overlay._panes)
            pane.Place();
        front.Activate();
        front.Focus();

        // Draws the initial state with no selection; a pane that has no layout size yet skips it
        // in Draw.
        overlay.Refresh();
        return overlay._done.Task;
    }

    private PixelRect Selection => _dragging ? PixelRect.FromEdges(_from.X, _from.Y, _to.X, _to.Y) : default;

    private void Refresh()
    {
        var cursor = Screens.Cursor();
        foreach (var pane in _panes)
            pane.Draw(Selection, cursor, _dragging);
    }

    private void Finish(Pick? pick)
    {
        if (_closed)
            return;
        _closed = true;
        foreach (var pane in _panes)
            pane.Close();
        _done.TrySetResult(pick);
    }

    private void CycleLanguage()
    {
        var options = new List<string> { "auto" };
        options.AddRange(_languages.Select(l => l.Id));
        // Cycling wraps around: with options ["auto", "en", "de"] and "de" current, (2 + 1) % 3 =
        // 0 selects "auto".
        _language = options[(options.IndexOf(_language) + 1) % options.Count];
        foreach (var pane in _panes)
            pane.ShowChoices();
    }

    private void CycleLayout()
    {
        // Steps through the three values 0, 1, 2 and wraps, so a value of 2 becomes 0.
        _layout = (LayoutMode)(((int)_layout + 1) % 3);
        foreach (var pane in _panes)
            pane.ShowChoices();
    }

    /// <summary>
    /// Shows the raw id when no available language has that id.
    /// </summary>
    private string LanguageLabel => _language == "auto" ? "Automatic"
        : _languages.FirstOrDefault(l => l.Id == _language)?.Name ?? _language;

    private string LayoutLabel => _layout switch
    {
        LayoutMode.Lines => "Keep line breaks",
        LayoutMode.Table => "Table (best effort)",
        _ => "Paragraphs"
    };

    /// <summary>
    /// One borderless topmost window covering one monitor, showing that monitor's slice of the
    /// capture under four shading rectangles, a selection outline, a magnifier lens and the control
    /// bar.
    /// </summary>
    private sealed class Pane : Window
    {
        private readonly Overlay _o;

        private readonly Rectangle _top, _bottom, _left, _right;
        private readonly Rectangle _outline;
        private readonly System.Windows.Controls.Image _zoom;
        private readonly Border _lens;
        private readonly TextBlock _where;
        private readonly TextBlock _languageText, _layoutText;
        private readonly Border _bar;
        private readonly Canvas _canvas;

        public Display Monitor { get; }

        /// <summary>
        /// Translucent black; it is not hit-testable, so mouse input passes through to the window.
        /// </summary>
        private static Rectangle Shade() => new()
        {
            Fill = new SolidColorBrush(Color.FromArgb(0x70, 0x00, 0x00, 0x00)),
            IsHitTestVisible = false
        };

        public Pane(Overlay overlay, Display monitor)
        {
            _o = overlay;
            Monitor = monitor;

            Title = "Glean selection";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Background = Brushes.Black;
            Cursor = Cursors.Cross;
            UseLayoutRounding = true;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");

            var bounds = monitor.Bounds;
            // The crop rectangle is relative to the capture's origin: with frame X = -1920 and
            // monitor X = 0, the slice starts at pixel 1920 of the bitmap.
            var cut = new CroppedBitmap(overlay._picture,
                new(bounds.X - overlay._frame.Bounds.X, bounds.Y - overlay._frame.Bounds.Y,
                    bounds.Width, bounds.Height));
            cut.Freeze();
            var picture = new System.Windows.Controls.Image
            {
                Source = cut,
                Stretch = System.Windows.Media.Stretch.Fill
            };
            // Fill stretching with nearest-neighbour scaling maps the monitor's pixels onto the
            // window's DIP size without smoothing.
            RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.NearestNeighbor);

            _top = Shade();
            _bottom = Shade();
            _left = Shade();
            _right = Shade();
            _outline = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0xF2, 0xB5, 0x44)),
                StrokeThickness = 1.5,
                Visibility = Visibility.Collapsed,
                SnapsToDevicePixels = true
            };

            // 136 = 17 source pixels × 8, so each captured pixel shows as an 8×8 block.
            _zoom = new System.Windows.Controls.Image
            {
                Width = 136, Height = 136,
                Stretch = System.Windows.Media.Stretch.Fill
            };
            RenderOptions.SetBitmapScalingMode(_zoom, BitmapScalingMode.NearestNeighbor);

            _where = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 11.5,
                Margin = new(8, 4, 8, 5),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            _lens = new Border
            {
                Child = new StackPanel
                {
                    Children =
                    {
                        new Grid
                        {
                            // The two 1-unit lines centred on the zoom image mark the middle of
                            // the 17-pixel crop, which is the cursor's pixel unless the crop was
                            // clamped.
                            Children =
                            {
                                _zoom,
                                new Rectangle
                                {
                                    Width = 1,
                                    Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0xF2, 0xB5, 0x44)),
                                    HorizontalAlignment = HorizontalAlignment.Center
                                },
                                new Rectangle
                                {
                                    Height = 1,
                                    Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0xF2, 0xB5, 0x44)),
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        _where
                    }
                },
                Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x1C, 0x17)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xF2, 0xB5, 0x44)),
                BorderThickness = new Thickness(1.5),
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            _languageText = new TextBlock();
            _layoutText = new TextBlock();

            _bar = new Border
            {
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        CreateChip("Language (L)", _languageText, overlay.CycleLanguage),
                        CreateChip("Layout (M)", _layoutText, overlay.CycleLayout),
                        new TextBlock
                        {
                            Text = "Drag over the text  ·  Esc to cancel",
                            Foreground = new SolidColorBrush(Color.FromRgb(0xF3, 0xEF, 0xE6)),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new(4, 0, 4, 0)
                        }
                    }
                },
                Background = new SolidColorBrush(Color.FromArgb(0xF2, 0x1F, 0x1C, 0x17)),
                CornerRadius = new(20),
                Padding = new(10, 7, 12, 7),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new(0, 18, 0, 0),
                Cursor = Cursors.Arrow
            };
            // Set on the bar so every text element inside it inherits this size.
            TextElement.SetFontSize(_bar, 12.5);

            _canvas = new Canvas();
            // Children later in the list draw on top: the shades, then the outline, then the lens;
            // in root, the bar sits above the canvas and picture.
            foreach (var shade in new[] { _top, _bottom, _left, _right })
                _canvas.Children.Add(shade);
            _canvas.Children.Add(_outline);
            _canvas.Children.Add(_lens);

            var root = new Grid();
            root.Children.Add(picture);
            root.Children.Add(_canvas);
            root.Children.Add(_bar);
            Content = root;
            ShowChoices();

            MouseLeftButtonDown += (_, _) =>
            {
                // Capturing the mouse sends the moves and the release to this pane even when the
                // cursor crosses onto another monitor; positions come from the desktop cursor, not
                // from the event.
                overlay._from = overlay._to = Screens.Cursor();
                overlay._dragging = true;
                CaptureMouse();
                overlay.Refresh();
            };
            MouseMove += (_, _) =>
            {
                if (overlay._dragging)
                    overlay._to = Screens.Cursor();
                overlay.Refresh();
            };
            MouseLeftButtonUp += (_, _) =>
            {
                if (!overlay._dragging)
                    return;
                overlay._to = Screens.Cursor();
                ReleaseMouseCapture();
                var selection = overlay.Selection;
                overlay._dragging = false;
                // A drag under 4 pixels on either side counts as a stray click: the overlay stays
                // open and the drag state is reset.
                if (selection.Width < 4 || selection.Height < 4)
                {
                    overlay.Refresh();   // a stray click selects nothing
                    return;
                }
                // Clipping to the frame bounds keeps the returned rectangle inside the captured
                // image.
                overlay.Finish(new Pick(selection.Intersect(overlay._frame.Bounds), overlay._language,
                    overlay._layout));
            };
            MouseRightButtonDown += (_, _) => overlay.Finish(null);
            KeyDown += (_, e) =>
            {
                switch (e.Key)
                {
                    case Key.Escape:
                        overlay.Finish(null);
                        break;
                    case Key.L:
                        overlay.CycleLanguage();
                        break;
                    case Key.M:
                        overlay.CycleLayout();
                        break;
                }
            };
            // The check is posted at Background priority so that activation moving to a sibling
            // pane can finish first; the overlay cancels only when no pane is active.
            Deactivated += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                if (!overlay._closed && !overlay._panes.Any(p => p.IsActive))
                    overlay.Finish(null);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Sizes and positions the window in physical pixels through SetWindowPos, which WPF's
        /// DIP-based Left and Top properties do not give directly.
        /// </summary>
        public void Place()
        {
            var r = Monitor.Bounds;
            // EnsureHandle creates the native window before Show, so it can be placed before it
            // first appears.
            var hwnd = new WindowInteropHelper(this).EnsureHandle();
            Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, r.X, r.Y, r.Width, r.Height,
                Native.SWP_NOACTIVATE);
            Show();
            // Applied again after Show so the window ends on the monitor's exact pixel bounds;
            // SWP_NOACTIVATE leaves activation to Run.
            Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, r.X, r.Y, r.Width, r.Height,
                Native.SWP_NOACTIVATE);
        }

        public void ShowChoices()
        {
            _languageText.Text = _o.LanguageLabel;
            _layoutText.Text = _o.LayoutLabel;
        }

        /// <summary>
        /// Converts desktop pixels to this window's DIPs with scale = ActualWidth / monitor pixel
        /// width; a 2560-pixel monitor laid out 1706.67 DIPs wide gives a scale of about 0.667.
        /// </summary>
        public void Draw(PixelRect selection, POINT cursor, bool dragging)
        {
            var width = ActualWidth;
            var height = ActualHeight;
            // Returns before the first layout, when the size is still zero.
            if (width <= 0 || height <= 0)
                return;
            var scale = width / Monitor.Bounds.Width;

            // The selection, in this window's own device-independent units.
            var overlap = selection.Intersect(Monitor.Bounds);
            if (overlap.IsEmpty)
            {
                // With no overlap, the top shade covers the whole window and the other three
                // collapse to zero size.
                Set(_top, 0, 0, width, height);
                Set(_bottom, 0, 0, 0, 0);
                Set(_left, 0, 0, 0, 0);
                Set(_right, 0, 0, 0, 0);
                _outline.Visibility = Visibility.Collapsed;
            }
            else
            {
                // With scale 0.5, a monitor at X = 1920 and an overlap at X = 2120, the left edge
                // falls at (2120 - 1920) × 0.5 = 100 DIPs.
                var x = (overlap.X - Monitor.Bounds.X) * scale;
                var y = (overlap.Y - Monitor.Bounds.Y) * scale;
                var w = overlap.Width * scale;
                var h = overlap.Height * scale;
                // The four shades tile everything around the selection: full-width bands above and
                // below, and side pieces matching the selection's height.
                Set(_top, 0, 0, width, y);
                Set(_bottom, 0, y + h, width, height - y - h);
                Set(_left, 0, y, x, h);
                Set(_right, x + w, y, width - x - w, h);
                // Grown by 1 unit on each side so the stroke surrounds the selection rather than
                // covering its edge pixels.
                Set(_outline, x - 1, y - 1, w + 2, h + 2);
                _outline.Visibility = Visibility.Visible;
            }

            // The magnifier follows whichever window the cursor is over.
            var underCursor = Monitor.Bounds.Contains(cursor.X, cursor.Y);
            _lens.Visibility = underCursor ? Visibility.Visible : Visibility.Collapsed;
            // The bar is hidden in every pane while a drag is in progress, not only in the pane
            // under the cursor.
            _bar.Visibility = dragging ? Visibility.Collapsed : Visibility.Visible;
            if (!underCursor)
                return;

            var capture = _o._frame.Bounds;
            // Takes 17×17 pixels centred on the cursor (offset 8), clamped to stay inside the
            // capture; near an edge the crop stops moving with the cursor.
            var x0 = Math.Clamp(cursor.X - 8 - capture.X, 0, Math.Max(0, capture.Width - 17));
            var y0 = Math.Clamp(cursor.Y - 8 - capture.Y, 0, Math.Max(0, capture.Height - 17));
            var cut = new CroppedBitmap(_o._picture,
                new(x0, y0, Math.Min(17, capture.Width), Math.Min(17, capture.Height)));
            cut.Freeze();
            _zoom.Source = cut;
            // Shows the cursor coordinates when there is no selection, and the selection size in
            // pixels during a drag.
            _where.Text = selection.IsEmpty ? $"{cursor.X}, {cursor.Y}" : $"{selection.Width} × {selection.Height} px";

            // The lens sits 22 DIPs below and to the right of the cursor, and flips to the
            // opposite side on any axis where its fixed size would overflow the window.
            var lx = (cursor.X - Monitor.Bounds.X) * scale + 22;
            var ly = (cursor.Y - Monitor.Bounds.Y) * scale + 22;
            const double lensWidth = 139, lensHeight = 165;
            if (lx + lensWidth > width)
                lx = (cursor.X - Monitor.Bounds.X) * scale - 22 - lensWidth;
            if (ly + lensHeight > height)
                ly = (cursor.Y - Monitor.Bounds.Y) * scale - 22 - lensHeight;
            // Clamped at 0 so a flipped lens never starts off the window's top or left edge.
            Canvas.SetLeft(_lens, Math.Max(0, lx));
            Canvas.SetTop(_lens, Math.Max(0, ly));
        }

        /// <summary>
        /// Builds a clickable pill that shows a caption and a live value block; the pane updates
        /// the value through ShowChoices.
        /// </summary>
        internal static Border CreateChip(string caption, TextBlock value, Action click)
        {
            value.Foreground = Brushes.White;
            value.FontWeight = FontWeights.SemiBold;
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock
                    {
                        Text = caption + "  ",
                        Foreground = new SolidColorBrush(Color.FromRgb(0xAD, 0xA5, 0x96))
                    },
                    value
                }
            };
            var chip = new Border
            {
                Child = panel,
                Background = new SolidColorBrush(Color.FromRgb(0x39, 0x34, 0x2A)),
                CornerRadius = new(13),
                Padding = new(12, 5, 12, 5),
                Margin = new(0, 0, 8, 0),
                Cursor = Cursors.Hand
            };
            // Marking the press handled stops it bubbling to the pane's handler, so clicking a
            // chip changes the option without starting a selection.
            chip.MouseLeftButtonDown += (_, ev) => { ev.Handled = true; click(); };
            chip.MouseLeftButtonUp += (_, ev) => ev.Handled = true;
            return chip;
        }

        /// <summary>
        /// Negative sizes become 0; for example, a selection touching the bottom edge gives the
        /// bottom shade a height of 0 rather than an invalid value.
        /// </summary>
        private static void Set(Rectangle rect, double x, double y, double width, double height)
        {
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            rect.Width = Math.Max(0, width);
            rect.Height = Math.Max(0, height);
        }
    }
}
