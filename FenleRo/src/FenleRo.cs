/*
 * Keeps a per-user license record as a flat JSON string map and decides from it whether this
 * machine may run, while reporting trial sign-ups and device status over HTTP in the background.
 * Every record is tied to a device ID derived from the machine name, user name and processor
 * count, and readers reject a record whose stored ID differs. The trial, activation, sync and
 * disable writers each create the folder first and then rewrite the whole file; only activation
 * and sync keep keys already present. Network calls run as fire-and-forget tasks whose errors are
 * swallowed, so callers never wait on them or see their failures. A second class holds constant
 * branding text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;

namespace FenleRo
{
    /// <summary>
    /// All state lives in one JSON file under the user's local application data folder; every
    /// public method swallows exceptions and reports failure as false or null.
    /// </summary>
    public static class MelrerexLicense
    {
        /// <summary>
        /// Per-user location, so two Windows accounts on one PC keep separate records; writers call
        /// CreateDirectory before touching it because the folder may not exist yet.
        /// </summary>
        private static readonly string LicenseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelrerexSuite");
        private static readonly string LicenseFile = Path.Combine(LicenseDir, "melrerex_license.json");
        /// <summary>
        /// Indented output only affects readability of the saved file; readers deserialize either
        /// form.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        // Tek kaynak: Deneme, lisans ve uygulama doğrulamada aynı ID kullanılmalı.
        public static string GetDeviceId()
        {
            // Any failure yields a fixed fallback ID, so every machine that fails here shares one
            // ID and still matches records saved under it.
            try
            {
                // Machine name, user name and processor count are concatenated with no separator,
                // so renaming the machine, switching user or changing the core count produces a
                // new ID and orphans the existing record.
                var raw = Environment.MachineName + Environment.UserName + Environment.ProcessorCount;
                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // Only the first 8 of the 32 hash bytes are kept; BitConverter gives "1A-2B-..."
                // (23 chars) and removing dashes leaves 16 uppercase hex characters after the
                // prefix.
                return "MELREREX-" + BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
            catch { return "MELREREX-UNKNOWN"; }
        }
        /// <summary>
        /// Despite its name it reads no license data: it appends one line to a startup log and
        /// starts the background device-status report, and any failure is ignored.
        /// </summary>
        public static void ValidateLicenseAtStartup(string appName, string appVersion)
        {
            try
            {
                Directory.CreateDirectory(LicenseDir);
                var startupPath = Path.Combine(LicenseDir, "startup_log.txt");
                var log = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {appName} v{appVersion} | Device: {GetDeviceId()} | Machine: {Environment.MachineName}\n";
                // AppendAllText creates the log on first run and grows it by one line per launch
                // with no size limit.
                File.AppendAllText(startupPath, log);

                // Cihaz durumunu Firestore'a gönder (arka planda, bloklamadan)
                SendRunningAppsToFirestore(appName, appVersion);
            }
            catch { }
        }

        // Mevcut/usable lisans varsa trial paneli açılmaz.
        public static bool HasUsableLicense(string appName = "MelrerexSuite")
        {
            try
            {
                // Uygulama klasöründeki aktivasyon dosyası bu cihazı içeriyorsa lisans geçerlidir.
                try
                {
                    // Checked before the per-user file, so a match here returns true whatever
                    // status the per-user file holds, including disabled.
                    var embeddedActivationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "melrerex-activation.json");
                    // A plain substring search, so the device ID may appear anywhere in the file's
                    // text; the file is never parsed as JSON.
                    if (File.Exists(embeddedActivationFile) && File.ReadAllText(embeddedActivationFile).Contains(GetDeviceId()))
                        return true;
                }
                catch { }

                if (!File.Exists(LicenseFile)) return false;
                // Any non-string JSON value makes deserialization throw, which the outer catch
                // turns into false.
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(LicenseFile));
                if (data == null) return false;
                if (!IsSameDevice(data)) return false;
                if (!data.TryGetValue("status", out var status)) return false;
                // Status is trimmed and lower-cased, so " Active " counts as active.
                status = status.Trim().ToLowerInvariant();
                if (status == "disabled" || status == "blocked" || status == "revoked") return false;

                // A trial needs a parseable trialEnd in the future; a missing or unreadable date
                // means not usable.
                if (status == "trial")
                {
                    return TryReadDate(data, "trialEnd", out var trialEnd) && trialEnd > DateTime.Now;
                }
                if (status != "active") return false;
                // For active records expiresAt is optional: absent or unparseable means no expiry
                // and the result is true; e.g. "2020-01-01 00:00:00" parses and returns false.
                if (TryReadDate(data, "expiresAt", out var expiresAt)) return expiresAt > DateTime.Now;
                return true;
            }
            catch { return false; }
        }

        // 15 günlük Suite denemesini yerel olarak başlatır. Kullanılabilir lisans varsa dokunmaz.
        public static bool StartTrialLocal(string fullName, string email, string phone, string appName = "MelrerexSuite")
        {
            try
            {
                // Creating the folder first lets the later WriteAllText succeed on a fresh
                // profile.
                Directory.CreateDirectory(LicenseDir);
                // Kullanılabilir lisans varsa üzerine yazma.
                if (HasUsableLicense()) return true;

                // Any existing file that is not usable, such as an expired trial or a disabled
                // record, is replaced wholesale by this map rather than merged.
                var data = new Dictionary<string, string>
                {
                    ["fullName"] = fullName,
                    ["email"] = email,
                    ["phone"] = phone,
                    ["deviceId"] = GetDeviceId(),
                    ["appName"] = "MelrerexSuite",
                    ["status"] = "trial",
                    ["trialStart"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["trialEnd"] = DateTime.Now.AddDays(15).ToString("yyyy-MM-dd HH:mm:ss"),
                    ["model"] = "SUITE_TRIAL_15_DAYS",
                    ["machineName"] = Environment.MachineName,
                    ["activatedFrom"] = appName,
                    ["createdAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                var dataToSave = data;
                // The file is written before any network call, so the trial works offline and does
                // not depend on the registration succeeding.
                File.WriteAllText(LicenseFile, JsonSerializer.Serialize(dataToSave, JsonOpts));

                // API üzerinden kayda gönder (arka planda, trial'ı bloklamasın)
                SendRegistrationToApi(fullName, email, phone, appName);

                // True means a usable license was already present or the trial file was written;
                // it says nothing about the background registration.
                return true;
            }
            catch { return false; }
        }

        // API endpoint: melrerex-api.json dosyasından okunan BaseUrl veya localhost:5088 varsayılan
        private static string LoadApiBaseUrl()
        {
            try
            {
                // Read from the executable's folder, not the per-user folder, so every user on the
                // machine shares the endpoint setting.
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "melrerex-api.json");
                if (File.Exists(cfgPath))
                {
                    var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cfgPath));
                    if (d != null && d.TryGetValue("BaseUrl", out var url))
                        return url.TrimEnd('/');
                }
            }
            catch { }
            // Used when the config file is missing, unreadable, lacks BaseUrl, or deserializes to
            // null.
            return "http://127.0.0.1:5088";
        }

        // MelrerexApi'ye trial başlangıcı kaydı gönderir (arka planda, UI bloklamaz).
        private static void SendRegistrationToApi(string fullName, string email, string phone, string appName)
        {
            // Discarding the task makes this fire-and-forget: the caller returns immediately and
            // exceptions inside are caught here, never observed.
            _ = Task.Run(async () =>
            {
                try
                {
                    var baseUrl = LoadApiBaseUrl();
                    // One client with a 5-second timeout serves all three posts; a timeout throws
                    // and skips every later post through the outer catch.
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                    var payload = new
                    {
                        userId = string.IsNullOrWhiteSpace(email) ? GetDeviceId() : email.Trim().ToLowerInvariant(),
                        fullName = fullName.Trim(),
                        email = email.Trim().ToLowerInvariant(),
                        phone = phone.Trim(),
                        deviceId = GetDeviceId(),
                        deviceLimit = 1,
                        durationDays = 15,
                        licenseModel = "TRIAL_15_DAYS"
                    };
                    var json = JsonSerializer.Serialize(payload);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    // PostAsync does not throw on error status codes, so a rejected license post
                    // still lets the device registration run.
                    using var licenseResponse = await client.PostAsync(baseUrl + "/api/licenses", content);

                    // Cihaz bilgilerini de kaydet
                    var deviceId = GetDeviceId();
                    var osVersion = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
                    var systemPayload = new
                    {
                        deviceId = deviceId,
                        appKey = appName,
                        appVersion = "2.6.0",
                        machineName = Environment.MachineName,
                        osVersion = osVersion,
                        deviceIdStandard = "MELREREX_DEVICE_ID_V1"
                    };
                    var sysJson = JsonSerializer.Serialize(systemPayload);
                    using var sysContent = new StringContent(sysJson, Encoding.UTF8, "application/json");
                    // Runs after the license post and regardless of its status code, but only if
                    // that call did not throw.
                    using var registerResponse = await client.PostAsync(baseUrl + "/api/devices/register", sysContent);

                    // Firestore'a deneme kaydını gönder (arka planda, UI bloklamaz)
                    try
                    {
                        // Uses Firestore's REST document shape, where each field is wrapped in a
                        // typed value object such as stringValue or timestampValue.
                        var firestorePayload = new
                        {
                            fields = new Dictionary<string, object>
                            {
                                ["fullName"] = new { stringValue = fullName.Trim() },
                                ["email"] = new { stringValue = email.Trim().ToLowerInvariant() },
                                ["phone"] = new { stringValue = phone.Trim() },
                                ["message"] = new { stringValue = $"[Masaüstü Kayıt] Deneme Sürümü Başlatıldı - Uygulama: {appName} - Cihaz ID: {deviceId} - Makine: {Environment.MachineName}" },
                                ["createdAt"] = new { timestampValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") },
                                ["status"] = new { stringValue = "new" }
                            }
                        };
                        var fsJson = JsonSerializer.Serialize(firestorePayload);
                        using var fsContent = new StringContent(fsJson, Encoding.UTF8, "application/json");
                        // Wrapped in its own try so a failure here cannot affect the two posts
                        // already sent.
                        await client.PostAsync("https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/contact_requests", fsContent);
                    }
                    catch { }
                }
                catch { }
            });
        }

        // Çalışan exe isimlerini Firestore contact_requests formatında gönderir (arka planda, bloklamaz)
        private static void SendRunningAppsToFirestore(string appName, string appVersion)
        {
            // Fire-and-forget like the registration: nothing awaits this task and every exception
            // is swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    var deviceId = GetDeviceId();
                    // Sadece bilinen Melrerex exe'lerini kontrol et
                    var knownMelrerex = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "MelrerexApartman","MelrerexBackup","MelrerexCleanPro","MelrerexConvert","MelrerexDiyetisyen",
                        "MelrerexDoktor","MelrerexDuplicate","MelrerexEnerji.Desktop","MelrerexGameBoost","MelrerexImageConvert",
                        "MelrerexISO","MelrerexKuyum","TorveLin","MelrerexNet","MelrerexOdeme",
                        "MelrerexOtopark","MelrerexOtoServis","MelrerexPDFTools","MelrerexRandevu","MelrerexRemote",
                        "MelrerexRepair","MelrerexScan","MelrerexScreenRecord","MelrerexStock","MelrerexTeknik",
                        "MelrerexUDF","MelrerexUninstall","MelrerexUniversalHub","MelrerexUSB","MelrerexVideoCut",
                        "MelrerexZip","MelrerexPano"
                    };
                    var runningMelrerexApps = new List<string>();
                    try
                    {
                        // Only names in the fixed set are collected, compared case-insensitively;
                        // other processes are skipped and never reported.
                        foreach (var proc in System.Diagnostics.Process.GetProcesses())
                        {
                            try
                            {
                                // ProcessName can throw for a process that exited during
                                // enumeration, so each process gets its own catch and the loop
                                // continues.
                                var n = proc.ProcessName;
                                // The list check removes duplicates, so several instances of one
                                // app are reported once.
                                if (knownMelrerex.Contains(n) && !runningMelrerexApps.Contains(n))
                                    runningMelrerexApps.Add(n);
                            }
                            catch { }
                        }
                    }
                    catch { }
                    // Fallback: en az aktif uygulamayı ekle
                    if (runningMelrerexApps.Count == 0 && !string.IsNullOrEmpty(appName))
                        runningMelrerexApps.Add(appName);
                    // Aktif uygulama listede yoksa sona ekle
                    if (!string.IsNullOrEmpty(appName) && !runningMelrerexApps.Contains(appName))
                        runningMelrerexApps.Add(appName);

                    // A single 5-second post; on timeout or network error no status is recorded
                    // and nothing is retried.
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

                    // Cihaz Durum Takibi
                    var firestorePayload = new
                    {
                        fields = new Dictionary<string, object>
                        {
                            ["fullName"] = new { stringValue = Environment.MachineName },
                            ["email"] = new { stringValue = Environment.UserName.ToLowerInvariant() + "@local" },
                            ["phone"] = new { stringValue = "05320000000" },
                            ["message"] = new { stringValue = $"[Cihaz Durum] Cihaz ID: {deviceId} - Açılan Exeler: {string.Join(", ", runningMelrerexApps)}" },
                            ["createdAt"] = new { timestampValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") },
                            ["status"] = new { stringValue = "device_status" }
                        }
                    };
                    var fsJson = JsonSerializer.Serialize(firestorePayload);
                    using var fsContent = new StringContent(fsJson, Encoding.UTF8, "application/json");
                    // Posts to the same collection as trial sign-ups, told apart only by the
                    // status field "device_status".
                    await client.PostAsync("https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/contact_requests", fsContent);

                }
                catch { }
            });
        }

        // Biçimi geçerli lisans anahtarını bu PC'ye KAYITSIZ etkinleştirir.
        public static bool ActivateLocal(string licenseKey, string appName = "MelrerexSuite")
        {
            // Only the key's shape is checked; no server is contacted, so any well-formed key
            // activates the record.
            try
            {
                if (!IsWellFormedLicenseKey(licenseKey)) return false;
                Directory.CreateDirectory(LicenseDir);
                // Merges into the existing record, so earlier keys such as expiresAt survive and
                // still apply in HasUsableLicense; a file holding JSON null starts an empty map,
                // while malformed JSON throws and returns false.
                var existing = File.Exists(LicenseFile)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(LicenseFile)) ?? new()
                    : new();
                existing["deviceId"] = GetDeviceId();
                existing["appName"] = "MelrerexSuite";
                existing["status"] = "active";
                // Only the SHA-256 hex of the trimmed key is stored, and any plain licenseKey
                // entry from an older record is removed.
                existing["licenseKeyHash"] = HashText(licenseKey.Trim());
                existing.Remove("licenseKey");
                existing["model"] = "SUITE_LICENSE";
                existing["activatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                existing["activatedFrom"] = appName;
                existing["machineName"] = Environment.MachineName;
                File.WriteAllText(LicenseFile, JsonSerializer.Serialize(existing, JsonOpts));
                return true;
            }
            catch { return false; }
        }

        // Dashboard: çevrimiçi lisansı aynı PC'ye senkronlar (trial'ı KAYIP etmez).
        public static bool SyncDashboardLicense(string appName, string licenseModel, DateTimeOffset? expiresAt)
        {
            try
            {
                Directory.CreateDirectory(LicenseDir);
                var existing = File.Exists(LicenseFile)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(LicenseFile)) ?? new()
                    : new();

                existing["deviceId"] = GetDeviceId();
                existing["appName"] = "MelrerexSuite";
                existing["status"] = "active";
                // A blank model falls back to the generic suite model name.
                existing["model"] = string.IsNullOrWhiteSpace(licenseModel) ? "SUITE_LICENSE" : licenseModel;
                existing["machineName"] = Environment.MachineName;
                existing["syncedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                existing["syncedFrom"] = appName;
                // Converted to local time because HasUsableLicense compares against DateTime.Now;
                // a null expiresAt leaves any stored expiry unchanged rather than clearing it.
                if (expiresAt.HasValue) existing["expiresAt"] = expiresAt.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");

                File.WriteAllText(LicenseFile, JsonSerializer.Serialize(existing, JsonOpts));
                return true;
            }
            catch { return false; }
        }

        // Dashboard'dan disabled etiketi gelince: lisans dosyasını status=disabled ile yeniden yazar.
        public static bool ClearLocalActivation(string appName)
        {
            try
            {
                Directory.CreateDirectory(LicenseDir);
                // Rewrites the file from scratch, dropping trial dates, key hash and expiry, so
                // only the disabled status and device binding remain.
                var data = new Dictionary<string, string>
                {
                    ["deviceId"] = GetDeviceId(),
                    ["appName"] = "MelrerexSuite",
                    ["status"] = "disabled",
                    ["model"] = "REMOTE_DISABLED",
                    ["machineName"] = Environment.MachineName,
                    ["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                File.WriteAllText(LicenseFile, JsonSerializer.Serialize(data, JsonOpts));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the raw map without the device or status checks of HasUsableLicense; null means
        /// no file or unreadable content.
        /// </summary>
        public static Dictionary<string, string>? GetLicenseInfo()
        {
            try
            {
                if (!File.Exists(LicenseFile)) return null;
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(LicenseFile));
                return data;
            }
            catch { return null; }
        }

        private static bool IsSameDevice(Dictionary<string, string> data)
        {
            if (!data.TryGetValue("deviceId", out var stored)) return false;
            // Trims the stored value and ignores case, so "melrerex-..." saved in lower case still
            // matches.
            return string.Equals(stored.Trim(), GetDeviceId(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryReadDate(Dictionary<string, string> data, string key, out DateTime value)
        {
            value = default;
            if (!data.TryGetValue(key, out var raw)) return false;
            // Parsing uses the current culture; the saved "yyyy-MM-dd HH:mm:ss" form parses under
            // common cultures, and failure leaves value at default and returns false.
            return DateTime.TryParse(raw, out value);
        }

        /// <summary>
        /// Normalizes by trimming and upper-casing before checks, so lower-case keys pass.
        /// </summary>
        private static bool IsWellFormedLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return false;
            var normalized = licenseKey.Trim().ToUpperInvariant();
            if (!normalized.StartsWith("MELREREX-", StringComparison.Ordinal)) return false;
            var chars = normalized.Replace("-", "");
            // Dashes are removed and the prefix letters count too: the 8 prefix letters plus
            // "ABCD-EFGH-IJKL-MNOP" give 24 and pass, while any other symbol fails.
            return chars.Length >= 24 && chars.ToCharArray().All(char.IsLetterOrDigit);
        }

        private static string HashText(string value)
        {
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
            // Produces 64 uppercase hex characters, so equal keys always hash to the same stored
            // text.
            return Convert.ToHexString(bytes);
        }
    }

    // Tüm Melrerex Suite EXE uygulamalarında ortak alt satır / marka bloğu.
    public static class MelrerexDeveloperInfo
    {
        /// <summary>
        /// Compile-time constants are copied into calling assemblies, so changing any of these
        /// requires rebuilding every app that displays them.
        /// </summary>
        public const string DeveloperName = "Deniz Yıldırım";
        public const string Email         = "deniz.yildirim@mail.example";
        public const string Phone         = "0555 000 00 00";
        public const string Website       = "https://www.safirsuite.example";
        public const string WebsiteDisplay= "www.safirsuite.example";
        public const string Brand         = "Melrerex Suite";
        public const string Copyright     = "© 2026 Melrerex Suite - Tüm Hakları Saklıdır. Melrerex Suite tarafından geliştirilmiştir.";
        public const string TagLine       = "C#, Python, C++ ve özel yazılım projeleri geliştirmek için bizimle iletişime geçebilirsiniz.";
    }
}
