// Stand-in for the Mint licensing client, which no registry serves, and whose licence server cannot be had.
// Only the members Glean calls. The trial is kept for real, from a start recorded in the data directory;
// the licence server always refuses: no key, date or setting passes the trial.
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { Trial, Licensed, TrialExpired, Revoked, Stale, WrongVersion }

public enum CheckOutcome { Checked, Unreachable, Rejected }

/// <summary>What the client needs to know of the product it licenses.</summary>
public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public int TrialDays { get; init; }
    public string DataDirectory { get; init; } = "";
    public string TrialRegistryKey { get; init; } = "";
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;
}

/// <summary>An activated licence. The stand-in never holds one.</summary>
public sealed record Licence(DateTime UpdatesUntil, DateTimeOffset? OfflineUntil);

public sealed record LicenceStatus(LicenceState State, string Message)
{
    public int TrialDaysLeft { get; init; }
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
    public bool CanRun => State is LicenceState.Trial or LicenceState.Licensed;
}

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);
public sealed record CheckResult(CheckOutcome Outcome, LicenceStatus Status);
public sealed record UpdateInfo(string Version, long Size, string Notes);
public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);
public sealed class MintUnreachableException() : Exception("The licence server could not be reached.");

public sealed class MintClient(MintOptions options)
{
    string TrialFile => Path.Combine(options.DataDirectory, "trial-start");

    /// <summary>The trial, started on the first call: its days left by the clock, then ended. No licence is ever found.</summary>
    public LicenceStatus GetStatus()
    {
        var now = options.Clock();
        if (!File.Exists(TrialFile))
        {
            Directory.CreateDirectory(options.DataDirectory);
            File.WriteAllText(TrialFile, now.ToString("O", CultureInfo.InvariantCulture));
        }
        // A start that cannot be read counts as long ago.
        var start = DateTimeOffset.TryParse(File.ReadAllText(TrialFile), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var read) ? read : DateTimeOffset.MinValue;
        var left = options.TrialDays - (now - start).TotalDays;
        return left > 0
            ? new(LicenceState.Trial, "") { TrialDaysLeft = (int)Math.Ceiling(left) }
            : new(LicenceState.TrialExpired, "The trial has ended.");
    }

    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult(false,
        "The licence server could not be reached, so the key could not be checked.", GetStatus()));

    public Task<CheckResult> RefreshAsync(bool force = false) =>
        Task.FromResult(new CheckResult(CheckOutcome.Unreachable, GetStatus()));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => Task.FromException<UpdateCheck>(new MintUnreachableException());

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress = null) =>
        Task.FromException<string>(new MintUnreachableException());

    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool elevate) =>
        throw new UpdateVerificationException("The installer could not be verified. Nothing was installed.");
}
