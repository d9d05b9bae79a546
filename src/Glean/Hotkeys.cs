using System.Windows.Input;
using System.Windows.Interop;
using Glean.Core;

namespace Glean;

/// <summary>
/// The global shortcuts, one per grab mode, on a message-only window of their own. The window is also the
/// clipboard's owner when Glean copies.
/// </summary>
public sealed class Hotkeys
{
    readonly HwndSource _window = new(new HwndSourceParameters("Glean shortcuts") { ParentWindow = -3 }); // HWND_MESSAGE
    readonly List<string> _registered = [];

    public nint Handle => _window.Handle;

    /// <summary>The modes whose shortcut Windows refused, because something else holds it.</summary>
    public List<string> Refused { get; } = [];

    public Hotkeys() => _window.AddHook((nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
    {
        if (msg == Native.WM_HOTKEY && (int)wParam - 1 < _registered.Count)
        {
            handled = true;
            _ = Grabs.Run(_registered[(int)wParam - 1]);
        }
        return 0;
    });

    /// <summary>One shortcut per mode; an empty choice registers nothing.</summary>
    public void Register(Dictionary<string, HotkeyChoice> choices)
    {
        Clear();
        foreach (var (mode, choice) in choices.Where(c => c.Value.Key != 0))
        {
            _registered.Add(mode);
            if (!Native.RegisterHotKey(Handle, _registered.Count, (uint)choice.Mods | Native.MOD_NOREPEAT, (uint)choice.Key))
                Refused.Add(mode);
        }
    }

    public void Clear()
    {
        for (var id = 1; id <= _registered.Count; id++) Native.UnregisterHotKey(Handle, id);
        _registered.Clear();
        Refused.Clear();
    }

    /// <summary>A shortcut as people write it: "Ctrl+Shift+T".</summary>
    public static string Text(int mods, int key)
    {
        if (key == 0) return "Not set";
        var parts = new List<string>();
        if ((mods & 2) != 0) parts.Add("Ctrl");
        if ((mods & 1) != 0) parts.Add("Alt");
        if ((mods & 4) != 0) parts.Add("Shift");
        if ((mods & 8) != 0) parts.Add("Win");
        var name = KeyInterop.KeyFromVirtualKey(key).ToString();
        parts.Add(name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1]) ? name[1..] : name);
        return string.Join("+", parts);
    }

    /// <summary>WPF's modifier keys as Windows' MOD_ flags: Alt 1, Ctrl 2, Shift 4.</summary>
    public static int Mods(ModifierKeys keys) =>
        (keys.HasFlag(ModifierKeys.Alt) ? 1 : 0) | (keys.HasFlag(ModifierKeys.Control) ? 2 : 0) | (keys.HasFlag(ModifierKeys.Shift) ? 4 : 0);
}
