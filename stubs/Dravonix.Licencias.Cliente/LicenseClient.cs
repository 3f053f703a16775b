// Stand-in for the maker's licence client library, which cannot be had (the namespace is the one its callers use).
// It holds only the members that the service's licence code calls. There is no licence server here
// and no server address is configured, so every request to the server is refused: trial, activation
// and revalidation never yield a licence, and no key, file, setting, date or environment variable can
// make one. Only a state signed by a real licence server may open a processing session, and this
// stand-in never produces one.
using System.Security.Cryptography;
using System.Text;

namespace Dravonix.Licencias.Cliente;

public enum LicenseStatus { NotActivated, Trial, Valid, RequiresRevalidation, RevalidationOverdue, Expired, Revoked, Invalid }

public sealed class LicenseOptions
{
    public string SoftwareCode { get; init; } = "";
    public string Version { get; init; } = "";
    public int VersionMajor { get; init; }
}

/// <summary>A client message: a key the caller translates, and the values for its {0}, {1}...</summary>
public sealed class LicenseText(string key, params object?[] args)
{
    public string Key { get; } = key;
    /// <summary>The template with the values put in; with no values it is returned as it is.</summary>
    public string Fill(string template) => args.Length == 0 ? template : string.Format(template, args);
}

public sealed class LicenseState
{
    internal LicenseState(LicenseStatus status, LicenseText? text) => (Status, Text) = (status, text);

    public LicenseStatus Status { get; }
    public LicenseText? Text { get; }
    public string? Message { get; }
    public string? Holder { get; }
    public DateTimeOffset? ExpiresUtc { get; }
    public int MaxActivations { get; }
    public int ActiveDevices { get; }
    public bool IsTrial => Status == LicenseStatus.Trial;
    /// <summary>Set only for a state whose signature from the licence server was checked; never here.</summary>
    internal bool SignedByServer { get; }

    public int? DaysLeft(DateTimeOffset now)
        => ExpiresUtc is { } e ? Math.Max(0, (int)Math.Ceiling((e - now).TotalDays)) : null;
}

public interface ILicenseSecretStore
{
    string? Read(string name);
    void Write(string name, string? value);
}

public sealed class LicenseStore(string path, ILicenseSecretStore secrets)
{
    internal ILicenseSecretStore Secrets { get; } = secrets;

    /// <summary>The stored licence text, or null when there is none.</summary>
    internal string? ReadStored()
        => File.Exists(path) && File.ReadAllText(path) is { } t && !string.IsNullOrWhiteSpace(t) ? t : null;
}

public interface IMachineFingerprint
{
    string Compute();
}

public static class MachineFingerprint
{
    /// <summary>SHA-256 (lower-case hex) of the parts, each ended by a newline.</summary>
    public static string FromParts(params string[] parts)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(parts.Select(p => p + "\n")))));
}

public sealed class PortableMachineFingerprint : IMachineFingerprint
{
    public string Compute() => MachineFingerprint.FromParts(
        "portable", Environment.MachineName, OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "mac" : "linux");
}

public sealed class LicenseClient
{
    /// <summary>The options would name the product in each request; no request is ever sent here.</summary>
    public LicenseClient(LicenseOptions options) { }

    /// <summary>
    /// Would send the request to the licence server. No server address is configured in this
    /// stand-in, so the request is refused before anything is sent.
    /// </summary>
    internal Task<LicenseState> SendAsync(string action, string fingerprint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new LicenseState(LicenseStatus.NotActivated, new LicenseText("LicNoServer")));
    }
}

public sealed class LicenseManager
{
    private readonly LicenseStore _store;
    private readonly LicenseClient _client;
    private readonly IMachineFingerprint _fingerprint;

    public LicenseManager(LicenseOptions options, LicenseStore store, LicenseClient client, IMachineFingerprint fingerprint)
        => (_store, _client, _fingerprint) = (store, client, fingerprint);

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <summary>The last four characters of the stored licence key, if there is one.</summary>
    public string? KeySuffix => _store.Secrets.Read("key") is { Length: >= 4 } k ? k[^4..] : null;

    /// <summary>
    /// The state of the stored licence. With nothing stored it is NotActivated. A stored licence
    /// cannot be checked without the licence server's signature, so it reads as Invalid.
    /// </summary>
    public LicenseState Resolve()
        => new(_store.ReadStored() is null ? LicenseStatus.NotActivated : LicenseStatus.Invalid, null);

    public bool ShouldRevalidate(LicenseState state)
        => state.Status is LicenseStatus.RequiresRevalidation or LicenseStatus.RevalidationOverdue;

    public Task<LicenseState> StartTrialAsync(string email, string name, string? company, CancellationToken ct)
        => _client.SendAsync("trial", _fingerprint.Compute(), ct);

    public Task<LicenseState> ActivateAsync(string key, string email, string name, string? company, CancellationToken ct)
        => _client.SendAsync("activate", _fingerprint.Compute(), ct);

    public Task<LicenseState> RevalidateAsync(CancellationToken ct)
        => _client.SendAsync("revalidate", _fingerprint.Compute(), ct);

    /// <summary>Releasing needs the server too; the stored state is left as it is and returned.</summary>
    public Task<LicenseState> ReleaseAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Resolve());
    }
}

public static class LicenseGuard
{
    /// <summary>Only a server-signed Trial, Valid or RequiresRevalidation state may process.</summary>
    public static bool CanOpenSession(LicenseState state)
        => state.SignedByServer && state.Status is LicenseStatus.Trial or LicenseStatus.Valid or LicenseStatus.RequiresRevalidation;

    /// <summary>Why the state cannot process, or null when it can.</summary>
    public static LicenseText? Reason(LicenseState state) => CanOpenSession(state) ? null : new(state.Status switch
    {
        LicenseStatus.NotActivated => "LicReasonNotActivated",
        LicenseStatus.RevalidationOverdue => "LicReasonOverdue",
        LicenseStatus.Expired => "LicReasonExpired",
        LicenseStatus.Revoked => "LicReasonRevoked",
        _ => "LicReasonInvalid",
    });

    /// <summary>Warn when a licence that can process ends within a week.</summary>
    public static bool ShouldWarn(LicenseState state, DateTimeOffset now, LicenseOptions options)
        => CanOpenSession(state) && state.DaysLeft(now) is <= 7;
}
