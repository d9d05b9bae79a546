/*
 * Pulls the first email, web link and phone number out of recognised text. Each has its own
 * compiled pattern, and each returns null when nothing fits.
 */
using System.Text.RegularExpressions;

namespace Glean.Ocr;

/// <summary>Pulls an email, phone number and link out of recognised text.</summary>
public static partial class Finds
{
    [GeneratedRegex(@"\b(?:https?://|www\.)[^\s<>""']+|\b[a-z0-9][a-z0-9-]*(?:\.[a-z0-9-]+)*\.(?:com|org|net|in|io|co|gov|edu|app|dev|info|uk|de|fr)\b(?:/[^\s<>""']*)?", RegexOptions.IgnoreCase)]
    private static partial Regex LinkPattern();
    [GeneratedRegex(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase)]
    private static partial Regex EmailPattern();
    [GeneratedRegex(@"(?<![\w.])\+?\d[\d\s().-]{7,17}\d(?![\w])")] private static partial Regex PhonePattern();

    public static string? Email(string text) => EmailPattern().Match(text) is { Success: true } m ? m.Value : null;

    public static string? Link(string text)
    {
        foreach (Match m in LinkPattern().Matches(text))
        {
            // A match that touches an '@' on either side belongs to an email address, so it is
            // skipped and the next match is tried.
            if (m.Index > 0 && text[m.Index - 1] == '@' || text.Length > m.Index + m.Length && text[m.Index + m.Length] == '@') continue; // part of an email address
            var raw = m.Value.TrimEnd('.', ',', ')', ';', ':');
            return raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? raw : "https://" + raw;
        }
        return null;
    }

    public static string? Phone(string text)
    {
        foreach (Match m in PhonePattern().Matches(text))
        {
            var digits = new string([.. m.Value.Where(c => char.IsAsciiDigit(c) || c == '+')]);
            int n = digits.Count(char.IsAsciiDigit);
            // Keeps only digits and '+', then accepts 8 to 15 digits. For example, '+1 (555)
            // 123-4567' gives +15551234567 with 11 digits, and runs outside that range move on to
            // the next match.
            if (n >= 8 && n <= 15) return digits;
        }
        return null;
    }
}
