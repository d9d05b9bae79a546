/*
 * Turns Unix millisecond timestamps, counts and byte sizes into short text for people to read.
 */
namespace Glean.Core;

/// <summary>Times, counts and sizes in plain words.</summary>
public static class Fmt
{
    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    /// <summary>A short time for a status line: "just now", "5 min ago", "today 14:05", "3 Mar 2026 14:05".</summary>
    public static string When(long ms)
    {
        // A future timestamp makes the span negative, so it reads "just now". From one hour on,
        // the calendar day decides between today, yesterday and a full date.
        var ago = TimeSpan.FromMilliseconds(NowMs - ms);
        var at = Local(ms);
        if (ago < TimeSpan.FromMinutes(1)) return "just now";
        if (ago < TimeSpan.FromHours(1)) return $"{(int)ago.TotalMinutes} min ago";
        if (at.Date == DateTime.Today) return $"today {at:HH:mm}";
        if (at.Date == DateTime.Today.AddDays(-1)) return $"yesterday {at:HH:mm}";
        return $"{at:d MMM yyyy HH:mm}";
    }

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 gives "0 grabs".
    /// </summary>
    public static string Count(long n, string one, string many) => $"{n:N0} {(n == 1 ? one : many)}";

    /// <summary>
    /// Trimming also drops the \r of Windows line ends. Text made only of blank lines gives an
    /// empty string.
    /// </summary>
    public static string FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

    /// <summary>
    /// Each unit starts at 1024 of the one before: 1536 bytes gives "1.5 KB", and 1048576 bytes
    /// gives "1 MB".
    /// </summary>
    public static string Size(long bytes) =>
        bytes < 1024 ? $"{bytes} bytes"
        : bytes < 1 << 20 ? $"{bytes / 1024.0:0.#} KB"
        : bytes < 1 << 30 ? $"{bytes / 1048576.0:0.#} MB"
        : $"{bytes / 1073741824.0:0.#} GB";
}
