/*
 * Identifies the running executable, fingerprints the machine, and asks a license server whether
 * the app may run, with an encrypted per-user cache as the offline fallback.
 * MelrerexCoreClient.InitializeAsync drives the flow. IdentifyCurrentExecutable hashes and
 * inspects the file and derives ids through MelrerexNaming, DeviceIdentityReader collects
 * registry, WMI and network details, and OfflineLicenseCache is consulted both before and after
 * the POST. Cache files are keyed by app family id, so every executable that maps to the same
 * family shares one cached result. MelrerexAdClient fetches campaigns separately, and all JSON
 * goes through JsonOptions.Default.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using TorveLin.MelrerexLicenseHub.Models;

namespace TorveLin.MelrerexLicenseHub.Sdk;

/// <summary>
/// CacheDirectory defaults to a folder under the user's local application data. MaxOfflineDays
/// limits how old the last saved server answer may be before the cache no longer counts.
/// </summary>
public sealed class MelrerexCoreOptions
{
    public Uri ApiBaseUri { get; set; } = new("https://www.license-portal.example");
    public string CacheDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelrerexLicenseHub");
    public int MaxOfflineDays { get; set; } = 3;
}

public sealed class MelrerexCoreClient
{
    private readonly HttpClient _httpClient;
    private readonly MelrerexCoreOptions _options;

    /// <summary>
    /// A caller-supplied HttpClient is used as it is, so it needs its own BaseAddress for the
    /// relative request paths; only the default client gets ApiBaseUri.
    /// </summary>
    public MelrerexCoreClient(MelrerexCoreOptions options, HttpClient? httpClient = null)
    {
        _options = options;
        _httpClient = httpClient ?? new HttpClient { BaseAddress = options.ApiBaseUri };
    }

    public async Task<LicenseCheckResult> InitializeAsync(string userId, string? companyId, CancellationToken cancellationToken = default)
    {
        // Identification and device reading run before the try block, so any exception they throw
        // reaches the caller instead of falling back to the cache.
        var exe = IdentifyCurrentExecutable(Environment.ProcessPath ?? Assembly.GetEntryAssembly()?.Location ?? "");
        var device = DeviceIdentityReader.Read(exe.DisplayName, exe.ProductVersion);
        var request = new LicenseCheckRequest
        {
            UserId = userId ?? "",
            CompanyId = companyId,
            AppId = exe.AppId,
            AppFamilyId = exe.AppFamilyId,
            AppVersion = exe.ProductVersion,
            ExeSha256 = exe.Sha256,
            Device = device
        };

        // A cached allowed result within the offline window skips the server entirely. Example:
        // saved on day 0 at noon with MaxOfflineDays 3, every start until day 3 at noon returns
        // the cached result without a request.
        var cached = OfflineLicenseCache.Load(_options.CacheDirectory, request.AppFamilyId);
        if (cached is not null && cached.Allowed && OfflineLicenseCache.CanUseOffline(_options.CacheDirectory, request.AppFamilyId, _options.MaxOfflineDays))
            return cached;

        try
        {
            var json = JsonSerializer.Serialize(request, JsonOptions.Default);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync("/api/license/check", content, cancellationToken).ConfigureAwait(false);
            // A non-success status throws here and is handled in the catch exactly like a network
            // failure.
            response.EnsureSuccessStatusCode();
            // A null JSON body becomes an invalid_response denial, which is then cached like any
            // other answer.
            var result = JsonSerializer.Deserialize<LicenseCheckResult>(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
                JsonOptions.Default) ?? LicenseCheckResult.Deny("invalid_response", "Lisans sunucusu gecersiz yanit verdi.");
            // Every server answer is saved, denials included, and the timestamp is refreshed. A
            // cached denial is skipped by the early check but can still be returned by the catch
            // block.
            OfflineLicenseCache.Save(_options.CacheDirectory, request.AppFamilyId, result);
            return result;
        }
        catch
        {
            // Allowed is not checked here, so within the window the cached result is returned
            // whether it allowed or denied. With no usable cache, the result is
            // online_check_required.
            if (cached is not null && OfflineLicenseCache.CanUseOffline(_options.CacheDirectory, request.AppFamilyId, _options.MaxOfflineDays))
                return cached;
            return LicenseCheckResult.Deny("online_check_required", "Lisans dogrulamasi icin internet baglantisi gerekiyor.");
        }
    }

    /// <summary>
    /// Builds the record from the file's version resource, name, directory and contents.
    /// DisplayName uses the product name when present, otherwise the file name without extension.
    /// The file is read once per hash, and in full again by both the architecture and .NET checks.
    /// </summary>
    public static ExeInventoryRecord IdentifyCurrentExecutable(string exePath)
    {
        var info = FileVersionInfo.GetVersionInfo(exePath);
        var fileName = Path.GetFileName(exePath);
        return new ExeInventoryRecord
        {
            AppId = MelrerexNaming.ToAppId(fileName),
            AppFamilyId = MelrerexNaming.ToFamilyId(fileName, info.ProductName, Path.GetDirectoryName(exePath)),
            AppName = MelrerexNaming.ToAppId(fileName),
            DisplayName = string.IsNullOrWhiteSpace(info.ProductName) ? Path.GetFileNameWithoutExtension(fileName) : info.ProductName,
            ExecutableName = fileName,
            OriginalExecutableName = info.OriginalFilename,
            CurrentPath = exePath,
            Version = info.FileVersion,
            ProductVersion = info.ProductVersion,
            FileDescription = info.FileDescription,
            ProductName = info.ProductName,
            CompanyName = info.CompanyName,
            Sha256 = FileHash.ComputeSha256(exePath),
            Md5 = FileHash.ComputeMd5(exePath),
            FileSize = new FileInfo(exePath).Length,
            Architecture = ProcessArchitectureReader.Read(exePath),
            AppType = DotNetExecutableDetector.IsDotNet(exePath) ? ".NET" : "Native",
            Variant = MelrerexNaming.DetectVariant(fileName, Path.GetDirectoryName(exePath))
        };
    }
}

public static class MelrerexNaming
{
    /// <summary>
    /// Normalizes the file name without its extension, so My-App 2.exe gives myapp2. If nothing
    /// survives, a new random GUID in N format is returned, and it differs on every call.
    /// </summary>
    public static string ToAppId(string executableName)
    {
        var value = Normalize(Path.GetFileNameWithoutExtension(executableName ?? ""));
        return string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value;
    }

    /// <summary>
    /// Uses the first non-blank source among product name, executable name and directory name, then
    /// strips the listed suffixes.
    /// </summary>
    public static string ToFamilyId(string executableName, string? productName, string? directory)
    {
        var value = Normalize(productName);
        if (string.IsNullOrWhiteSpace(value))
            value = Normalize(Path.GetFileNameWithoutExtension(executableName ?? ""));
        if (string.IsNullOrWhiteSpace(value))
            value = Normalize(Path.GetFileName(directory ?? ""));

        // Each suffix is tried once, in array order, so stripping one can expose a later one.
        // Example: zipprox64final does not end in pro, loses final to give zipprox64, then loses
        // x64 to give zippro. A value stripped to nothing, such as pro, becomes unknownapp.
        foreach (var suffix in new[] { "pro", "final", "beta", "stable", "setup", "installer", "portable", "x64", "x86" })
        {
            if (value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                value = value[..^suffix.Length];
        }

        return string.IsNullOrWhiteSpace(value) ? "unknownapp" : value;
    }

    public static string DetectVariant(string fileName, string? directory)
    {
        // The file name may carry a marker anywhere ("ZipPro.exe"); the directory counts only by
        // whole words, so "Program Files" or "Folder" mark no variant.
        var text = fileName.ToLowerInvariant();
        var words = System.Text.RegularExpressions.Regex.Split((directory ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}]+");
        bool Has(string marker) => text.Contains(marker) || words.Contains(marker);
        // Check order settles ties: a name carrying both beta and pro is beta, and a name with no
        // marker is stable.
        if (Has("beta")) return "beta";
        if (Has("final")) return "final";
        if (Has("archive") || Has("old") || Has("backup")) return "archive";
        if (Has("pro")) return "pro";
        if (Has("free") || Has("lite")) return "free";
        return "stable";
    }

    private static string Normalize(string? value)
    {
        // Lowercases, removes every .exe occurrence rather than only a trailing one, and keeps
        // only letters and digits, so spaces, dots and dashes vanish.
        if (string.IsNullOrWhiteSpace(value)) return "";
        var chars = value.ToLowerInvariant()
            .Replace(".exe", "", StringComparison.OrdinalIgnoreCase)
            .Where(char.IsLetterOrDigit)
            .ToArray();
        return new string(chars);
    }
}

public static class DeviceIdentityReader
{
    public static DeviceFingerprint Read(string appName, string appVersion)
    {
        var machineGuid = ReadMachineGuid();
        var board = ReadWmi("Win32_BaseBoard", "SerialNumber");
        var disk = ReadWmi("Win32_DiskDrive", "SerialNumber");
        // Takes the first IPv4 address the host name resolves to, or null if it resolves to none.
        var ip = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();
        // Picks the ready drive whose root matches the system directory's root; DiskBytes is 0
        // when no such drive is found.
        var drive = DriveInfo.GetDrives().FirstOrDefault(x => x.IsReady && x.RootDirectory.FullName.Equals(Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase));
        // Null parts become empty text, so a Hwid is produced even when serials are missing, and
        // it changes whenever any of the three values changes or can no longer be read.
        var hwid = Sha256Text($"{machineGuid}|{board}|{disk}");

        return new DeviceFingerprint
        {
            MachineGuid = machineGuid,
            MotherboardSerial = board,
            DiskSerial = disk,
            Hwid = hwid,
            ComputerName = Environment.MachineName,
            WindowsUserName = Environment.UserName,
            OperatingSystem = Environment.OSVersion.VersionString,
            RamBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            DiskBytes = drive?.TotalSize ?? 0,
            IpAddress = ip,
            AppName = appName,
            AppVersion = appVersion
        };
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // A missing key or value, or any access error, yields null.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadWmi(string scope, string property)
    {
        try
        {
            // Runs PowerShell's Get-CimInstance with no profile and no window, and expands the
            // named property of the first instance only.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-NoProfile -Command \"(Get-CimInstance {scope} | Select-Object -First 1 -ExpandProperty {property})\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            // Reading in the background lets WaitForExit's 1500 ms limit apply to a stalled shell.
            var read = p?.StandardOutput.ReadToEndAsync();
            // A timeout, a failed start, blank output or any exception all give null; otherwise
            // the output is trimmed.
            var value = p?.WaitForExit(1500) == true ? read?.Result : null;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static string Sha256Text(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}

public static class FileHash
{
    /// <summary>
    /// Both hashes stream the file and return uppercase hex; a missing or locked file throws to the
    /// caller.
    /// </summary>
    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static string ComputeMd5(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(MD5.HashData(stream));
    }
}

public static class DotNetExecutableDetector
{
    /// <summary>
    /// Reads the whole file as ASCII and reports .NET if the text BSJB or mscoree.dll appears
    /// anywhere; any read error gives false, which the caller labels Native.
    /// </summary>
    public static bool IsDotNet(string path)
    {
        try
        {
            var text = Encoding.ASCII.GetString(File.ReadAllBytes(path));
            return text.Contains("BSJB", StringComparison.Ordinal) || text.Contains("mscoree.dll", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}

public static class ProcessArchitectureReader
{
    public static string Read(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 64) return "unknown";
            // Reads the 32-bit lfanew value at offset 60 and the 16-bit machine field four bytes
            // after it, in BitConverter's native byte order. Example: lfanew 128 reads bytes 132
            // and 133, and an out-of-range lfanew returns unknown before any indexing.
            var lfanew = BitConverter.ToInt32(bytes, 60);
            if (lfanew <= 0 || lfanew + 6 >= bytes.Length) return "unknown";
            var machine = BitConverter.ToUInt16(bytes, lfanew + 4);
            return machine switch
            {
                0x014c => "x86",
                0x8664 => "x64",
                0xAA64 => "arm64",
                _ => "unknown"
            };
        }
        catch
        {
            return "unknown";
        }
    }
}

/// <summary>
/// Keeps one encrypted result file and one plain timestamp file per family id. Protection uses
/// DPAPI with current-user scope, so decryption under another Windows account fails and Load
/// returns null.
/// </summary>
internal static class OfflineLicenseCache
{
    public static LicenseCheckResult? Load(string directory, string appFamilyId)
    {
        var path = CachePath(directory, appFamilyId);
        if (!File.Exists(path)) return null;
        try
        {
            // A corrupt file, a failed decryption or bad JSON all give null, which the client
            // treats as having no cache.
            var encrypted = File.ReadAllBytes(path);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenseCheckResult>(Encoding.UTF8.GetString(decrypted), JsonOptions.Default);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string directory, string appFamilyId, LicenseCheckResult result)
    {
        Directory.CreateDirectory(directory);
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result, JsonOptions.Default));
        var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CachePath(directory, appFamilyId), encrypted);
        // The timestamp is written after the result and alone decides freshness; it is stored in
        // UTC round-trip format.
        File.WriteAllText(TimestampPath(directory, appFamilyId), DateTimeOffset.UtcNow.ToString("o"));
    }

    public static bool CanUseOffline(string directory, string appFamilyId, int maxDays)
    {
        var path = TimestampPath(directory, appFamilyId);
        if (!File.Exists(path)) return false;
        if (!DateTimeOffset.TryParse(File.ReadAllText(path), out var lastOk)) return false;
        // A missing or unparsable timestamp, or one later than now, is unusable. The bound is
        // inclusive: with maxDays 3, an entry saved at 10:00 is usable up to exactly 10:00 three
        // days later.
        if (DateTimeOffset.UtcNow < lastOk) return false;
        return DateTimeOffset.UtcNow - lastOk <= TimeSpan.FromDays(maxDays);
    }

    /// <summary>
    /// The family id goes into both file names unchanged.
    /// </summary>
    private static string CachePath(string directory, string appFamilyId) => Path.Combine(directory, appFamilyId + ".license.cache");
    private static string TimestampPath(string directory, string appFamilyId) => Path.Combine(directory, appFamilyId + ".license.timestamp");
}

public sealed class MelrerexAdClient
{
    private readonly HttpClient _httpClient;

    public MelrerexAdClient(Uri apiBaseUri, HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient { BaseAddress = apiBaseUri };
    }

    public async Task<IReadOnlyList<AdCampaign>> GetAdsAsync(
        string appId,
        string appFamilyId,
        string packageId,
        string? userId,
        string? deviceId,
        CancellationToken cancellationToken = default)
    {
        // appId and appFamilyId are always sent and escaped; the other ids are added only when
        // non-blank. Example: appId zip, family zip and an empty package give
        // ?appId=zip&appFamilyId=zip.
        var query = $"?appId={Uri.EscapeDataString(appId)}&appFamilyId={Uri.EscapeDataString(appFamilyId)}";
        if (!string.IsNullOrWhiteSpace(packageId)) query += $"&packageId={Uri.EscapeDataString(packageId)}";
        if (!string.IsNullOrWhiteSpace(userId)) query += $"&userId={Uri.EscapeDataString(userId)}";
        if (!string.IsNullOrWhiteSpace(deviceId)) query += $"&deviceId={Uri.EscapeDataString(deviceId)}";

        using var response = await _httpClient.GetAsync("/api/ads" + query, cancellationToken).ConfigureAwait(false);
        // Unlike the license check, nothing is caught here: a non-success status or network
        // failure throws to the caller.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<List<AdCampaign>>(json, JsonOptions.Default)
            ?? new List<AdCampaign>();
    }

    /// <summary>
    /// Inactive campaigns never match. Each target list matches when it is empty, holds an
    /// asterisk, or contains the id ignoring case. Example: families [zip] with no packages matches
    /// family ZIP in any package.
    /// </summary>
    public static bool IsTargeted(AdCampaign ad, string appFamilyId, string packageId)
    {
        if (!ad.IsActive) return false;
        var familyOk = ad.TargetAppFamilies.Count == 0
            || ad.TargetAppFamilies.Contains("*")
            || ad.TargetAppFamilies.Contains(appFamilyId, StringComparer.OrdinalIgnoreCase);
        var packageOk = ad.TargetPackages.Count == 0
            || ad.TargetPackages.Contains("*")
            || ad.TargetPackages.Contains(packageId, StringComparer.OrdinalIgnoreCase);
        return familyOk && packageOk;
    }
}

internal static class JsonOptions
{
    /// <summary>
    /// Used for requests, responses and the cache alike: names are camelCase when written, matched
    /// without regard to case when read, and output is indented.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}
