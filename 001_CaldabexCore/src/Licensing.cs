using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Caldabex.Core;

/// <summary>
/// Orchestrates the 30-day trial and the paid license for Caldabex.
///
/// Registration sends the license key together with this machine's id to the
/// signing service and, once the service accepts it, stores the key, the
/// licensee and an active status in the profile's settings.
///
/// The trial's start is recorded in two anchors: the profile's settings table
/// and a sidecar "marker" file kept outside the profile. When both hold a
/// start the earlier one wins, and a missing anchor is rewritten from the
/// other, so deleting one of them does not restart the trial.
///
/// A stored license is re-checked against the signing service at most once
/// every 30 days (see <see cref="RecheckAsync"/>); a revocation confirmed by
/// the service marks the license revoked in local state.
/// </summary>
public sealed class Licensing
{
    public const string ProductId = "Patu";
    public const int TrialDays = 30;

    /// <summary>
    /// How many days the recorded trial start may lie ahead of the clock
    /// before the trial is treated as expired, which catches a clock that
    /// has been set back.
    /// </summary>
    private const int ClockToleranceDays = 3;

    /// <summary>Base URL of the signing/licensing service (overridable in tests).</summary>
    public static string BaseUrl { get; set; } = "https://license.patu.example";

    /// <summary>
    /// The client is shared by all calls. Its 30-second timeout surfaces as TaskCanceledException,
    /// which every caller catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly MailStore _store;
    private readonly string _markerPath;

    public Licensing(MailStore store, string markerPath)
    {
        _store = store;
        _markerPath = markerPath;
    }

    /// <summary>
    /// Where the trial-start sidecar lives: a file in the local application
    /// data folder, outside the profile.
    /// </summary>
    public static string DefaultMarkerPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     Naming.DataFolder(), Naming.Marker());

    /// <summary>
    /// The trial start recorded in the sidecar, as Unix seconds, or 0 when it
    /// is absent or cannot be read.
    /// </summary>
    private long ReadMarker()
    {
        try
        {
            // The text is trimmed so a trailing newline in the sidecar still parses.
            return File.Exists(_markerPath)
                && long.TryParse(File.ReadAllText(_markerPath).Trim(), out var seconds)
                ? seconds
                : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;   // nothing recorded, or the sidecar could not be read
        }
    }

    /// <summary>
    /// Stamp the sidecar with the trial start in Unix seconds, creating the
    /// directory as needed. A failed write only means the sidecar stays absent
    /// and the profile's record remains what anchors the trial, so the error
    /// is swallowed.
    /// </summary>
    private void WriteMarker(long seconds)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_markerPath)!);
            File.WriteAllText(_markerPath, seconds.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The trial's start, which anchors its 30 days. It is read from the
    /// profile's settings table and from the sidecar (see
    /// <see cref="DefaultMarkerPath"/>): when both hold a start the earlier
    /// one is taken, when only one does that one is taken, and when neither
    /// does the trial starts now. Any anchor that differs from the result is
    /// rewritten with it.
    /// </summary>
    public DateTimeOffset GetTrialStart(DateTimeOffset now)
    {
        // A missing or non-numeric setting counts as 0, meaning no record.
        var fromDb = long.TryParse(_store.GetSetting(SettingsKeys.TrialStartedAt), out var started)
            ? started : 0;
        var fromMarker = ReadMarker();
        // When both anchors hold a positive start the earlier wins. Otherwise Max picks the only
        // positive one, or 0 when neither does. For example, a settings value of 1000 with a
        // marker of 0 gives 1000, and 1000 with 900 gives 900.
        var start = fromDb > 0 && fromMarker > 0 ? Math.Min(fromDb, fromMarker)
                                                 : Math.Max(fromDb, fromMarker);
        // A zero or negative result means no usable record, so the trial begins now.
        if (start <= 0)
            start = now.ToUnixTimeSeconds();

        // Both anchors are rewritten whenever they differ from the result, including on the very
        // first call. After that, deleting either one is repaired from the other.
        if (fromDb != start) _store.SetSetting(SettingsKeys.TrialStartedAt, start.ToString());
        if (fromMarker != start) WriteMarker(start);

        return DateTimeOffset.FromUnixTimeSeconds(start);
    }

    /// <summary>
    /// Whether a paid license is active: the stored status is active and a
    /// license key is stored.
    /// </summary>
    public bool IsLicensed =>
        _store.GetSetting(SettingsKeys.LicenseStatus) == SettingsKeys.StatusActive
        && !string.IsNullOrEmpty(_store.GetSetting(SettingsKeys.LicenseKey));

    public string LicenseKey => _store.GetSetting(SettingsKeys.LicenseKey) ?? "";
    public string LicensedTo => _store.GetSetting(SettingsKeys.LicensedTo) ?? "";

    /// <summary>
    /// Days left in the trial: <c>-1</c> for a license (no expiry), 0 once
    /// expired. The elapsed time comes from the trial's recorded start.
    /// </summary>
    public int TrialDaysLeft(DateTimeOffset now)
    {
        // A license returns -1 before the trial start is read, so no anchors are written while
        // licensed.
        if (IsLicensed) return -1;
        var start = GetTrialStart(now);
        // A start further ahead of the clock than the tolerance means the
        // clock was set back, so the trial counts as expired.
        if (now < start.AddDays(-ClockToleranceDays))
            return 0;
        var remaining = (start.AddDays(TrialDays) - now).TotalDays;
        // Ceiling counts a partial day as a whole one, so 29.1 days left reports 30 and 0.01
        // reports 1. Only zero or less reports 0, which is what IsTrialExpired tests.
        return remaining <= 0 ? 0 : (int)Math.Ceiling(remaining);
    }

    /// <summary>
    /// A license's -1 never equals 0, so a licensed profile is never expired.
    /// </summary>
    public bool IsTrialExpired(DateTimeOffset now) => TrialDaysLeft(now) == 0;

    /// <summary>
    /// A stable id for this machine: the hardware address of the fastest
    /// running interface that is neither loopback nor tunnel, or the
    /// unidentifiable sentinel when none can be read.
    /// </summary>
    public static string MachineId()
    {
        try
        {
            var addr = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                            && n.NetworkInterfaceType is not (
                                System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                                or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel))
                .Where(n => n.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .OrderByDescending(n => n.Speed)
                .FirstOrDefault();
            // PhysicalAddress.ToString gives the address as hex digits without separators.
            return addr == null ? Naming.UnknownDevice() : addr.GetPhysicalAddress().ToString();
        }
        catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException
                                     or PlatformNotSupportedException)
        {
            return Naming.UnknownDevice();
        }
    }

    // -------------------- service calls --------------------

    /// <summary>POST a JSON body; return the response's top-level fields as text.</summary>
    private static async Task<Dictionary<string, string>> PostAsync(
        string path, Dictionary<string, string> fields, CancellationToken ct)
    {
        // The HTTP status is not checked. An error response's JSON body is still parsed, so the
        // service's error code reaches the caller.
        using var resp = await Http.PostAsJsonAsync(BaseUrl.TrimEnd('/') + path, fields, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Each top-level value becomes text, and nested objects or arrays keep their raw JSON
            // text.
            return doc.RootElement.EnumerateObject().ToDictionary(
                p => p.Name, p => JsonElementText(p.Value));
        }
        catch (JsonException)
        {
            throw new InvalidOperationException(Naming.ServiceResponseInvalid());
        }
    }

    /// <summary>
    /// The user-facing message for a service error code; any code not known
    /// here gets a generic message.
    /// </summary>
    private static string ServiceMessage(string code) => code switch
    {
        _ when code == Naming.CodeRevoked() => Naming.ErrRevoked(),
        _ when code == Naming.CodeMachineMismatch() => Naming.ErrMachineMismatch(),
        _ when code == Naming.CodeUnknownKey() => Naming.ErrUnknownKey(),
        _ when code == Naming.CodeLimitReached() => Naming.ErrLimitReached(),
        _ => Naming.ErrUnknown(),
    };

    /// <summary>
    /// Register a purchased license key on this computer. The key is trimmed
    /// and sent with this machine's id to the signing service; on success the
    /// key, the licensee and an active status are stored. Throws
    /// InvalidOperationException with a user-facing message for an empty key,
    /// an unreachable service, or a key the service did not accept.
    /// </summary>
    public async Task RegisterAsync(string licenseKey, CancellationToken ct = default)
    {
        // The key is trimmed before the empty check, so a key of only spaces is rejected.
        licenseKey = licenseKey.Trim();
        if (licenseKey.Length == 0)
            throw new InvalidOperationException(Naming.KeyUnrecognized());
        Dictionary<string, string> r;
        try
        {
            r = await PostAsync(Naming.PathLicenseRegister(),
                new()
                {
                    ["product"] = ProductId,
                    ["license_key"] = licenseKey,
                    ["machine_id"] = MachineId(),
                }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new InvalidOperationException(Naming.ServiceUnexplained());
        }
        // A reply without a status field counts as not accepted.
        var ok = (r.GetValueOrDefault(Naming.FieldStatus()) ?? Naming.EmptyValue())
            == Naming.StatusOk();
        if (!ok)
            throw new InvalidOperationException(
                ServiceMessage(r.GetValueOrDefault(Naming.FieldError()) ?? Naming.EmptyValue()));

        // All four settings are written in one InTransaction call. IsLicensed needs both the
        // status and the key.
        _store.InTransaction(() =>
        {
            _store.SetSetting(SettingsKeys.LicenseKey, licenseKey);
            _store.SetSetting(SettingsKeys.LicensedTo,
                r.GetValueOrDefault(Naming.FieldCustomer()) ?? Naming.EmptyValue());
            _store.SetSetting(SettingsKeys.LicenseStatus, SettingsKeys.StatusActive);
            // Stamping the check time at registration puts the first recheck 30 days later.
            _store.SetSetting(SettingsKeys.CheckedAt,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        });
    }

    /// <summary>
    /// Re-verify the stored license against the signing service, at most once
    /// every 30 days. Returns true only when the service confirms that the
    /// license has been revoked; the license is then marked revoked in local
    /// state. Any other answer, a service error or being offline returns false
    /// and leaves the stored license as it is.
    /// </summary>
    public async Task<bool> RecheckAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        // A revoked license fails IsLicensed, so no further rechecks are made for it.
        if (!IsLicensed) return false;
        var last = long.TryParse(_store.GetSetting(SettingsKeys.CheckedAt), out var c) ? c : 0;
        // With no recorded check, last is 0 and the difference far exceeds 30 days (2,592,000
        // seconds), so the first call after a missing CheckedAt always contacts the service.
        if (now.ToUnixTimeSeconds() - last < 30 * 86400L) return false;

        try
        {
            var r = await PostAsync(Naming.PathLicenseStatus(),
                new()
                {
                    ["product"] = ProductId,
                    ["license_key"] = LicenseKey,
                }, ct).ConfigureAwait(false);
            var ok = r.GetValueOrDefault(Naming.FieldStatus())
                == Naming.StatusOk();
            var revoked = ok
                ? r.GetValueOrDefault(SettingsKeys.StatusRevoked) == Naming.ValueTrue()
                : r.GetValueOrDefault(Naming.FieldError()) == Naming.CodeRevoked();
            // A service error leaves CheckedAt untouched, so the next call tries again instead of
            // waiting 30 days.
            if (!ok && !revoked) return false;          // service error — leave as is
            // Only a definite answer, either confirmed or revoked, restarts the 30-day window.
            _store.SetSetting(SettingsKeys.CheckedAt, now.ToUnixTimeSeconds().ToString());
            if (revoked)
                _store.SetSetting(SettingsKeys.LicenseStatus, SettingsKeys.StatusRevoked);
            return revoked;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            return false;   // offline — keep the cached verdict
        }
    }

    /// <summary>
    /// Where to buy a license, as reported by the signing service; empty when
    /// the service gives no https address or cannot be reached.
    /// </summary>
    public static async Task<string> GetSalesUrlAsync(CancellationToken ct = default)
    {
        try
        {
            var r = await PostAsync(Naming.PathSales(),
                new() { ["product"] = ProductId }, ct).ConfigureAwait(false);
            if (r.GetValueOrDefault(Naming.FieldStatus()) != Naming.StatusOk())
                return Naming.EmptyValue();
            var url = r.GetValueOrDefault(Naming.FieldSalesUrl());
            // If the sales field is missing or empty, the generic url field is tried instead.
            if (string.IsNullOrEmpty(url))
                url = r.GetValueOrDefault(Naming.FieldUrl()) ?? Naming.EmptyValue();
            // Only an address beginning with the https prefix is returned, compared
            // case-insensitively. Anything else yields the empty value.
            return url.StartsWith(Naming.PrefixHttps(), StringComparison.OrdinalIgnoreCase)
                ? url : Naming.EmptyValue();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            return Naming.EmptyValue();   // offline — caller falls back to its own page
        }
    }

    /// <summary>Render a JSON element as text (strings unquoted).</summary>
    private static string JsonElementText(JsonElement el) =>
        el.ValueKind == JsonValueKind.String ? el.GetString() ?? Naming.EmptyValue() : el.ToString();
}
