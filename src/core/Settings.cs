/*
 * A plain property bag for saved preferences, where each initializer is the value a fresh run
 * starts with.
 */
namespace Glean.Core;

/// <summary>What the settings window can change, and what is saved between runs.</summary>
public sealed class Settings
{
    public string Theme { get; set; } = "dark";
    public string Language { get; set; } = "";
    public int Layout { get; set; } = 1;
    public bool AlwaysOpenResult { get; set; } = true;
    public bool ShowToast { get; set; } = false;
    public int KeepDays { get; set; } = 30;
    public bool HistoryPaused { get; set; }
    public List<string> Excluded { get; set; } = [];
    /// <summary>
    /// Each value is a HotkeyChoice holding Windows' modifier and key numbers.
    /// </summary>
    public Dictionary<string, HotkeyChoice> Hotkeys { get; set; } = [];
    public string LastRegion { get; set; } = "";
    public bool FilesSaveBeside { get; set; }
    public bool StartWithWindows { get; set; }
    public bool StartupChosen { get; set; }
}
