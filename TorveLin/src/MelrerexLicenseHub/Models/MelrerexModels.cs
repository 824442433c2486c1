/*
 * Plain data shapes shared by the licensing SDK and its callers: a scanned executable's inventory
 * record, device fingerprints, the license check request and result, and records for families,
 * packages, remote-control rules, dashboard state and ad campaigns. The SDK builds an
 * ExeInventoryRecord for the running program and copies its ids, version and hash into a
 * LicenseCheckRequest along with a DeviceFingerprint. It gets back a LicenseCheckResult, which is
 * also what the offline cache stores. Most string and list members default to empty values rather
 * than null, so readers can skip null checks on them.
 */
namespace TorveLin.MelrerexLicenseHub.Models;

/// <summary>
/// Describes one executable found on disk. IdentifyCurrentExecutable fills the identity,
/// version-resource, hash, size, architecture and variant fields, and leaves the status, switch and
/// release fields at their defaults.
/// </summary>
public sealed class ExeInventoryRecord
{
    public string AppId { get; set; } = "";
    public string AppFamilyId { get; set; } = "";
    public string AppName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ExecutableName { get; set; } = "";
    public string? OriginalExecutableName { get; set; }
    public string? FolderName { get; set; }
    public string CurrentPath { get; set; } = "";
    public List<string> PreviousPaths { get; set; } = new();
    public string? Version { get; set; }
    public string? ProductVersion { get; set; }
    public string? FileDescription { get; set; }
    public string? ProductName { get; set; }
    public string? CompanyName { get; set; }
    public string Sha256 { get; set; } = "";
    public string Md5 { get; set; } = "";
    public long FileSize { get; set; }
    public string? Architecture { get; set; }
    public string? AppType { get; set; }
    public string? Variant { get; set; }
    /// <summary>
    /// A new record starts out detected and active, with license, ads, remote kill and update all
    /// switched on until something changes them.
    /// </summary>
    public string Status { get; set; } = "new_app_detected";
    public bool IsActive { get; set; } = true;
    public bool LicenseRequired { get; set; } = true;
    public bool AdsEnabled { get; set; } = true;
    public bool RemoteKillEnabled { get; set; } = true;
    public bool UpdateEnabled { get; set; } = true;
    public string? LatestVersion { get; set; }
    public string? MinimumVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ReleaseNotes { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }

    /// <summary>
    /// Kept out of JSON so the derived value is never stored; a 64-character hex hash shows as its
    /// first 12 characters, while a hash of 12 characters or fewer comes back unchanged.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ShortHash => Sha256.Length <= 12 ? Sha256 : Sha256[..12];
}

public sealed class AppFamily
{
    public string AppFamilyId { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public List<string> Apps { get; set; } = new();
    public string? Description { get; set; }
    public string PackageGroup { get; set; } = "Melrerex Suite";
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Machine identity sent with each license check. The name, user and OS defaults read the
/// environment when an instance is created; DeviceIdentityReader.Read sets them again explicitly
/// and adds the hardware fields.
/// </summary>
public sealed class DeviceFingerprint
{
    public string? MachineGuid { get; set; }
    public string? MotherboardSerial { get; set; }
    public string? DiskSerial { get; set; }
    /// <summary>
    /// DeviceIdentityReader fills this with the hex SHA-256 of the machine GUID, board serial and
    /// disk serial joined by pipes.
    /// </summary>
    public string Hwid { get; set; } = "";
    public string ComputerName { get; set; } = Environment.MachineName;
    public string WindowsUserName { get; set; } = Environment.UserName;
    public string OperatingSystem { get; set; } = Environment.OSVersion.VersionString;
    public long RamBytes { get; set; }
    public long DiskBytes { get; set; }
    public string? IpAddress { get; set; }
    public string AppName { get; set; } = "";
    public string? AppVersion { get; set; }
}

public sealed class LicenseCheckRequest
{
    public string UserId { get; set; } = "";
    public string? CompanyId { get; set; }
    public string AppId { get; set; } = "";
    public string AppFamilyId { get; set; } = "";
    public string? AppVersion { get; set; }
    /// <summary>
    /// Hex SHA-256 of the executable file, copied from ExeInventoryRecord.Sha256.
    /// </summary>
    public string ExeSha256 { get; set; } = "";
    public DeviceFingerprint Device { get; set; } = new();
}

/// <summary>
/// Outcome of a license check, read either from the server or from the offline cache; the same JSON
/// shape is written back to the cache.
/// </summary>
public sealed class LicenseCheckResult
{
    public bool Allowed { get; set; }
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public bool RequiresRenewal { get; set; }
    public bool RequiresUpdate { get; set; }
    public bool RemoteKilled { get; set; }
    /// <summary>
    /// Takes the value 3 whenever the JSON carries no value for it.
    /// </summary>
    public int OfflineGraceDays { get; set; } = 3;

    /// <summary>
    /// Allow and Deny build results locally; the client uses Deny when the server reply is null and
    /// when neither the network nor the cache can answer.
    /// </summary>
    public static LicenseCheckResult Allow() => new()
    {
        Allowed = true,
        Code = "allowed",
        Message = "Lisans aktif."
    };

    /// <summary>
    /// Only license_expired and license_inactive set RequiresRenewal; any other code, such as
    /// online_check_required, leaves it false.
    /// </summary>
    public static LicenseCheckResult Deny(string code, string message) => new()
    {
        Allowed = false,
        Code = code,
        Message = message,
        RequiresRenewal = code is "license_expired" or "license_inactive"
    };
}

/// <summary>
/// A new rule targets scope app with action kill, is active, and records its creation time in UTC
/// when it is constructed.
/// </summary>
public sealed class RemoteControlRule
{
    public string RuleId { get; set; } = "";
    public string Scope { get; set; } = "app";
    public string TargetId { get; set; } = "";
    public string Action { get; set; } = "kill";
    public string Message { get; set; } = "Bu uygulama gecici olarak devre disi birakilmistir.";
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Per-app dashboard state kept apart from the inventory record; IsDeleted and PendingSync are
/// plain flags with no behaviour attached here.
/// </summary>
public sealed class AppDashboardState
{
    public string AppId { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public string StatusOverride { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool IsDeleted { get; set; }
    public bool PendingSync { get; set; }
}

public sealed class MelrerexLicense
{
    public string Status { get; set; } = "";
    public DateTimeOffset EndDate { get; set; }
    public List<string> DeviceIds { get; set; } = new();
}

public sealed class LicensePackage
{
    public string PackageId { get; set; } = "";
    public string PackageName { get; set; } = "";
    public List<string> AllowedAppFamilies { get; set; } = new();
    public List<string> AllowedApps { get; set; } = new();
    public int DeviceLimit { get; set; }
    public int UserLimit { get; set; }
}

/// <summary>
/// MelrerexAdClient.IsTargeted treats an empty target list, or one holding an asterisk, as matching
/// everything.
/// </summary>
public sealed class AdCampaign
{
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public List<string> TargetAppFamilies { get; set; } = new();
    public List<string> TargetPackages { get; set; } = new();
}

/// <summary>
/// Flattened row for display. ShortHash here is a stored string, unlike the computed property on
/// ExeInventoryRecord, so it has to be copied in.
/// </summary>
public sealed class AppDashboardItem
{
    public string AppId { get; set; } = "";
    public string AppFamilyId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ExecutableName { get; set; } = "";
    public string? Version { get; set; }
    public string Status { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public bool PendingSync { get; set; }
    public string? DownloadUrl { get; set; }
    public string CurrentPath { get; set; } = "";
    public string ShortHash { get; set; } = "";
}
