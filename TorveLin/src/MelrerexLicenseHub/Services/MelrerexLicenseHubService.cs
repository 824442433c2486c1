/*
 * Reads a JSON inventory of discovered executables and merges it with a per-app state JSON kept
 * beside it to produce dashboard rows, family groupings, a sync to a main site and license
 * decisions. Both files are found through ResolveInventoryFile, so the state file sits in
 * whichever directory held the inventory, or under the constructor's Data/Inventory when none was
 * found. SetAppActive and MarkAppDeleted write state entries marked pending, and
 * SyncAppsWithMainSiteAsync posts the merged rows, then clears those flags. Every state change
 * reads the whole state file and writes it back in full.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TorveLin.MelrerexLicenseHub.Models;
using TorveLin.MelrerexLicenseHub.Sdk;

namespace TorveLin.MelrerexLicenseHub.Services;

public sealed class MelrerexLicenseHubService
{
    public const string SystemName = "Melrerex License Hub";
    public const string CoreSdkName = "MelrerexCore SDK";
    public const string AdSdkName = "MelrerexAdSDK";
    public const string SuperAdminEmail = "superadmin@hub.example";

    /// <summary>
    /// First place searched for inventory files, and the fallback folder for the state file when no
    /// inventory file exists.
    /// </summary>
    private readonly string _inventoryDirectory;

    public MelrerexLicenseHubService(string baseDirectory)
    {
        _inventoryDirectory = Path.Combine(baseDirectory, "Data", "Inventory");
    }

    /// <summary>
    /// ResolveInventoryFile returns null when nothing is found, and File.Exists(null) is false, so
    /// a missing inventory yields an empty list. A JSON null literal also gives an empty list,
    /// while malformed JSON throws from the deserializer.
    /// </summary>
    public IReadOnlyList<ExeInventoryRecord> LoadCurrentInventory()
    {
        var path = ResolveInventoryFile("melrerex_exe_inventory_current.json");
        if (!File.Exists(path))
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<ExeInventoryRecord>>(File.ReadAllText(path), JsonOptions.Default) ?? [];
    }

    /// <summary>
    /// Candidates are tried in order: the constructor's folder, the working directory's
    /// Data/Inventory, then the application base directory and each of its parents up to the root.
    /// For a base directory C:\a\b\bin the walk adds bin, b, a and C:\ in that order. The first
    /// existing file wins, and null means none matched.
    /// </summary>
    public string? ResolveInventoryFile(string fileName)
    {
        var candidates = new List<string>
        {
            Path.Combine(_inventoryDirectory, fileName),
            Path.Combine(Directory.GetCurrentDirectory(), "Data", "Inventory", fileName)
        };

        for (var current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); current is not null; current = current.Parent)
        {
            candidates.Add(Path.Combine(current.FullName, "Data", "Inventory", fileName));
        }

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Families group case-insensitively, with the key spelled as in the first record met. The name
    /// comes from the first record with a non-blank product name, falling back to the id. A family
    /// counts as active if any of its records is active.
    /// </summary>
    public IReadOnlyList<AppFamily> BuildFamilies(IEnumerable<ExeInventoryRecord> inventory)
    {
        return inventory
            .GroupBy(x => x.AppFamilyId, StringComparer.OrdinalIgnoreCase)
            .Select(group => new AppFamily
            {
                AppFamilyId = group.Key,
                FamilyName = group.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.ProductName))?.ProductName ?? group.Key,
                Description = "Auto-discovered Melrerex application family",
                Apps = group.Select(x => x.AppId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                PackageGroup = "Melrerex Suite",
                IsActive = group.Any(x => x.IsActive)
            })
            .OrderBy(x => x.AppFamilyId)
            .ToList();
    }

    public IReadOnlyList<AppDashboardItem> LoadApps()
    {
        var states = LoadAppStates();
        return LoadCurrentInventory()
            .GroupBy(x => x.AppId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // OrderByDescending is stable, so among records with equal LastSeenAt the one
                // earliest in the file is kept.
                var app = group.OrderByDescending(x => x.LastSeenAt).First();
                states.TryGetValue(app.AppId, out var state);
                var isDeleted = state?.IsDeleted ?? false;
                // With no state entry, the inventory's IsActive applies.
                var isActive = state?.IsActive ?? app.IsActive;
                // Precedence is a non-blank override, then "deleted", then "passive" for an
                // inactive app, else the inventory status. For example, a state entry with
                // IsActive false and no override yields "passive".
                var status = !string.IsNullOrWhiteSpace(state?.StatusOverride)
                    ? state.StatusOverride
                    : isDeleted ? "deleted" : isActive ? app.Status : "passive";
                return new AppDashboardItem
                {
                    AppId = app.AppId,
                    AppFamilyId = app.AppFamilyId,
                    DisplayName = app.DisplayName,
                    ExecutableName = app.ExecutableName,
                    Version = app.Version,
                    Status = status,
                    IsActive = isActive,
                    IsDeleted = isDeleted,
                    PendingSync = state?.PendingSync ?? false,
                    DownloadUrl = app.DownloadUrl,
                    CurrentPath = app.CurrentPath,
                    ShortHash = app.ShortHash
                };
            })
            .OrderBy(x => x.IsDeleted)
            .ThenBy(x => x.AppFamilyId)
            .ThenBy(x => x.ExecutableName)
            .ToList();
    }

    /// <summary>
    /// Any toggle also clears IsDeleted, so activating or deactivating a deleted app restores it.
    /// Only apps present in the inventory ever appear in LoadApps, whatever the state file holds.
    /// </summary>
    public void SetAppActive(string appId, bool isActive)
    {
        var states = LoadAppStates();
        if (!states.TryGetValue(appId, out var state))
        {
            state = new AppDashboardState { AppId = appId };
        }

        state.IsActive = isActive;
        state.IsDeleted = false;
        state.StatusOverride = isActive ? "active" : "passive";
        state.PendingSync = true;
        state.UpdatedAt = DateTimeOffset.UtcNow;
        states[appId] = state;
        SaveAppStates(states);
    }

    /// <summary>
    /// The entry is kept rather than removed, so LoadApps still lists the app, as deleted, and the
    /// deletion can be synced.
    /// </summary>
    public void MarkAppDeleted(string appId)
    {
        var states = LoadAppStates();
        if (!states.TryGetValue(appId, out var state))
        {
            state = new AppDashboardState { AppId = appId };
        }

        state.IsActive = false;
        state.IsDeleted = true;
        state.StatusOverride = "deleted";
        state.PendingSync = true;
        state.UpdatedAt = DateTimeOffset.UtcNow;
        states[appId] = state;
        SaveAppStates(states);
    }

    public async Task<string> SyncAppsWithMainSiteAsync(Uri mainSiteUri, CancellationToken cancellationToken = default)
    {
        // This is taken before LoadApps reads state, so the cutoff never falls after the snapshot
        // that was sent.
        var loadedAt = DateTimeOffset.UtcNow;
        var apps = LoadApps();
        var request = new
        {
            systemName = SystemName,
            importedByEmail = SuperAdminEmail,
            importedAt = DateTimeOffset.UtcNow,
            apps
        };

        using var httpClient = new HttpClient { BaseAddress = mainSiteUri };
        var json = JsonSerializer.Serialize(request, JsonOptions.Default);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await httpClient.PostAsync("/api/inventory/import", content, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A non-success status throws here, before any flag is cleared, so every entry stays
        // pending for the next attempt.
        response.EnsureSuccessStatusCode();

        // Reload state after the POST rather than reuse the copy read by LoadApps, so toggles
        // saved meanwhile are kept; only entries not changed since LoadApps are cleared, so a
        // change made during the request stays pending.
        var states = LoadAppStates();
        foreach (var key in states.Keys.ToList())
        {
            if (states[key].UpdatedAt <= loadedAt) states[key].PendingSync = false;
        }

        SaveAppStates(states);
        return string.IsNullOrWhiteSpace(body)
            ? "Ana site senkronizasyonu tamamlandi."
            : body;
    }

    /// <summary>
    /// In CheckLicense, a DeviceLimit of 0 skips the device check and "*" admits every app.
    /// UserLimit is not consulted by this class.
    /// </summary>
    public IReadOnlyList<LicensePackage> GetDefaultPackages()
    {
        return
        [
            new LicensePackage { PackageId = "melrerex-suite-lite", PackageName = "Melrerex Suite Lite", AllowedAppFamilies = ["safircleanpro", "safirusb", "safirzip", "safirpdf", "safirqr", "safirnote"], DeviceLimit = 1, UserLimit = 1 },
            new LicensePackage { PackageId = "melrerex-suite-pro", PackageName = "Melrerex Suite Pro", AllowedAppFamilies = ["safircleanpro", "safirusb", "safirscan", "safiruninstall", "safirnet", "safirzip", "safirpdf", "safirqr", "safirbackup", "safirpass", "safirconvert", "safiriso"], DeviceLimit = 3, UserLimit = 1 },
            new LicensePackage { PackageId = "melrerex-suite-business", PackageName = "Melrerex Suite Business", AllowedAppFamilies = ["safirteknik", "safirotoservis", "safirrandevu", "safirapartman", "safirotopark", "safirstok", "safirdesk", "safirbackup", "safirpdf", "safirqr"], DeviceLimit = 10, UserLimit = 5 },
            new LicensePackage { PackageId = "melrerex-suite-enterprise", PackageName = "Melrerex Suite Enterprise", AllowedAppFamilies = ["*"], AllowedApps = ["*"], DeviceLimit = 0, UserLimit = 0 }
        ];
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: user, company, license status,
    /// expiry, device limit, package membership, remote kill, then minimum version. For example, an
    /// expired license that is also remote-killed returns license_expired with RemoteKilled left
    /// unset.
    /// </summary>
    public LicenseCheckResult CheckLicense(LicenseCheckRequest request, MelrerexLicense license, LicensePackage package, bool userActive, bool companyActive, int registeredDeviceCount, bool remoteKilled, string? minimumVersion)
    {
        if (!userActive) return LicenseCheckResult.Deny("user_inactive", "Kullanici hesabi aktif degil.");
        if (!companyActive) return LicenseCheckResult.Deny("company_inactive", "Firma hesabi aktif degil.");
        if (!license.Status.Equals("active", StringComparison.OrdinalIgnoreCase)) return LicenseCheckResult.Deny("license_inactive", "Lisans aktif degil.");
        if (DateTimeOffset.UtcNow > license.EndDate) return LicenseCheckResult.Deny("license_expired", "Lisans sureniz sona ermistir.");
        // A device already listed on the license passes even when the limit is reached. With a
        // limit of 3 and 3 devices registered, a known Hwid is allowed, while a new one is denied.
        if (package.DeviceLimit > 0 && registeredDeviceCount >= package.DeviceLimit && !license.DeviceIds.Contains(request.Device.Hwid)) return LicenseCheckResult.Deny("device_limit_exceeded", "Cihaz limitiniz dolmustur.");

        if (!IsAppAllowed(package, request.AppId, request.AppFamilyId)) return LicenseCheckResult.Deny("app_not_in_package", "Bu uygulama lisans paketinize dahil degil.");
        if (remoteKilled)
        {
            var killed = LicenseCheckResult.Deny("remote_killed", "Bu uygulama gecici olarak devre disi birakilmistir.");
            killed.RemoteKilled = true;
            return killed;
        }
        // Only this denial sets RequiresUpdate.
        if (!string.IsNullOrWhiteSpace(minimumVersion) && VersionTooOld(request.AppVersion, minimumVersion)) return new LicenseCheckResult { Allowed = false, Code = "version_unsupported", Message = "Bu surum artik desteklenmiyor. Lutfen guncelleme yapiniz.", RequiresUpdate = true };
        return LicenseCheckResult.Allow();
    }


    public IReadOnlyList<string> GetDashboardModules() =>
    [
        "EXE Envanteri", "Uygulama Aileleri", "Uygulamalar", "Surum Yonetimi", "Lisans Paketleri", "Kullanicilar", "Cihazlar", "Reklam Yonetimi", "Uzaktan Kapatma", "Guncelleme Yonetimi", "Loglar", "Hata Kayitlari", "Deploy Yonetimi"
    ];

    /// <summary>
    /// Nothing in this class routes by these strings, and SyncAppsWithMainSiteAsync names its
    /// import path separately.
    /// </summary>
    public IReadOnlyList<string> GetApiEndpoints() =>
    [
        "POST /api/auth/login", "POST /api/license/check", "POST /api/device/register", "POST /api/app/identify", "POST /api/app/check-version", "POST /api/app/heartbeat", "POST /api/remote-control/check", "GET /api/ads", "POST /api/logs", "POST /api/errors", "POST /api/inventory/import", "GET /api/inventory/list", "POST /api/deploy/new-version", "POST /api/deploy/set-stable", "POST /api/deploy/archive"
    ];

    /// <summary>
    /// The "*" wildcard is matched exactly, while app and family ids are matched
    /// case-insensitively.
    /// </summary>
    private static bool IsAppAllowed(LicensePackage package, string appId, string appFamilyId) =>
        package.AllowedApps.Contains("*") || package.AllowedAppFamilies.Contains("*") || package.AllowedApps.Contains(appId, StringComparer.OrdinalIgnoreCase) || package.AllowedAppFamilies.Contains(appFamilyId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An unparseable value on either side, such as "v1.2", counts as not too old. Unspecified
    /// Version parts compare as -1, so "1.2" is older than "1.2.0", while "1.2.0" is older than
    /// "1.10".
    /// </summary>
    private static bool VersionTooOld(string current, string minimum) =>
        Version.TryParse(current, out var a) && Version.TryParse(minimum, out var b) && a < b;

    /// <summary>
    /// Both the empty and the loaded dictionary ignore case, which the TryGetValue lookups in
    /// LoadApps and the setters rely on. Entries with blank ids are dropped, and duplicate ids
    /// collapse to the one with the latest UpdatedAt.
    /// </summary>
    private Dictionary<string, AppDashboardState> LoadAppStates()
    {
        var path = AppStatePath();
        if (!File.Exists(path))
        {
            return new Dictionary<string, AppDashboardState>(StringComparer.OrdinalIgnoreCase);
        }

        var items = JsonSerializer.Deserialize<List<AppDashboardState>>(File.ReadAllText(path), JsonOptions.Default) ?? [];
        return items
            .Where(x => !string.IsNullOrWhiteSpace(x.AppId))
            .GroupBy(x => x.AppId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.OrderByDescending(s => s.UpdatedAt).First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The directory is created first, because a fallback path may not exist yet. The file is
    /// rewritten whole, ordered by AppId.
    /// </summary>
    private void SaveAppStates(Dictionary<string, AppDashboardState> states)
    {
        var path = AppStatePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var list = states.Values.OrderBy(x => x.AppId).ToList();
        File.WriteAllText(path, JsonSerializer.Serialize(list, JsonOptions.Default));
    }

    /// <summary>
    /// The path is resolved on every call, so it follows the inventory file if that file appears or
    /// moves between calls.
    /// </summary>
    private string AppStatePath()
    {
        var currentPath = ResolveInventoryFile("melrerex_exe_inventory_current.json");
        return Path.Combine(currentPath is null ? _inventoryDirectory : Path.GetDirectoryName(currentPath)!, "melrerex_apps_state.json");
    }

}
