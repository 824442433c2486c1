/*
 * Runs the YouTube service against a local HTTP server that serves generated WAV tones. It checks
 * that downloads land in the audio cache as MP3 files, and how cache file names are chosen from
 * the URL.
 */
using System.Security.Cryptography;
using System.Text;
using TorveLin.Services;

namespace TorveLin.Tests;

public class YoutubeTests
{
    [Fact]
    public async Task DownloadAudioAsyncMakesAnMp3ThroughYtDlp()
    {
        var clip = File.ReadAllBytes(TestSupport.WriteTone(1));
        var other = File.ReadAllBytes(TestSupport.WriteTone(2));
        // A random name keeps this run's cache file apart from any left by earlier runs.
        var name = "clip" + Guid.NewGuid().ToString("N")[..8];
        using var server = new LocalHttpServer((path, _) => path == $"/{name}.wav" ? (200, clip) : path == "/other.wav" ? (200, other) : (404, Encoding.ASCII.GetBytes("yok")));
        using var youtube = new YoutubeService();
        var url = $"{server.Url}{name}.wav";

        var file = await youtube.DownloadAudioAsync(url);
        Assert.Equal(youtube.GetCachedAudioFilePath(url), file);
        Assert.True(new FileInfo(file).Length > 1000);
        // After a download, the current stream's title is the cached file's name without its
        // extension.
        Assert.Equal((Path.GetFileNameWithoutExtension(file), file), (youtube.CurrentStream?.Title, youtube.CurrentStream?.FilePath));

        // A URL without a YouTube id that was downloaded before gets its own file back, not the
        // newest one in the cache.
        var otherFile = await youtube.DownloadAudioAsync(server.Url + "other.wav");
        Assert.NotEqual(file, otherFile);
        // Asking for the first URL again must return its own earlier file.
        Assert.Equal(file, await youtube.DownloadAudioAsync(url));

        // The server's 404 for an unknown path comes back as an InvalidOperationException carrying
        // the yt-dlp error text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => youtube.DownloadAudioAsync(server.Url + "missing.wav"));
        Assert.StartsWith("yt-dlp hatası: ", error.Message);
        Assert.Contains("404", error.Message);
    }

    [Fact]
    public void CacheFileNamesUseTheVideoIdOrTheUrlHash()
    {
        using var youtube = new YoutubeService();
        string Name(string url) => Path.GetFileName(youtube.GetCachedAudioFilePath(url));

        // Video ids come from the short link's path, from the v query parameter wherever it sits,
        // and from the embed path without its query.
        Assert.Equal("abc123.mp3", Name("https://youtu.be/abc123"));
        Assert.Equal("jfK-Pf_y.mp3", Name("https://www.youtube.com/watch?t=10&v=jfK-Pf_y"));
        Assert.Equal("emb1.mp3", Name("youtube.com/embed/emb1?start=5"));
        // A host other than YouTube is named by the lowercase hex SHA-1 of the UTF-8 URL, even
        // when it has a v parameter.
        var other = "https://media.example/watch?v=abc";
        Assert.Equal(Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(other))).ToLowerInvariant() + ".mp3", Name(other));
    }
}
