/*
 * Plays internet radio streams through NAudio and reports a peak level for a meter. PlayAsync
 * stops any current playback and resolves .m3u, .pls and .asx playlist links to a stream URL. With
 * ffmpeg present, HLS, AAC and 'playlist' URLs go to an ffmpeg child process that pipes raw PCM;
 * other URLs use a Media Foundation reader, falling back to ffmpeg when that throws. Both paths
 * feed a MeteringSampleProvider into a WaveOutEvent, whose volume events update CurrentLevel and
 * raise LevelChanged. The output, reader, stream, meter and process fields are shared by both
 * paths and released by Stop, whose generation counter also makes a PlayAsync still in flight give
 * up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TorveLin.Services;

public class RadioService : IDisposable
{
    /// <summary>
    /// Built once by the constructor and already sorted by category then name; the list itself is
    /// mutable.
    /// </summary>
    public List<RadioStation> Stations { get; }
    public RadioStation? CurrentStation { get; private set; }
    /// <summary>
    /// False when nothing has been opened, and after Stop nulls the output.
    /// </summary>
    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;
    /// <summary>
    /// Peak of the first channel from the latest meter block, reset to 0 by Stop.
    /// </summary>
    public float CurrentLevel { get; private set; }

    /// <summary>
    /// Only fetches playlist text in ResolvePlaylistUrlAsync; a request past the 12-second timeout
    /// throws, and the caller then falls back to the unresolved URL.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly string _ffmpegPath;
    private IWavePlayer? _waveOut;
    private MediaFoundationReader? _reader;
    private RawSourceWaveStream? _ffmpegStream;
    private MeteringSampleProvider? _meter;
    private Process? _ffmpegProcess;
    // Stop increments it, so a PlayAsync that sees a different value has been replaced or stopped.
    private int _playGeneration;

    /// <summary>
    /// Must agree with the -f s16le, -ac 2 and -ar 44100 arguments in PlayWithFfmpeg, since the
    /// piped PCM has no header; one second of audio is 44100 × 2 channels × 2 bytes = 176400 bytes.
    /// </summary>
    private static readonly WaveFormat FfmpegPcmFormat = new(44100, 16, 2);

    /// <summary>
    /// Raised from OnStreamVolume on whichever thread pulls samples through the meter, not
    /// necessarily the thread that called PlayAsync.
    /// </summary>
    public event EventHandler<float>? LevelChanged;

    public RadioService()
    {
        // An empty path makes IsFfmpegAvailable false, so every play goes through Media Foundation
        // with no fallback.
        _ffmpegPath = ToolLocator.FindExecutable("ffmpeg.exe") ?? "";
        Stations = BuildStations();
    }

    /// <summary>
    /// Checked on every call, so a file removed after construction turns the ffmpeg paths off.
    /// </summary>
    public bool IsFfmpegAvailable => !string.IsNullOrWhiteSpace(_ffmpegPath) && File.Exists(_ffmpegPath);

    /// <summary>
    /// Stop runs first, so the old output and any ffmpeg child are released before a new stream
    /// opens. It also clears CurrentStation, which is why that is set again right after. A call
    /// that a later Stop or PlayAsync overtakes while it resolves or opens its stream plays nothing.
    /// </summary>
    public async Task PlayAsync(RadioStation station)
    {
        Stop();
        // Read after Stop's increment, so only a later Stop, including the one inside another
        // PlayAsync, makes it differ.
        var generation = _playGeneration;
        CurrentStation = station;
        var resolved = await ResolvePlaylistUrlAsync(station.StreamUrl);
        if (generation != _playGeneration) return;
        // Example: a resolved URL ending '/playlist.m3u8' or '.aac' goes straight to ffmpeg when
        // present; one ending '.mp3' tries Media Foundation first.
        if (IsFfmpegAvailable && ShouldPreferFfmpeg(resolved))
        {
            PlayWithFfmpeg(resolved);
            return;
        }

        // The filter lets an open failure reach the caller when ffmpeg is absent; with ffmpeg
        // present the failure is caught and playback is retried through it.
        try
        {
            // Opening the reader does network I/O, so it runs on a pool thread; the await rethrows
            // any exception into the filter below.
            await Task.Run(() => PlayWithMediaFoundation(resolved, generation));
        }
        catch when (IsFfmpegAvailable)
        {
            if (generation != _playGeneration) return;
            // Releases whatever the failed attempt had already assigned, such as a reader stored
            // before output setup threw, and clears CurrentStation, which the next line restores.
            Stop();
            CurrentStation = station;
            PlayWithFfmpeg(resolved);
        }
    }

    private void PlayWithMediaFoundation(string streamUrl, int generation)
    {
        // The constructor opens the URL and can throw for an unsupported or unreachable stream;
        // that exception is what leads PlayAsync to the ffmpeg fallback.
        var reader = new MediaFoundationReader(streamUrl);
        // A Stop or another PlayAsync during the open leaves this reader unused.
        if (generation != _playGeneration) { reader.Dispose(); return; }
        _reader = reader;
        var sample = _reader.ToSampleProvider();
        // The block size is a thirtieth of the sample rate, so at 44100 Hz each StreamVolume event
        // covers 1470 sample frames, about 30 updates a second.
        _meter = new MeteringSampleProvider(sample, sample.WaveFormat.SampleRate / 30);
        _meter.StreamVolume += OnStreamVolume;
        _waveOut = new WaveOutEvent();
        _waveOut.Init(_meter);
        _waveOut.Play();
    }

    private void PlayWithFfmpeg(string streamUrl)
    {
        // Asks ffmpeg to reconnect dropped streams with up to a 5-second delay, drop any video,
        // and write headerless 16-bit little-endian stereo at 44100 Hz to standard output.
        var args = new[]
        {
            "-hide_banner", "-loglevel", "warning",
            "-reconnect", "1", "-reconnect_streamed", "1", "-reconnect_delay_max", "5",
            "-i", streamUrl, "-vn", "-f", "s16le", "-acodec", "pcm_s16le", "-ac", "2", "-ar", "44100", "pipe:1"
        };
        var psi = new ProcessStartInfo
        {
            FileName = _ffmpegPath,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each item as its own argument, so a stream URL containing spaces or
        // '&' needs no quoting.
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        _ffmpegProcess = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg başlatılamadı.");
        // Standard error is redirected, so it is read to its end in the background to keep ffmpeg
        // from stalling on a full pipe; read errors after the process is killed are ignored.
        _ = Task.Run(async () =>
        {
            try { await _ffmpegProcess.StandardError.ReadToEndAsync(); }
            catch { }
        });

        // Wraps the pipe directly, so playback reads bytes as ffmpeg writes them; Stop disposes
        // this stream before killing the process.
        _ffmpegStream = new RawSourceWaveStream(_ffmpegProcess.StandardOutput.BaseStream, FfmpegPcmFormat);
        var sample = _ffmpegStream.ToSampleProvider();
        _meter = new MeteringSampleProvider(sample, FfmpegPcmFormat.SampleRate / 30);
        _meter.StreamVolume += OnStreamVolume;
        _waveOut = new WaveOutEvent();
        _waveOut.Init(_meter);
        _waveOut.Play();
    }

    private async Task<string> ResolvePlaylistUrlAsync(string url)
    {
        // Non-playlist URLs and .m3u8 URLs are returned unchanged; the explicit .m3u8 test is
        // needed because LooksLikePlaylist's '.m3u' test also matches '.m3u8'.
        if (!LooksLikePlaylist(url) || url.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return url;
        try
        {
            // Any failure here, such as a non-success status, a timeout or a malformed URI, lands
            // in the catch and returns the original URL.
            var text = await _http.GetStringAsync(url);
            var baseUri = new Uri(url);
            // Splitting on both '\r' and '\n' with empty entries removed handles either line
            // ending without yielding blank lines.
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var value = line.Trim();
                // A .pls entry "File1=http://..." gives the URL after its '=', and an .asx
                // <ref href="..."> gives its href.
                var entry = System.Text.RegularExpressions.Regex.Match(value, @"^File\d+=(.+)$|<ref\s+href\s*=\s*[""']([^""']+)[""']", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (entry.Success) value = entry.Groups[entry.Groups[1].Success ? 1 : 2].Value.Trim();
                // Skips comment lines, section headers like "[playlist]", other tag lines, and other
                // key=value lines such as "Title1=..." (a URL's query may hold '=').
                if (value.Length == 0 || value.StartsWith("#") || value.StartsWith("[")
                    || ((value.StartsWith("<") || System.Text.RegularExpressions.Regex.IsMatch(value, @"^\w+=")) && !entry.Success))
                    continue;
                // A bare path such as "/b.aac" is not absolute on any system.
                if (!value.StartsWith("/") && Uri.TryCreate(value, UriKind.Absolute, out var absolute))
                    return absolute.ToString();
                if (Uri.TryCreate(baseUri, value, out var relative))
                    return relative.ToString();
            }
        }
        catch
        {
            return url;
        }
        // A playlist with no usable line falls through, and the player is handed the playlist URL
        // itself.
        return url;
    }

    private static bool LooksLikePlaylist(string url)
    {
        // Case-insensitive substring tests anywhere in the URL, so a query string or path segment
        // containing '.pls' also counts.
        return url.Contains(".m3u", StringComparison.OrdinalIgnoreCase)
               || url.Contains(".pls", StringComparison.OrdinalIgnoreCase)
               || url.Contains(".asx", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldPreferFfmpeg(string url)
    {
        // Also substring tests: any URL with the word 'playlist' anywhere, such as
        // '.../playlist.m3u8', qualifies.
        return url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
               || url.Contains(".aac", StringComparison.OrdinalIgnoreCase)
               || url.Contains("playlist", StringComparison.OrdinalIgnoreCase);
    }

    private void OnStreamVolume(object? sender, StreamVolumeEventArgs e)
    {
        // Only the first channel's peak is used; a block reporting no channels gives 0.
        var level = e.MaxSampleValues.Length > 0 ? e.MaxSampleValues[0] : 0f;
        CurrentLevel = level;
        LevelChanged?.Invoke(this, level);
    }

    public void Stop()
    {
        // Bumped first and atomically, so a PlayAsync awaiting its playlist or its Media
        // Foundation open sees a new generation and abandons its result.
        Interlocked.Increment(ref _playGeneration);
        // The output is torn down before the meter, reader and ffmpeg stream it reads from.
        _waveOut?.Stop();
        _waveOut?.Dispose();
        _waveOut = null;
        if (_meter != null)
        {
            _meter.StreamVolume -= OnStreamVolume;
            _meter = null;
        }
        _reader?.Dispose();
        _reader = null;
        _ffmpegStream?.Dispose();
        _ffmpegStream = null;
        try
        {
            // Kill can still throw if ffmpeg exits between the check and the call; that is
            // ignored, and the finally disposes the Process either way. entireProcessTree also
            // ends any children ffmpeg started.
            if (_ffmpegProcess is { HasExited: false })
                _ffmpegProcess.Kill(entireProcessTree: true);
        }
        catch { }
        finally
        {
            _ffmpegProcess?.Dispose();
            _ffmpegProcess = null;
        }
        // Each field above is null-checked, so a repeated Stop only bumps the generation and
        // resets these two properties.
        CurrentStation = null;
        CurrentLevel = 0;
    }

    public void Dispose()
    {
        Stop();
        // After this, a playlist fetch fails and ResolvePlaylistUrlAsync returns the unresolved
        // URL.
        _http.Dispose();
    }

    private static List<RadioStation> BuildStations()
    {
        // S builds one station from its category, display name and stream URL.
        RadioStation S(string category, string name, string url) => new()
        {
            Category = category,
            Name = name,
            StreamUrl = url
        };

        // The URL form decides the play path later: '.m3u8', '.aac' or 'playlist' URLs prefer
        // ffmpeg, and the others try Media Foundation first.
        var turkish = new List<RadioStation>
        {
            // TRT radyoları — TRT'nin resmî canlı yayın (HLS) adresleri.
            S("TRT", "TRT FM", "https://radio-trtfm.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Radyo 1", "https://radio-trtradyo1.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Radyo 3", "https://radio-trtradyo3.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Türkü", "https://radio-trtturku.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Nağme", "https://radio-trtnagme.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Radyo Haber", "https://radio-trtradyohaber.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Memleketim FM", "https://radio-trtmemleketimfm.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Antalya", "https://radio-trtantalya.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Çukurova", "https://radio-trtcukurova.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Erzurum", "https://radio-trterzurum.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Gap Diyarbakır", "https://radio-trtgap.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Trabzon", "https://radio-trttrabzon.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Türkiye'nin Sesi", "https://radio-trttsr.live.trt.com.tr/master.m3u8"),
            S("TRT", "TRT Voice of Turkey World", "https://radio-trtvotworld.live.trt.com.tr/master.m3u8"),
            S("Ulusal", "Kral FM", "https://dygmaster.radyotvonline.net/kralfm/playlist.m3u8"),
            S("Ulusal", "Kral Pop", "https://dygmaster.radyotvonline.net/kralpop/playlist.m3u8"),
            S("Ulusal", "Power FM", "https://listen.powerapp.com.tr/powerfm/abr/powerfm/128/playlist.m3u8"),
            S("Ulusal", "PowerTürk FM", "https://listen.powerapp.com.tr/powerturk/abr/powerturk/128/playlist.m3u8"),
            S("Ulusal", "Süper FM", "https://17733.live.streamtheworld.com/SUPER_FM.mp3"),
            S("Ulusal", "Metro FM", "https://17773.live.streamtheworld.com/METRO_FM128AAC.aac"),
            S("Ulusal", "Virgin Radio Türkiye", "https://17773.live.streamtheworld.com/VIRGIN_RADIO.mp3"),
            S("Ulusal", "Number One FM", "https://n10101m.mediatriple.net/videoonlylive/mtkgeuihrlfwlive/u_stream_5c9e2f95dcb16_1/playlist.m3u8"),
            S("Ulusal", "Alem FM", "https://turkmedya.radyotvonline.net/alemfmaac"),
            S("Ulusal", "Best FM", "https://bestfm.turkhosted.com/;stream.mp3"),
            S("Ulusal", "Show Radyo", "https://moondigitalmaster.radyotvonline.net/show/playlist.m3u8"),
            S("Ulusal", "Radyo D", "https://radyo.duhnet.tv/radyod"),
            S("Ulusal", "Slow Türk", "https://radyo.duhnet.tv/slowturk"),
            S("Ulusal", "Joy Türk", "https://17773.live.streamtheworld.com/JOY_TURKAAC.aac"),
            S("Ulusal", "Joy FM", "https://17753.live.streamtheworld.com/JOY_FMAAC.aac"),
            S("Ulusal", "Radyo Fenomen", "https://listen.radyofenomen.com/fenomen/128/icecast.audio"),
            S("Haber", "NTV Radyo", "https://ssldyg.radyotvonline.com/smil/smil:ntvradyo.smil/playlist.m3u8"),
            S("Haber", "Bloomberg HT Radyo", "https://ciner-live.ercdn.net/bloombergradyo/bloombergradyo_1.m3u8"),
            S("Haber", "CNN Türk Radyo", "https://cdn.duhnet.tv/S2/HLS_LIVE/cnnradyo/index.m3u8"),
            S("Haber", "A Haber Radyo", "https://trkvz-radyolar.ercdn.net/ahaberradyo/playlist.m3u8"),
            S("Haber", "A News Radyo", "https://trkvz-radyolar.ercdn.net/anewsradyo/playlist.m3u8"),
            S("Haber", "A Para Radyo", "https://trkvz-radyolar.ercdn.net/apararadyo/playlist.m3u8"),
            S("Haber", "A Spor Radyo", "https://trkvz-radyolar.ercdn.net/asporradyo/playlist.m3u8"),
            S("Haber", "VAV Radyo", "https://trkvz-radyolar.ercdn.net/radyovav/playlist.m3u8"),
            S("Power", "PowerTürk Slow", "https://listen.powerapp.com.tr/powerturkslow/mpeg/icecast.audio"),
            S("Power", "PowerTürk Akustik", "https://listen.powerapp.com.tr/powerturkakustik/abr/powerturkakustik/128/playlist.m3u8"),
            S("Power", "PowerTürk Dans", "https://listen.powerapp.com.tr/powerturkdans/abr/powerturkdans/128/playlist.m3u8"),
            S("Power", "PowerTürk En İyiler", "https://listen.powerapp.com.tr/powerturkeniyiler/abr/powerturkeniyiler/128/playlist.m3u8"),
            S("Power", "PowerTürk Efsane", "https://listen.powerapp.com.tr/powerturkefsane/abr/powerturkefsane/128/playlist.m3u8"),
            S("Power", "PowerTürk Rap", "https://listen.powerapp.com.tr/powerturkrap/abr/powerturkrap/128/playlist.m3u8"),
            S("Power", "PowerTürk Taptaze", "https://listen.powerapp.com.tr/powerturktaptaze/abr/powerturktaptaze/128/playlist.m3u8"),
            S("Power", "Power Dance", "https://listen.powerapp.com.tr/powerdance/abr/powerdance/128/playlist.m3u8"),
            S("Power", "Power Deep", "https://listen.powerapp.com.tr/powerdeep/abr/powerdeep/128/playlist.m3u8"),
            S("Power", "Power Gold", "https://listen.powerapp.com.tr/powergold/abr/powergold/128/playlist.m3u8"),
            S("Power", "Power Love", "https://listen.powerapp.com.tr/powerlove/abr/powerlove/128/playlist.m3u8"),
            S("Power", "Power Pop", "https://listen.powerapp.com.tr/powerpop/abr/powerpop/128/playlist.m3u8"),
            S("Power", "Power Smooth Jazz", "https://listen.powerapp.com.tr/powersmoothjazz/abr/powersmoothjazz/128/playlist.m3u8"),
            S("Power", "Power XL", "https://listen.powerapp.com.tr/powerextralounge/abr/powerextralounge/128/playlist.m3u8"),
            S("Pal", "Pal FM", "http://shoutcast.radyogrup.com:1030/;"),
            S("Pal", "Pal Nostalji", "http://shoutcast.radyogrup.com:1010/;"),
            S("Pal", "Pal Slow", "http://shoutcast.radyogrup.com:2020/;"),
            S("Pal", "Pal Alaturka", "http://shoutcast.radyogrup.com:3050/;"),
            S("Pal", "Pal Doğa", "http://shoutcast.radyogrup.com:1040/;"),
            S("Pal", "Pal Orient", "http://shoutcast.radyogrup.com:1050/;"),
            S("Tematik", "Borusan Klasik", "https://18463.live.streamtheworld.com/BORUSAN_KLASIK128AAC.aac"),
            S("Tematik", "Joy Jazz", "https://17753.live.streamtheworld.com/JOY_JAZZ128AAC.aac"),
            S("Tematik", "Joy Lounge", "https://21633.live.streamtheworld.com/SC029_SO1AAC.aac"),
            S("Tematik", "JoyTürk Rock", "https://playerservices.streamtheworld.com/api/livestream-redirect/JOYTURK_ROCK_SC?/;stream.mp3"),
            S("Tematik", "BabyJoy", "https://17753.live.streamtheworld.com/BABYJOY128AAC.aac"),
            S("Tematik", "Radyo Mydonose Türk", "https://21293.live.streamtheworld.com/SC016_SO1AAC.aac"),
            S("Tematik", "Radyo Eksen", "https://ssldyg.radyotvonline.com/pozitif/smil:eksen.smil/playlist.m3u8"),
            S("Tematik", "Radyo Voyage", "https://voyagewmp.radyotvonline.com/;"),
            S("Arabesk", "Damar FM", "https://yayin.damarfm.com/stream"),
            S("Arabesk", "Baba Radyo", "https://babaradyo.turkhosted.com/best/babaradyo.stream/playlist.m3u8"),
            S("Arabesk", "Arabesk FM", "http://37.59.205.232:6688/;stream.mp3"),
            S("Arabesk", "Arabesk Türkiye", "https://vofile.ru/turkey/arabesk_turkiye_dinle/icecast.audio"),
            S("Arabesk", "Radyo 2000", "https://vofile.ru/turkey/radyo2000_90_6/icecast.audio"),
            S("Türkçe", "90'lar", "http://37.247.98.8/stream/166/"),
            S("Türkçe", "Doksanlar", "https://moondigitaledge.radyotvonline.net/radyolanddoksanlar/playlist.m3u8"),
            S("Türkçe", "Türkland", "https://moondigitaledge.radyotvonline.net/turkland/playlist.m3u8"),
            S("Türkçe", "Türkülerle Türkiye", "https://moondigitalmaster.radyotvonline.net/turkulerleturkiye/playlist.m3u8"),
            S("Türkçe", "Radyo Türkü", "https://yayin.radyomadyo.com:8008/stream"),
            S("Türkçe", "Karma Türk Slow", "https://yayin.radyomadyo.com:8004/stream"),
            S("Yerel", "Açık Radyo", "https://stream.34bit.net/ar.opus"),
            S("Yerel", "İstanbul FM", "https://stream2.rtvtakip.com:7000/stream?icy=http"),
            S("Yerel", "Meteorolojinin Sesi", "http://meteor.canliyayinda.com/;"),
            S("Yerel", "Türkiye Polis Radyosu", "https://m.egm.gov.tr:8093/;"),
            S("Yerel", "Türkiye Polis Radyosu TSM", "https://m.egm.gov.tr:8095/;"),
            S("Yerel", "Ülkü FM", "http://yayin.yayindakiler.com:4112/;stream.mp3"),
            S("Yerel", "Yön Radyo", "http://yonradyo.radyolarburada.com:8020/;stream/1"),
            S("Karadeniz", "Karadeniz FM", "https://wowza1.radyotvonline.com/unitedmedia/karadenizfm.stream/playlist.m3u8"),
            S("Karadeniz", "Karadeniz Türk", "http://radyo.yayin.com.tr:6134/;"),
            S("Karadeniz", "Hamsi FM", "http://yayin.liderhost.net:8028/;"),
            S("Karadeniz", "Kaçkar FM", "https://ssl120.radyotelekom.com.tr/8678/stream"),
            S("Kıbrıs", "BRT Bayrak FM", "http://sc.brtk.net:8000"),
            S("Kıbrıs", "BRT Bayrak Radyosu", "http://sc.brtk.net:8002/"),
            S("Kıbrıs", "BRT Bayrak International", "http://sc.brtk.net:8004/"),
            S("Kıbrıs", "BRT Bayrak Klasik", "http://sc.brtk.net:8006/"),
            S("Kıbrıs", "BRT Radyo Haber", "http://sc.brtk.net:8008/"),
            S("Kıbrıs", "BRT Türk Müziği", "http://sc.brtk.net:8010/")
        };

        // OrderBy on strings uses the current culture's comparer, so where letters such as 'Ç' or
        // 'İ' sort depends on the system culture.
        return turkish.OrderBy(s => s.Category).ThenBy(s => s.Name).ToList();
    }
}
