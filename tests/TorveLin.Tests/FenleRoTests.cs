/*
 * Exercises the local licence store of MelrerexLicense through its public calls: starting a trial,
 * the cases that make a stored licence unusable, refusal of malformed keys, and syncing then
 * clearing a dashboard licence. Every test resets the shared profile first, and some edit the
 * licence file directly, so the class sits in the "profile" collection, whose tests xUnit runs one
 * at a time.
 */
using System.Text.Json;
using FenleRo;

namespace TorveLin.Tests;

[Collection("profile")]
public class FenleRoTests
{
    private static string LicenseFile => Path.Combine(TestSupport.LocalAppData, "MelrerexSuite", "melrerex_license.json");

    /// <summary>
    /// Loads the stored licence as string fields, replaces one of them and writes the file back, so
    /// a single field can be changed without going through the library.
    /// </summary>
    private static void Rewrite(string key, string value)
    {
        var data = MelrerexLicense.GetLicenseInfo()!;
        data[key] = value;
        File.WriteAllText(LicenseFile, JsonSerializer.Serialize(data));
    }

    [Fact]
    public void StartedTrialIsUsableForFifteenDays()
    {
        TestSupport.ResetProfile();
        Assert.False(MelrerexLicense.HasUsableLicense());

        Assert.True(MelrerexLicense.StartTrialLocal("Ali Veli", "ali@mail.example", "0555", "TorveLin"));
        Assert.True(MelrerexLicense.HasUsableLicense());
        var info = MelrerexLicense.GetLicenseInfo()!;
        Assert.Equal(("trial", MelrerexLicense.GetDeviceId()), (info["status"], info["deviceId"]));
        // The lower bound of 14.9 days leaves room for the time that passes between starting the
        // trial and this check.
        Assert.InRange(DateTime.Parse(info["trialEnd"]) - DateTime.Now, TimeSpan.FromDays(14.9), TimeSpan.FromDays(15));
    }

    [Fact]
    public void ExpiredForeignOrDisabledLicencesAreNotUsable()
    {
        // Each case starts a fresh trial and spoils one field: an end one minute in the past,
        // another device id, or a disabled status. The key is the assert message, so it names the
        // failing case.
        foreach (var (key, value) in new[] { ("trialEnd", DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss")), ("deviceId", "MELREREX-0000000000000000"), ("status", "disabled") })
        {
            TestSupport.ResetProfile();
            MelrerexLicense.StartTrialLocal("Ali Veli", "ali@mail.example", "0555");
            Rewrite(key, value);
            Assert.False(MelrerexLicense.HasUsableLicense(), key);
        }
    }

    [Fact]
    public void ActivateLocalRefusesMalformedKeys()
    {
        TestSupport.ResetProfile();
        // The refused keys are an empty one, a short one, one with another prefix, and one made of
        // punctuation.
        foreach (var key in new[] { "", "MELREREX-ABC-123", "SAFIR-ABCDEFGHIJKLMNOPQRSTUVWXYZ", "MELREREX-!!!!!!!!!!!!!!!!!!!!!!!!" })
            Assert.False(MelrerexLicense.ActivateLocal(key, "TorveLin"), key);
        Assert.Null(MelrerexLicense.GetLicenseInfo());
        Assert.False(MelrerexLicense.HasUsableLicense());
    }

    [Fact]
    public void DashboardSyncKeepsTheTrialFieldsAndClearingDisables()
    {
        TestSupport.ResetProfile();
        MelrerexLicense.StartTrialLocal("Ali Veli", "ali@mail.example", "0555");
        var trial = MelrerexLicense.GetLicenseInfo()!;

        // An active licence whose end date passed a day ago is synced and stored, yet it is not
        // usable.
        Assert.True(MelrerexLicense.SyncDashboardLicense("TorveLin", "", DateTimeOffset.Now.AddDays(-1)));
        var synced = MelrerexLicense.GetLicenseInfo()!;
        Assert.Equal((trial["fullName"], trial["email"], trial["trialStart"]), (synced["fullName"], synced["email"], synced["trialStart"]));
        Assert.Equal(("active", "SUITE_LICENSE"), (synced["status"], synced["model"]));
        Assert.False(MelrerexLicense.HasUsableLicense());

        Assert.True(MelrerexLicense.ClearLocalActivation("TorveLin"));
        var cleared = MelrerexLicense.GetLicenseInfo()!;
        Assert.Equal(("disabled", false), (cleared["status"], cleared.ContainsKey("fullName")));
        Assert.False(MelrerexLicense.HasUsableLicense());
    }
}
