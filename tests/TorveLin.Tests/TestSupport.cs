using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TorveLin.Tests;

/// <summary>
/// Test-wide setup: the user profile (LocalApplicationData) is a temporary folder, and every HTTP
/// request that is not for 127.0.0.1 goes to a closed port on this machine, so nothing reaches the
/// internet.
/// </summary>
public static class TestSupport
{
    public static readonly string Profile = Path.Combine(Path.GetTempPath(), "torvelin-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void Init()
    {
        Directory.CreateDirectory(Profile);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Profile);
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9") { BypassProxyOnLocal = true };
    }

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Profile, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Starts from no licence file and an empty music database, as a new user does.
    /// </summary>
    public static void ResetProfile()
    {
        SqliteConnection.ClearAllPools();
        foreach (var file in new[] { Path.Combine("MelrerexSuite", "melrerex_license.json"), Path.Combine("TorveLin", "melrerex.db") })
            if (File.Exists(Path.Combine(LocalAppData, file))) File.Delete(Path.Combine(LocalAppData, file));
    }

    /// <summary>
    /// A stereo 44.1 kHz sine tone written with NAudio.Core's WaveFileWriter.
    /// </summary>
    public static string WriteTone(double seconds, string? path = null)
    {
        path ??= Path.Combine(NewFolder(), "tone.wav");
        var tone = new SignalGenerator(44100, 2) { Frequency = 440, Gain = 0.5 };
        WaveFileWriter.CreateWaveFile16(path, tone.Take(TimeSpan.FromSeconds(seconds)));
        return path;
    }

    public static async Task WaitUntil(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Koşul zamanında sağlanmadı.");
            await Task.Delay(50);
        }
    }
}

[CollectionDefinition("profile", DisableParallelization = true)]
public class ProfileCollection;

/// <summary>
/// An HTTP server on 127.0.0.1 that answers each request with the test's own function of its
/// path and body, and records the paths it was asked for.
/// </summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, string, (int Status, byte[] Body)> _respond;

    public string Url { get; }
    public List<string> Requests { get; } = [];

    public LocalHttpServer(Func<string, string, (int Status, byte[] Body)> respond)
    {
        _respond = respond;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    lock (Requests) Requests.Add(context.Request.Url!.AbsolutePath);
                    var (status, bytes) = _respond(context.Request.Url!.AbsolutePath, body);
                    context.Response.StatusCode = status;
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                catch { }
            });
        }
    }

    public void Dispose() => _listener.Close();
}
