namespace Glean.Core;

/// <summary>A plain log file in the data folder.</summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>Appends a timestamped line. Never throws: a log that cannot be written is not worth a failure.</summary>
    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
