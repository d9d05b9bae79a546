using Mint.Client;

namespace Glean;
/// <summary>
/// Glean's connection to the Mint licensing service. The settings below are
/// what makes a Glean installation talk to the right licensing installation.
/// </summary>
public static class Licensing
{
    public const string ServerUrl = "https://licensing.example";
    public const string Product = "glean";

    /// <summary>The licensing service's signing key. Verifies a slip before we trust it with anything.</summary>
    public const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";

    /// <summary>The key releases are verified with.</summary>
    public const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    /// <summary>Trial length in days.</summary>
    public const int TrialDays = 14;

    /// <summary>The app version as major.minor.build.</summary>
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return $"{v!.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static string StoreUrl => ServerUrl + "/p/glean";
    public static string ManageUrl => ServerUrl + "/licence";

    public static readonly DateOnly ReleasedOn = new(2026, 10, 10);

    private const string RegistryKey = @"Software\Mint\glean";
    private static MintClient? _client;

    /// <summary>The first reading, before there has been a check: assume they are still on their trial.</summary>
    private static LicenceStatus _status = new(LicenceState.Trial, "");
    private static long _statusAt;

    /// <summary>
    /// The latest time seen, kept in the registry, so turning the clock back does not lengthen the trial.
    /// </summary>
    private static DateTimeOffset _highWater;
    private static DateTimeOffset _highWaterSaved;

    private static readonly object ClockGate = new();

    public static LicenceStatus Status
    {
        get
        {
            if (Environment.TickCount64 - _statusAt >= 60_000) Reload();
            return _status;
        }
    }

    /// <summary>Anything that lets the app do its best-known version of the job: trial or paid.</summary>
    public static bool Full => Status.CanRun;

    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Core.Paths.LicenceDir,
        TrialRegistryKey = RegistryKey,
        Clock = Now,
    });

    /// <summary>Raised when the verdict changes.</summary>
    public static event Action? Changed;

    /// <summary>The newest release found, if any.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>The clock the trial is measured against: whichever is later of the clock and the last known date.</summary>
    private static DateTimeOffset Now()
    {
        var now = DateTimeOffset.UtcNow;
        lock (ClockGate)
        {
            try
            {
                if (_highWater == default)
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Mint\glean");
                    if (key?.GetValue("LastSeen") is string raw &&
                        DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal |
                            System.Globalization.DateTimeStyles.AdjustToUniversal, out var prior))
                        _highWater = _highWaterSaved = prior;
                }
                if (now > _highWater) _highWater = now;
                if (_highWater - _highWaterSaved > TimeSpan.FromMinutes(10))
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Mint\glean");
                    key.SetValue("LastSeen", _highWater.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
                    _highWaterSaved = _highWater;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
            return now > _highWater ? now : _highWater;
        }
    }

    public static void Reload()
    {
        _statusAt = Environment.TickCount64;
        try { _status = Client.GetStatus(); }
        catch (Exception ex) { Core.Log.Write("Licence: " + ex.Message); }
    }

    /// <summary>A freshly verified state - from a key, a trial start, or the server.</summary>
    public static void Set(LicenceStatus status)
    {
        _status = status;
        _statusAt = Environment.TickCount64;
        Changed?.Invoke();
    }

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.Stale => "Licence needs a check",
        LicenceState.WrongVersion => "Version not covered",
        _ => s.State.ToString(),
    };
}
