/*
 * Tests MelrerexLicenseHubService over a fresh temporary folder in each test. The tests cover
 * building the app list from an inventory file with saved states laid over it, posting pending
 * changes to a main site served by LocalHttpServer, grouping apps into families, and the order in
 * which CheckLicense applies its rules.
 */
using System.Text;
using System.Text.Json;
using TorveLin.MelrerexLicenseHub.Models;
using TorveLin.MelrerexLicenseHub.Services;

namespace TorveLin.Tests;

public class HubTests
{
    /// <summary>
    /// Writes the given objects as the current inventory JSON under Data/Inventory in a new folder
    /// and opens a hub there, so no two tests share saved state.
    /// </summary>
    private static MelrerexLicenseHubService HubWith(params object[] inventory)
    {
        var folder = TestSupport.NewFolder();
        var inventoryFolder = Directory.CreateDirectory(Path.Combine(folder, "Data", "Inventory")).FullName;
        File.WriteAllText(Path.Combine(inventoryFolder, "melrerex_exe_inventory_current.json"), JsonSerializer.Serialize(inventory));
        return new MelrerexLicenseHubService(folder);
    }

    [Fact]
    public void LoadAppsAppliesSavedStatesOverTheInventory()
    {
        // "zip" and "ZIP" differ only in case and are expected to merge into one entry that takes
        // the later record's name, version and spelling. "usb" is shown as passive although its
        // status reads stable, because it is inactive.
        var hub = HubWith(
            new { appId = "zip", appFamilyId = "b", displayName = "Zip eski", version = "1.0", status = "stable", lastSeenAt = "2026-01-01T00:00:00Z" },
            new { appId = "ZIP", appFamilyId = "b", displayName = "Zip", version = "2.0", status = "stable", lastSeenAt = "2026-06-01T00:00:00Z" },
            new { appId = "usb", appFamilyId = "a", displayName = "Usb", status = "stable", isActive = false },
            new { appId = "pdf", appFamilyId = "c", displayName = "Pdf", status = "new_app_detected" });

        var apps = hub.LoadApps();
        Assert.Equal(["usb", "ZIP", "pdf"], apps.Select(x => x.AppId));
        Assert.Equal(("Zip", "2.0", "stable"), (apps[1].DisplayName, apps[1].Version, apps[1].Status));
        Assert.Equal("passive", apps[0].Status);
        Assert.All(apps, x => Assert.False(x.PendingSync));

        hub.SetAppActive("usb", true);
        hub.SetAppActive("pdf", false);
        hub.MarkAppDeleted("zip");
        apps = hub.LoadApps();
        // After the changes, the deleted app is expected last, and every changed app stays
        // PendingSync until a sync succeeds.
        Assert.Equal(["usb", "pdf", "ZIP"], apps.Select(x => x.AppId));
        Assert.Equal(["active", "passive", "deleted"], apps.Select(x => x.Status));
        Assert.Equal([true, false, false], apps.Select(x => x.IsActive));
        Assert.True(apps[2].IsDeleted);
        Assert.All(apps, x => Assert.True(x.PendingSync));

        // Reactivating by the lower-case id reaches the "ZIP" entry and clears its deleted flag.
        hub.SetAppActive("zip", true);
        Assert.False(hub.LoadApps().Single(x => x.AppId == "ZIP").IsDeleted);
    }

    [Fact]
    public async Task SyncClearsPendingOnlyWhenTheMainSiteAccepts()
    {
        var hub = HubWith(new { appId = "zip", appFamilyId = "zip", displayName = "Zip" });
        hub.MarkAppDeleted("zip");
        var status = 500;
        var posted = "";
        using var site = new LocalHttpServer((path, body) =>
        {
            posted = body;
            return (path == "/api/inventory/import" ? status : 404, Encoding.UTF8.GetBytes(status == 200 ? "" : "hata"));
        });

        // With the site answering 500, the call throws and the deletion stays pending. The posted
        // body is indented JSON, hence the space after the colon.
        await Assert.ThrowsAsync<HttpRequestException>(() => hub.SyncAppsWithMainSiteAsync(new Uri(site.Url)));
        Assert.True(hub.LoadApps()[0].PendingSync);
        Assert.Contains("\"isDeleted\": true", posted);

        // Once the site answers 200, the same call returns its completion message and clears the
        // pending flag, and the deleted status remains.
        status = 200;
        Assert.Equal("Ana site senkronizasyonu tamamlandi.", await hub.SyncAppsWithMainSiteAsync(new Uri(site.Url)));
        Assert.False(hub.LoadApps()[0].PendingSync);
        Assert.Equal("deleted", hub.LoadApps()[0].Status);
    }

    [Fact]
    public void BuildFamiliesGroupsAppsByFamily()
    {
        // Family ids and app ids are matched without regard to case. A family takes its name from
        // a product name when one of its apps has one. It counts as active when any app is, here
        // zippro, which leaves IsActive at its default.
        var families = new MelrerexLicenseHubService(TestSupport.NewFolder()).BuildFamilies(
        [
            new ExeInventoryRecord { AppId = "zip", AppFamilyId = "zip", IsActive = false },
            new ExeInventoryRecord { AppId = "zippro", AppFamilyId = "ZIP", ProductName = "Melrerex Zip" },
            new ExeInventoryRecord { AppId = "ZipPro", AppFamilyId = "zip", IsActive = false },
            new ExeInventoryRecord { AppId = "usb", AppFamilyId = "usb", IsActive = false }
        ]);

        Assert.Equal(["usb", "zip"], families.Select(x => x.AppFamilyId));
        Assert.Equal(["usb", "Melrerex Zip"], families.Select(x => x.FamilyName));
        Assert.Equal(["zip", "zippro"], families[1].Apps);
        Assert.Equal([false, true], families.Select(x => x.IsActive));
    }

    [Fact]
    public void CheckLicenseAppliesItsRulesInOrder()
    {
        var hub = new MelrerexLicenseHubService(TestSupport.NewFolder());
        var package = hub.GetDefaultPackages().Single(x => x.PackageId == "melrerex-suite-pro");
        // The defaults describe a passing request: a family in the pro package, version 2.0 above
        // the minimum 1.10, a licence for HW1 ending in 30 days, and an active user. Each call
        // changes only what its case needs.
        LicenseCheckResult Check(string family = "safirzip", string version = "2.0", int devices = 0, bool killed = false, int endDays = 30, string hwid = "HW1", bool user = true) =>
            hub.CheckLicense(
                new LicenseCheckRequest { AppId = "x", AppFamilyId = family, AppVersion = version, Device = new DeviceFingerprint { Hwid = hwid } },
                new MelrerexLicense { Status = "active", EndDate = DateTimeOffset.UtcNow.AddDays(endDays), DeviceIds = ["HW1"] },
                package, user, true, devices, killed, "1.10");

        Assert.Equal("allowed", Check().Code);
        Assert.Equal("allowed", Check(devices: 3).Code);
        // A known device passes at any count, while a new one is refused at 3 devices and allowed
        // at 2.
        Assert.Equal("device_limit_exceeded", Check(devices: 3, hwid: "HW9").Code);
        Assert.Equal("allowed", Check(devices: 2, hwid: "HW9").Code);
        Assert.Equal("app_not_in_package", Check(family: "safirteknik", killed: true).Code);
        var killed = Check(killed: true, version: "1.0");
        Assert.Equal("remote_killed", killed.Code);
        Assert.True(killed.RemoteKilled);
        // Versions compare by number, not as text: 1.9 is below 1.10, although the string "1.9"
        // sorts after "1.10".
        var old = Check(version: "1.9");
        Assert.Equal(("version_unsupported", true, false), (old.Code, old.RequiresUpdate, old.Allowed));
        Assert.Equal("allowed", Check(version: "1.10").Code);
        // Expiry is reported before remote kill and device limit, and an inactive user is reported
        // before expiry.
        var expired = Check(endDays: -1, killed: true, devices: 3, hwid: "HW9");
        Assert.Equal(("license_expired", true), (expired.Code, expired.RequiresRenewal));
        Assert.Equal("user_inactive", Check(endDays: -1, user: false).Code);
    }
}
