namespace Glean.Core;

/// <summary>Where Glean keeps its files. Read from the environment each time, so the data folder can be pointed elsewhere.</summary>
public static class Paths
{
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Glean");
    public static string DbFile => Path.Combine(DataDir, "glean.db");
    public static string KeyFile => Path.Combine(DataDir, "history.key");
    public static string ThumbsDir => Path.Combine(DataDir, "thumbs");
    public static string TessData => Path.Combine(DataDir, "tessdata");
    public static string LicenceDir => Path.Combine(DataDir, "licence");
    public static string LogFile => Path.Combine(DataDir, "glean.log");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
