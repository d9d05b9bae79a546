/*
 * Checks the history gate in Grabs against Settings. Keeps decides whether a grab from a window,
 * or from no known window, goes into history. IsExcluded matches one exclusion rule against the
 * program file, the app name and the window title.
 */
using Glean.Core;

namespace Glean.Tests;

public class GrabsTests
{
    [Fact]
    public void Keeps_history_only_when_allowed()
    {
        // A window whose program is excluded is refused and a null window is kept. A negative
        // KeepDays or a paused history refuses everything.
        var s = new Settings { Excluded = ["KeePass.exe"] };

        Assert.True(Grabs.Keeps(s, null));
        Assert.True(Grabs.Keeps(s, new WinInfo(0, default, "News", "Notepad", "notepad.exe")));
        Assert.False(Grabs.Keeps(s, new WinInfo(0, default, "Vault", "KeePass", "KeePass.exe")));
        Assert.False(Grabs.Keeps(new Settings { KeepDays = -1 }, null));
        Assert.False(Grabs.Keeps(new Settings { HistoryPaused = true }, null));
    }

    /// <summary>
    /// Rules ignore case and a blank rule matches nothing. A rule naming a program file matches
    /// only the program, not its mention in a title. Other rules match words in the title or the
    /// app.
    /// </summary>
    [Theory]
    [InlineData("keepass.EXE", "KeePass.exe", "KeePass", "Vault", true)]
    [InlineData("keepass.exe", "notepad.exe", "Notepad", "keepass.exe notes", false)]
    [InlineData("bank", "chrome.exe", "Google Chrome", "My BANK - login", true)]
    [InlineData("CHROME", "chrome.exe", "Google Chrome", "News", true)]
    [InlineData("bank", "chrome.exe", "Google Chrome", "News", false)]
    [InlineData("  ", "chrome.exe", "Google Chrome", "News", false)]
    public void Excludes_by_program_or_by_title_and_app(string rule, string exe, string app, string title, bool excluded) =>
        Assert.Equal(excluded, Grabs.IsExcluded(new Settings { Excluded = [rule] }, exe, app, title));
}
