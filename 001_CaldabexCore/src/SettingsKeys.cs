namespace Caldabex.Core;

/// <summary>Names of the settings rows that the trial and the licence keep in the store.</summary>
public static class SettingsKeys
{
    public const string TrialStartedAt = "trial.started_at";
    public const string LicenseKey = "license.key";
    public const string LicensedTo = "license.licensed_to";
    public const string LicenseStatus = "license.status";
    public const string CheckedAt = "license.checked_at";
    public const string StatusActive = "active";
    public const string StatusRevoked = "revoked";
}
