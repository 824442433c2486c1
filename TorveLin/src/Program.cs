/*
 * Starts a console music tool: it prints a banner, requires a usable licence (an existing one, one
 * activated from a typed key, or a newly started trial), then builds the database, radio, YouTube,
 * player and scheduler services and starts the scheduler. A read loop splits each typed line into
 * words, keeping double-quoted text together, and passes the first word and the rest to a private
 * dispatcher that calls the services and prints results. Any exception from a command is printed
 * and the loop goes on. The word exit, or the end of input, stops every playback service and
 * returns 0.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using FenleRo;
using TorveLin.MelrerexLicenseHub.Sdk;
using TorveLin.MelrerexLicenseHub.Services;
using TorveLin.Services;

namespace TorveLin;

/// <summary>
/// The console start: brand banner, the suite's licence gate, the services and the scheduler,
/// then a prompt that reads typed commands until "exit" or the end of input.
/// </summary>
public static class Program
{
    private const string AppName = "TorveLin";
    private static readonly string AppVersion = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public static async Task<int> Main(string[] args)
    {
        Console.WriteLine($"{MelrerexDeveloperInfo.Brand} - {AppName} v{AppVersion}");
        Console.WriteLine(MelrerexDeveloperInfo.Copyright);
        // Fails before any service or database object is created, and the process exit code
        // becomes 1.
        if (!PassLicenseGate())
        {
            Console.WriteLine("Kullanılabilir lisans yok. Program kapanıyor.");
            return 1;
        }

        // The flag counts wherever it appears among the arguments and reaches the database manager
        // as a plain boolean.
        var db = new DatabaseManager(args.Contains("--portable"));
        using var radio = new RadioService();
        using var youtube = new YoutubeService();
        using var player = new AudioPlayerService();
        // The scheduler uses the database and the player, so it is declared after the player;
        // using declarations dispose in reverse order, so it is disposed before the player.
        using var scheduler = new SchedulerService(db, player);
        var hub = new MelrerexLicenseHubService(db.GetAppFolder());
        try
        {
            scheduler.Start();
        }
        catch (Exception ex)
        {
            // A scheduled song that does not open must not keep the program from starting.
            Console.WriteLine($"Hata: {ex.Message}");
        }
        // One dispatcher instance shares these services for the whole session, so playback started
        // by one command can be stopped by another.
        var commands = new Commands(db, radio, youtube, player, hub);

        Console.WriteLine("Komutlar için 'help' yazın.");
        while (true)
        {
            Console.Write("> ");
            var line = Console.ReadLine();
            // ReadLine returns null when input ends (for example, redirected input runs out), and
            // that ends the loop just as exit does.
            if (line == null) break;
            // A quoted run becomes one word without its quotes, and anything else splits on
            // whitespace. For example, song-add "a b.mp3" T A gives [song-add, a b.mp3, T, A]. An
            // unclosed quote falls to the second alternative and keeps the quote character, and ""
            // gives an empty word.
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                .ToList();
            if (words.Count == 0) continue;
            // exit is only recognised here, before dispatch, so the dispatcher never receives it.
            if (words[0] == "exit") break;
            try
            {
                // ArgumentException from the argument helpers lands in the catch below, so a bad
                // command only prints a message.
                await commands.RunAsync(words[0], words.Skip(1).ToList());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Hata: {ex.Message}");
            }
        }

        // Playback is stopped explicitly before the using declarations dispose the services at the
        // end of Main.
        scheduler.Stop();
        radio.Stop();
        player.Stop();
        youtube.Stop();
        return 0;
    }

    /// <summary>
    /// A usable licence passes. Otherwise a well-formed key is activated, or an empty answer starts
    /// the 15-day trial when this machine has no licence file yet; the licence is checked again
    /// afterwards either way.
    /// </summary>
    private static bool PassLicenseGate()
    {
        // Validation runs first so that the usability check below sees the state for this app name
        // and version.
        MelrerexLicense.ValidateLicenseAtStartup(AppName, AppVersion);
        if (MelrerexLicense.HasUsableLicense()) return true;

        Console.Write("Lisans anahtarı (15 günlük deneme için boş bırakın): ");
        var key = Console.ReadLine()?.Trim() ?? "";
        // A rejected key only prints a message; the final check below then returns false, and the
        // program exits.
        if (key.Length > 0)
        {
            if (!MelrerexLicense.ActivateLocal(key, AppName)) Console.WriteLine("Lisans anahtarı geçersiz.");
        }
        else if (MelrerexLicense.GetLicenseInfo() != null)
        {
            Console.WriteLine("Bu cihazda deneme süresi kullanılmış veya lisans devre dışı; yeni deneme başlatılamaz.");
        }
        else
        {
            Console.Write("Ad Soyad: ");
            var fullName = Console.ReadLine() ?? "";
            Console.Write("E-posta: ");
            var email = Console.ReadLine() ?? "";
            Console.Write("Telefon: ");
            var phone = Console.ReadLine() ?? "";
            // Name, e-mail and phone are passed as typed, with no validation, and become empty
            // strings if input ends. A failed start prints nothing.
            if (MelrerexLicense.StartTrialLocal(fullName, email, phone, AppName)) Console.WriteLine("15 günlük deneme başlatıldı.");
        }
        // One re-check decides the outcome of all three branches; the gate never asks twice.
        return MelrerexLicense.HasUsableLicense();
    }

    /// <summary>
    /// The typed commands; each prints its result.
    /// </summary>
    private sealed class Commands(DatabaseManager db, RadioService radio, YoutubeService youtube, AudioPlayerService player, MelrerexLicenseHubService hub)
    {
        /// <summary>
        /// Raw string literal: the indentation up to the closing quotes is removed, so the help
        /// text starts at column zero.
        /// </summary>
        private const string Help = """
            Komutlar:
              help | status | stop | license | exit
              stations | radio <no|url>
              youtube | yt <no|url>
              songs [listeId] | song-add <dosya> <başlık> <sanatçı> [listeId] | song-delete <id> | song-unlist <id>
              download <url> <başlık> <sanatçı> [<url> <başlık> <sanatçı> ...]
              playlists | playlist-add <ad> [profilId] | playlist-delete <id> [--songs] | playlist-play <id>
              schedules | schedule-add <SS:dd> <SS:dd> <listeId>
              apps | app-on <appId> | app-off <appId> | app-delete <appId> | families | packages | hub
              sync <anaSiteUrl> | check <apiUrl> <userId> [companyId] | ads <apiUrl> <paketId> [userId]
            Boşluk içeren değerleri "çift tırnak" içine alın.
            """;

        /// <summary>
        /// Unknown commands only print a hint. Missing or non-numeric arguments throw through the
        /// helpers at the bottom, and Main catches them.
        /// </summary>
        public async Task RunAsync(string command, List<string> args)
        {
            switch (command)
            {
                case "help":
                    Console.WriteLine(Help);
                    Console.WriteLine($"{MelrerexDeveloperInfo.DeveloperName} | {MelrerexDeveloperInfo.Email} | {MelrerexDeveloperInfo.Phone} | {MelrerexDeveloperInfo.WebsiteDisplay}");
                    Console.WriteLine(MelrerexDeveloperInfo.TagLine);
                    break;
                case "status":
                    var info = MelrerexLicense.GetLicenseInfo();
                    Console.WriteLine($"Radyo: {radio.CurrentStation?.ToString() ?? "-"} | {(radio.IsPlaying ? "çalıyor" : "durdu")} | Seviye: {radio.CurrentLevel:0.000}");
                    Console.WriteLine($"Çalar: {player.CurrentFile ?? "-"} | {(player.IsPlaying ? "çalıyor" : "durdu")}");
                    Console.WriteLine($"YouTube: {youtube.CurrentStream?.ToString() ?? "-"}");
                    // The end date prefers trialEnd, then expiresAt, then "-".
                    Console.WriteLine($"Lisans: {info?.GetValueOrDefault("status") ?? "yok"} | Bitiş: {info?.GetValueOrDefault("trialEnd") ?? info?.GetValueOrDefault("expiresAt") ?? "-"}");
                    break;
                case "stop":
                    radio.Stop();
                    player.Stop();
                    youtube.Stop();
                    Console.WriteLine("Durduruldu.");
                    break;
                case "license":
                    foreach (var pair in MelrerexLicense.GetLicenseInfo() ?? new Dictionary<string, string> { ["lisans"] = "yok" })
                        Console.WriteLine($"{pair.Key}: {pair.Value}");
                    break;
                case "stations":
                    for (var i = 0; i < radio.Stations.Count; i++)
                        Console.WriteLine($"{i + 1}. {radio.Stations[i]}");
                    break;
                case "radio":
                    // A number picks a station by 1-based position, and out-of-range numbers throw
                    // via Index. Any other word is used as both name and stream URL. With no
                    // argument, Arg throws before args[0] is read.
                    var station = int.TryParse(Arg(args, 0), out var no) ? radio.Stations[Index(no, radio.Stations.Count)] : new RadioStation { Name = args[0], StreamUrl = args[0], Category = "" };
                    // The file player is stopped first so the radio never plays over it.
                    player.Stop();
                    await radio.PlayAsync(station);
                    Console.WriteLine($"Çalıyor: {station}");
                    break;
                case "youtube":
                    for (var i = 0; i < youtube.Presets.Count; i++)
                        Console.WriteLine($"{i + 1}. {youtube.Presets[i]}");
                    break;
                case "yt":
                    var url = int.TryParse(Arg(args, 0), out var preset) ? youtube.Presets[Index(preset, youtube.Presets.Count)].Url : args[0];
                    // The download finishes before the radio is stopped, so the radio keeps
                    // playing while waiting, and a failed download leaves it untouched.
                    var file = await youtube.DownloadAudioAsync(url);
                    radio.Stop();
                    player.Play([file]);
                    Console.WriteLine($"Çalıyor: {file}");
                    break;
                case "songs":
                    // Without an argument the filter is null, which lists songs of every playlist.
                    foreach (var song in db.GetSongs(args.Count > 0 ? Int(args, 0) : null))
                        Console.WriteLine($"{song.Id}. {song.Artist} - {song.Title} | liste: {song.PlaylistId?.ToString() ?? "-"} | {song.FilePath}");
                    break;
                case "song-add":
                    Console.WriteLine($"Şarkı eklendi: {db.AddSong(Arg(args, 0), Arg(args, 1), Arg(args, 2), args.Count > 3 ? Int(args, 3) : null)}");
                    break;
                case "song-delete":
                    db.DeleteSong(Int(args, 0));
                    Console.WriteLine("Şarkı silindi.");
                    break;
                case "song-unlist":
                    db.RemoveSongFromPlaylist(Int(args, 0));
                    Console.WriteLine("Şarkı listeden çıkarıldı.");
                    break;
                case "download":
                    // Arguments must come in triples. For example, 6 arguments give two songs,
                    // while 4 or none throw.
                    if (args.Count == 0 || args.Count % 3 != 0) throw new ArgumentException("Her şarkı için <url> <başlık> <sanatçı> verin.");
                    var songs = args.Chunk(3).Select(s => (s[0], s[1], s[2])).ToList();
                    // CreateDirectory also succeeds when the folder already exists, and returns
                    // its full path.
                    var cache = Directory.CreateDirectory(Path.Combine(db.GetAppFolder(), "SongCache")).FullName;
                    // Prints added over requested, for example 1/2 when one of two songs was
                    // added.
                    Console.WriteLine($"{await db.DownloadAndAddSongsAsync(songs, cache)}/{songs.Count} şarkı eklendi.");
                    break;
                case "playlists":
                    foreach (var list in db.GetPlaylists())
                        Console.WriteLine($"{list.Id}. {list}");
                    break;
                case "playlist-add":
                    Console.WriteLine($"Çalma listesi eklendi: {db.AddPlaylist(Arg(args, 0), args.Count > 1 ? Int(args, 1) : null)}");
                    break;
                case "playlist-delete":
                    // Songs are kept unless --songs appears anywhere. The id must still be the
                    // first argument.
                    db.DeletePlaylist(Int(args, 0), keepSongs: !args.Contains("--songs"));
                    Console.WriteLine("Çalma listesi silindi.");
                    break;
                case "playlist-play":
                    var files = db.GetSongs(Int(args, 0)).Select(s => s.FilePath).ToList();
                    // The empty-list check comes before radio.Stop, so a failed request leaves the
                    // current radio playing.
                    if (files.Count == 0) throw new InvalidOperationException("Çalma listesi boş.");
                    radio.Stop();
                    player.Play(files);
                    Console.WriteLine($"Çalıyor: {player.CurrentFile}");
                    break;
                case "schedules":
                    foreach (var s in db.GetSchedules())
                        Console.WriteLine($"{s.Id}. {s.StartTime}-{s.EndTime} | liste: {s.PlaylistId} | {(s.IsActive ? "aktif" : "pasif")}");
                    break;
                case "schedule-add":
                    // The first two arguments must be 00:00–23:59 with two-digit hours, so 9:30
                    // and 24:00 are rejected. The count test also catches one or two arguments
                    // that All would pass, and gives the same message.
                    if (!args.Take(2).All(t => Regex.IsMatch(t, @"^([01]\d|2[0-3]):[0-5]\d$")) || args.Count < 3) throw new ArgumentException("Saatler SS:dd biçiminde olmalı.");
                    Console.WriteLine($"Zamanlama eklendi: {db.AddSchedule(args[0], args[1], Int(args, 2))}");
                    break;
                case "apps":
                    var apps = hub.LoadApps();
                    if (apps.Count == 0) Console.WriteLine("Envanter boş: Data/Inventory/melrerex_exe_inventory_current.json bulunamadı.");
                    foreach (var app in apps)
                        Console.WriteLine($"{app.AppId} | {app.DisplayName} | {app.Version} | {app.Status}{(app.PendingSync ? " | senkron bekliyor" : "")}");
                    break;
                case "app-on":
                case "app-off":
                    // Both commands share this branch; the command name alone decides active or
                    // inactive.
                    hub.SetAppActive(Arg(args, 0), command == "app-on");
                    Console.WriteLine($"{args[0]}: {(command == "app-on" ? "aktif" : "pasif")}");
                    break;
                case "app-delete":
                    hub.MarkAppDeleted(Arg(args, 0));
                    Console.WriteLine($"{args[0]}: silindi");
                    break;
                case "families":
                    // Families are rebuilt from the current inventory on every call.
                    foreach (var family in hub.BuildFamilies(hub.LoadCurrentInventory()))
                        Console.WriteLine($"{family.AppFamilyId}: {family.FamilyName} ({string.Join(", ", family.Apps)}){(family.IsActive ? "" : " pasif")}");
                    break;
                case "packages":
                    foreach (var package in hub.GetDefaultPackages())
                        Console.WriteLine($"{package.PackageId}: {package.PackageName} | cihaz {package.DeviceLimit} | kullanıcı {package.UserLimit} | {string.Join(", ", package.AllowedAppFamilies)}");
                    break;
                case "hub":
                    Console.WriteLine($"{MelrerexLicenseHubService.SystemName} | {MelrerexLicenseHubService.CoreSdkName} | {MelrerexLicenseHubService.AdSdkName}");
                    Console.WriteLine("Modüller: " + string.Join(", ", hub.GetDashboardModules()));
                    Console.WriteLine("API: " + string.Join(", ", hub.GetApiEndpoints()));
                    break;
                case "sync":
                    Console.WriteLine(await hub.SyncAppsWithMainSiteAsync(new Uri(Arg(args, 0))));
                    break;
                case "check":
                    var client = new MelrerexCoreClient(new MelrerexCoreOptions { ApiBaseUri = new Uri(Arg(args, 0)) });
                    // The third argument is optional; ElementAtOrDefault yields null when it is
                    // absent.
                    var result = await client.InitializeAsync(Arg(args, 1), args.ElementAtOrDefault(2));
                    Console.WriteLine($"İzin: {(result.Allowed ? "evet" : "hayır")} | Kod: {result.Code} | {result.Message}");
                    Console.WriteLine($"Yenileme: {result.RequiresRenewal} | Güncelleme: {result.RequiresUpdate} | Uzaktan kapatma: {result.RemoteKilled}");
                    break;
                case "ads":
                    // Identifies this executable from the process path, then the entry assembly
                    // location, then an empty string.
                    var exe = MelrerexCoreClient.IdentifyCurrentExecutable(Environment.ProcessPath ?? Assembly.GetEntryAssembly()?.Location ?? "");
                    var ads = await new MelrerexAdClient(new Uri(Arg(args, 0))).GetAdsAsync(exe.AppId, exe.AppFamilyId, Arg(args, 1), args.ElementAtOrDefault(2), MelrerexLicense.GetDeviceId());
                    // Ads are filtered locally after the fetch. args[1] is the package id, already
                    // checked by Arg above.
                    var shown = ads.Where(ad => MelrerexAdClient.IsTargeted(ad, exe.AppFamilyId, args[1])).ToList();
                    if (shown.Count == 0) Console.WriteLine("Gösterilecek reklam yok.");
                    foreach (var ad in shown)
                        Console.WriteLine($"{ad.Title}: {ad.Message}");
                    break;
                default:
                    Console.WriteLine($"Bilinmeyen komut: {command}. 'help' yazın.");
                    break;
            }
        }

        /// <summary>
        /// Throws for a missing position, so callers never index past the list.
        /// </summary>
        private static string Arg(List<string> args, int i) =>
            i < args.Count ? args[i] : throw new ArgumentException("Eksik argüman; kullanım için 'help' yazın.");

        /// <summary>
        /// Parses with int.TryParse, so "abc" throws "Sayı bekleniyor: abc" and " 7" parses to 7.
        /// </summary>
        private static int Int(List<string> args, int i) =>
            int.TryParse(Arg(args, i), out var value) ? value : throw new ArgumentException($"Sayı bekleniyor: {args[i]}");

        /// <summary>
        /// Maps a 1-based number to a 0-based index. For example, no 3 with count 5 gives 2, while
        /// 0 or 6 throw.
        /// </summary>
        private static int Index(int no, int count) =>
            no >= 1 && no <= count ? no - 1 : throw new ArgumentException($"1 ile {count} arasında bir numara verin.");
    }
}
