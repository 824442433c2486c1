/*
 * Downloads the audio of a YouTube link as an MP3 into a YouTubeCache folder beside the
 * application by running yt-dlp, which uses ffmpeg for the conversion, and remembers the last
 * download as CurrentStream. YoutubeStream carries a title, link, duration text and local file
 * path; Presets holds fixed entries with no file. The cache name comes from the video id, or from
 * a SHA-1 of the link when no id is found, so GetCachedAudioFilePath gives a download's path
 * before it runs. Both tool paths are looked up once at construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TorveLin.Services;

public class YoutubeStream
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string Duration { get; set; } = "";
    public string FilePath { get; set; } = "";
    /// <summary>
    /// Gives 'Title (03:45:00)' when a duration is set, else just the title.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Duration) ? Title : $"{Title} ({Duration})";
}

public class YoutubeService : IDisposable
{
    private readonly string _appFolder;
    private readonly string _cacheFolder;
    private readonly string _ytDlpPath;
    private readonly string _ffmpegPath;

    public List<YoutubeStream> Presets { get; }
    public YoutubeStream? CurrentStream { get; private set; }

    public YoutubeService()
    {
        _appFolder = AppDomain.CurrentDomain.BaseDirectory;
        _cacheFolder = Path.Combine(_appFolder, "YouTubeCache");
        Directory.CreateDirectory(_cacheFolder);
        // When a tool is not found the path points into the app folder, so the availability checks
        // report false rather than the path being null.
        _ytDlpPath = ToolLocator.FindExecutable("yt-dlp.exe") ?? Path.Combine(_appFolder, "yt-dlp.exe");
        _ffmpegPath = ToolLocator.FindExecutable("ffmpeg.exe") ?? Path.Combine(_appFolder, "ffmpeg.exe");

        Presets = new List<YoutubeStream>
        {
            new() { Title = "☕ Lofi Hip Hop Radio - Beats to Study/Relax", Url = "https://www.youtube.com/watch?v=jfKfPfyJRdk", Duration = "Canlı" },
            new() { Title = "🎹 Hotel Lobby Piano Background Music", Url = "https://www.youtube.com/watch?v=tT83VfS_M7w", Duration = "03:45:00" },
            new() { Title = "🎷 Smooth Jazz Cafe - Background Instrumental", Url = "https://www.youtube.com/watch?v=Dx5_WDe7mOc", Duration = "08:12:30" },
            new() { Title = "🌴 Tropical House Chillout Mix 2026", Url = "https://www.youtube.com/watch?v=L2G57v96B2M", Duration = "02:15:40" },
            new() { Title = "🌊 Nature Sounds - Relaxing Rain & Birds", Url = "https://www.youtube.com/watch?v=mPZkdNFkNps", Duration = "10:00:00" }
        };
    }

    public bool IsYtDlpAvailable => File.Exists(_ytDlpPath);
    public bool IsFfmpegAvailable => File.Exists(_ffmpegPath);

    public string GetInstallationHint() =>
        $"yt-dlp.exe veya ffmpeg.exe bulunamadı. Lütfen '{Path.Combine(_appFolder, "Scripts", "install-yt-dlp.bat")}' betiğini çalıştırın veya bu dosyaları uygulama klasörüne ya da PATH içine ekleyin.";
    public string GetCachedAudioFilePath(string url) => Path.Combine(_cacheFolder, GetCacheFileName(url));

    public async Task<string> DownloadAudioAsync(string url)
    {
        // Missing tools fail here, with the installation hint as the message, before any process
        // starts.
        if (!IsYtDlpAvailable || !IsFfmpegAvailable)
            throw new InvalidOperationException(GetInstallationHint());

        // Files are named as GetCacheFileName names them (the video id, else the URL's hash), so
        // later lookups find them and each URL keeps its own cached file.
        var filePath = GetCachedAudioFilePath(url);
        // Swaps the extension for yt-dlp's '%(ext)s' field: 'abc.mp3' becomes 'abc.%(ext)s', and
        // with mp3 extraction the final file is 'abc.mp3' again.
        var outputTemplate = Path.ChangeExtension(filePath, ".%(ext)s");

        var psi = new ProcessStartInfo
        {
            FileName = _ytDlpPath,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // '--no-overwrites' keeps an existing cached file, and '--' ends the options so a link
        // beginning with '-' is read as the URL.
        foreach (var arg in new[]
                 {
                     "--no-warnings", "--no-overwrites", "--no-playlist", "--extract-audio",
                     "--audio-format", "mp3", "--audio-quality", "0",
                     "--ffmpeg-location", _ffmpegPath, "--output", outputTemplate, "--", url
                 })
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi);
        if (process == null) throw new InvalidOperationException("yt-dlp başlatılamadı.");

        // Both pipes are read concurrently so neither fills up and stalls yt-dlp before it can
        // exit.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        await Task.WhenAll(outputTask, errorTask);
        await process.WaitForExitAsync();

        // The exception message carries yt-dlp's standard error text.
        if (process.ExitCode != 0)
            throw new InvalidOperationException("yt-dlp hatası: " + errorTask.Result);

        // If the expected file is absent although yt-dlp succeeded, the most recently written MP3
        // in the cache is used instead.
        if (!File.Exists(filePath))
        {
            var latest = Directory.GetFiles(_cacheFolder, "*.mp3", SearchOption.TopDirectoryOnly)
                                   .OrderByDescending(File.GetLastWriteTimeUtc)
                                   .ToArray();
            if (latest.Length == 0) throw new FileNotFoundException("YouTube ses dosyası indirilemedi.");
            filePath = latest[0];
        }

        // The title is the downloaded file's name without extension, normally the video id or hash
        // rather than the video's own title.
        CurrentStream = new YoutubeStream
        {
            Title = Path.GetFileNameWithoutExtension(filePath),
            Url = url,
            FilePath = filePath
        };
        return filePath;
    }

    /// <summary>
    /// No process outlives DownloadAudioAsync, so stopping only forgets the current item; the
    /// cached file stays.
    /// </summary>
    public void Stop() => CurrentStream = null;
    public void Dispose() { Stop(); }

    private string GetCacheFileName(string url) =>
        (GetYoutubeId(url) ?? GetSha1Hash(url)) + ".mp3";

    private static string? GetYoutubeId(string url)
    {
        try
        {
            var uri = new UriBuilder(url).Uri;
            if (uri.Host.Contains("youtu.be", StringComparison.OrdinalIgnoreCase))
                return uri.AbsolutePath.Trim('/');
            // Host tests are substrings, so subdomains such as 'm.youtube.com' match.
            if (uri.Host.Contains("youtube.com", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    if (kv.Length == 2 && kv[0] == "v") return Uri.UnescapeDataString(kv[1]);
                }
                var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (path.Length >= 2 && path[0].Equals("embed", StringComparison.OrdinalIgnoreCase))
                    return path[1];
            }
        }
        catch { }
        return null;
    }

    private static string GetSha1Hash(string text)
    {
        using var sha1 = System.Security.Cryptography.SHA1.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        var hash = sha1.ComputeHash(bytes);
        // Lowercase hex of the 20-byte digest, so the fallback name is 40 characters plus '.mp3'.
        return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
    }
}
