/*
 * Names the capture modes by fixed id strings and pairs each one with a display name in All.
 */
namespace Glean.Core;

/// <summary>A key press as it sits in the settings file: Windows' own numbers.</summary>
public sealed class HotkeyChoice
{
    public int Mods { get; set; }
    public int Key { get; set; }

    public HotkeyChoice() { }
    public HotkeyChoice(int mods, int key) { Mods = mods; Key = key; }
}

public static class Modes
{
    public const string Region = "region";
    public const string Window = "window";
    public const string Repeat = "repeat";
    public const string Table = "table";

    /// <summary>
    /// For an unlisted id, FirstOrDefault yields a default tuple whose Name is null, so the id
    /// itself comes back.
    /// </summary>
    public static string Name(string id) => All.FirstOrDefault(m => m.Id == id).Name ?? id;

    public static readonly (string Id, string Name)[] All =
    [
        (Region, "Grab a region"),
        (Window, "Grab the active window"),
        (Repeat, "Repeat the last region"),
        (Table, "Grab a table"),
    ];
}
