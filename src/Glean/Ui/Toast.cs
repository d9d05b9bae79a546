/*
 * Shows a borderless, topmost card that takes no focus and sits 16 pixels in from the bottom-right
 * corner of the work area. It closes itself after four seconds; a click closes it and then runs an
 * optional action, such as opening a grab's result.
 */
using System.Windows;
using System.Windows.Threading;

namespace Glean.Ui;

/// <summary>A small notice at the bottom right of the screen that goes away by itself.</summary>
public sealed class Toast : Window
{
    Toast(string title, string message, Action? click)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        Content = Kit.Card(Kit.Stack(4, Kit.T(title, 14, Kit.Fg, bold: true), Kit.T(message, 12.5, Kit.Dim)));
        Loaded += (_, _) =>
        {
            // The position is set on Loaded because the height comes from the content and
            // ActualHeight is known only after layout. WorkArea keeps the card clear of the
            // taskbar.
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        };
        MouseLeftButtonUp += (_, _) => { Close(); click?.Invoke(); };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // The timer is stopped first, so it fires only once.
        timer.Tick += (_, _) => { timer.Stop(); Close(); };
        timer.Start();
    }

    public static void Say(string title, string message) => new Toast(title, message, null).Show();

    /// <summary>What a grab put on the clipboard; a click opens the result.</summary>
    public static void Show(Outcome outcome, bool copied) =>
        new Toast(copied ? "Copied" : "Nothing was copied", Core.Fmt.FirstLine(outcome.Text), () => ResultWindow.Open(outcome)).Show();
}
