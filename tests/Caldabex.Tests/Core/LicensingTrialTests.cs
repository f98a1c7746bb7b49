/*
 * Checks the trial clock kept by Licensing, which records the trial start as Unix seconds in two
 * anchors, a settings row and a marker file, and goes by the earlier of the two. Reads rewrite
 * whichever anchor is later or missing, so deleting or spoiling one does not restart the trial.
 * The tests also pin the thirty-day length, the rounding of partial days, the slack allowed for a
 * clock set back, and the refusal of an empty key.
 */
using Caldabex.Core;
using Xunit;

namespace Caldabex.Tests.Core;

public class LicensingTrialTests
{
    static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    static string Secs(DateTimeOffset d) => d.ToUnixTimeSeconds().ToString();

    [Fact]
    public void NewTrial_IsRecordedInBothAnchors_AndRunsThirtyDays()
    {
        using var t = new TempStore();
        // The marker sits in a directory that does not exist yet, so the first GetTrialStart has
        // to create it before writing the file.
        string marker = Path.Combine(t.Dir, "outside", Naming.Marker());
        var lic = new Licensing(t.Store, marker);

        Assert.Equal(Now, lic.GetTrialStart(Now));
        Assert.Equal(Secs(Now), t.Store.GetSetting(SettingsKeys.TrialStartedAt));
        Assert.Equal(Secs(Now), File.ReadAllText(marker));
        Assert.False(lic.IsLicensed);
        Assert.Equal(30, lic.TrialDaysLeft(Now));
        // Partial days round up: 30 minus 29.5 leaves half a day, which is reported as 1.
        Assert.Equal(1, lic.TrialDaysLeft(Now.AddDays(29.5)));
        Assert.False(lic.IsTrialExpired(Now.AddDays(29.9)));
        Assert.True(lic.IsTrialExpired(Now.AddDays(30)));
    }

    [Fact]
    public void EarlierAnchorWins_AndAMissingAnchorIsRewritten()
    {
        using var t = new TempStore();
        string marker = Path.Combine(t.Dir, "trial.marker");
        var lic = new Licensing(t.Store, marker);
        t.Store.SetSetting(SettingsKeys.TrialStartedAt, Secs(Now.AddDays(-10)));
        File.WriteAllText(marker, Secs(Now.AddDays(-20)));

        // The marker's 20 days back beats the row's 10, so 30 minus 20 leaves 10 days, and the row
        // is moved back to match the marker.
        Assert.Equal(10, lic.TrialDaysLeft(Now));
        Assert.Equal(Secs(Now.AddDays(-20)), t.Store.GetSetting(SettingsKeys.TrialStartedAt));

        t.Store.SetSetting(SettingsKeys.TrialStartedAt, Secs(Now.AddDays(-25)));   // now the settings row is earlier
        Assert.Equal(Now.AddDays(-25), lic.GetTrialStart(Now));
        Assert.Equal(Secs(Now.AddDays(-25)), File.ReadAllText(marker));

        File.Delete(marker);                                                       // deleting one anchor does not restart
        // This call also rewrites the deleted marker from the settings row, which is what lets the
        // next step survive the row being cleared.
        Assert.Equal(5, lic.TrialDaysLeft(Now));
        t.Store.SetSetting(SettingsKeys.TrialStartedAt, null);
        Assert.Equal(5, new Licensing(t.Reopen(), marker).TrialDaysLeft(Now));
        Assert.Equal(Secs(Now.AddDays(-25)), t.Store.GetSetting(SettingsKeys.TrialStartedAt));

        File.WriteAllText(marker, "garbage");                                      // an unreadable marker counts as absent
        Assert.Equal(5, new Licensing(t.Store, marker).TrialDaysLeft(Now));
    }

    [Fact]
    public void ClockSetBack_CountsAsExpired()
    {
        using var t = new TempStore();
        var lic = new Licensing(t.Store, Path.Combine(t.Dir, "trial.marker"));
        lic.GetTrialStart(Now);
        // Two days back still counts as running and four days back as expired, so the allowed
        // slack lies between the two.
        Assert.False(lic.IsTrialExpired(Now.AddDays(-2)));                         // within the tolerance
        Assert.True(lic.IsTrialExpired(Now.AddDays(-4)));
    }

    [Fact]
    public async Task EmptyKey_IsRefusedWithoutLicensing()
    {
        using var t = new TempStore();
        var lic = new Licensing(t.Store, Path.Combine(t.Dir, "trial.marker"));
        lic.GetTrialStart(Now);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => lic.RegisterAsync("   ", TestContext.Current.CancellationToken));
        Assert.Equal(Naming.KeyUnrecognized(), ex.Message);
        t.Store.SetSetting(SettingsKeys.LicenseStatus, SettingsKeys.StatusActive);   // a status without a key is no licence
        Assert.False(lic.IsLicensed);
        // Thirty-one days in, the count stops at zero instead of going negative.
        Assert.Equal(0, lic.TrialDaysLeft(Now.AddDays(31)));
    }
}
