/*
 * Tests the licence SDK client, the ad targeting filter, the executable naming helpers and the PE
 * architecture reader. The licence test builds each client over a counting stub handler, so no
 * request leaves the process. It runs the clients one after another against one cache folder, so
 * each client reads what the one before it wrote.
 */
using System.Net;
using TorveLin.MelrerexLicenseHub.Models;
using TorveLin.MelrerexLicenseHub.Sdk;

namespace TorveLin.Tests;

public class SdkTests
{
    /// <summary>
    /// Stands in for the network. Every send is counted first and then answered by the test's
    /// function, so an answer that throws still counts as one call and its exception reaches the
    /// client.
    /// </summary>
    private sealed class Handler(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(answer());
        }
    }

    private static (MelrerexCoreClient Client, Handler Handler) Client(string cacheDirectory, Func<HttpResponseMessage> answer)
    {
        var handler = new Handler(answer);
        // The base URI is never contacted because the stub handler answers every request. The
        // three offline days decide the stale-timestamp case further down.
        var options = new MelrerexCoreOptions { ApiBaseUri = new Uri("http://127.0.0.1:9"), CacheDirectory = cacheDirectory, MaxOfflineDays = 3 };
        return (new MelrerexCoreClient(options, new HttpClient(handler) { BaseAddress = options.ApiBaseUri }), handler);
    }

    [Fact]
    public async Task InitializeAsyncCachesTheAnswerForTheOfflineGraceDays()
    {
        var cache = TestSupport.NewFolder();
        var deny = new StringContent("{\"allowed\":false,\"code\":\"license_expired\",\"message\":\"Bitti\"}");
        var (online, _) = Client(cache, () => new HttpResponseMessage(HttpStatusCode.OK) { Content = deny });
        Assert.Equal("license_expired", (await online.InitializeAsync("ali", null)).Code);
        Assert.Single(Directory.GetFiles(cache, "*.license.cache"));

        var (offline, handler) = Client(cache, () => throw new HttpRequestException("bağlantı yok"));
        Assert.Equal("license_expired", (await offline.InitializeAsync("ali", null)).Code);
        // One call shows that with a cached denial the client still tries the network first, and
        // falls back to the cached answer when the request throws.
        Assert.Equal(1, handler.Calls);

        var (allowing, _) = Client(cache, () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"allowed\":true,\"code\":\"allowed\"}") });
        Assert.True((await allowing.InitializeAsync("ali", null)).Allowed);
        var (cached, cachedHandler) = Client(cache, () => throw new HttpRequestException("bağlantı yok"));
        Assert.True((await cached.InitializeAsync("ali", null)).Allowed);
        // Zero calls: once an allowed answer is cached, the client uses it without asking the
        // server at all.
        Assert.Equal(0, cachedHandler.Calls);

        var stamp = Directory.GetFiles(cache, "*.license.timestamp").Single();
        // Four days back is one more than MaxOfflineDays of three, so the cached allowance no
        // longer counts and an online check is demanded.
        File.WriteAllText(stamp, DateTimeOffset.UtcNow.AddDays(-4).ToString("o"));
        var result = await cached.InitializeAsync("ali", null);
        Assert.Equal(("online_check_required", false), (result.Code, result.Allowed));

        // The cache is replaced with forty zero bytes while the timestamp is fresh. This checks
        // that a cache file which can't be read as an answer also demands an online check.
        File.WriteAllBytes(Directory.GetFiles(cache, "*.license.cache").Single(), new byte[40]);
        File.WriteAllText(stamp, DateTimeOffset.UtcNow.ToString("o"));
        Assert.Equal("online_check_required", (await cached.InitializeAsync("ali", null)).Code);
    }

    [Fact]
    public void IsTargetedNeedsAnActiveAdForTheFamilyAndPackage()
    {
        // Asks about family torvelin and package pro. Empty lists mean no restriction, which is
        // why the call with no arguments is targeted.
        static bool Targeted(bool active = true, string[]? families = null, string[]? packages = null) =>
            MelrerexAdClient.IsTargeted(new AdCampaign { IsActive = active, TargetAppFamilies = [.. families ?? []], TargetPackages = [.. packages ?? []] }, "torvelin", "pro");

        Assert.True(Targeted());
        // Matching ignores case, and a star matches any value.
        Assert.True(Targeted(families: ["TorveLin"], packages: ["*"]));
        Assert.True(Targeted(families: ["*"], packages: ["PRO", "lite"]));
        Assert.False(Targeted(active: false));
        Assert.False(Targeted(families: ["melrerexzip"]));
        Assert.False(Targeted(packages: ["lite"]));
    }

    [Fact]
    public void NamingNormalizesExecutableNames()
    {
        // App ids are lower case, with the extension and the hyphen dropped. A name that leaves
        // nothing still gets a 32-character id.
        Assert.Equal("melrerexzip", MelrerexNaming.ToAppId("Melrerex-Zip.exe"));
        Assert.Equal(32, MelrerexNaming.ToAppId(".exe").Length);
        // The Pro suffix is dropped from the family. With other.exe the second argument gives the
        // family, with an empty name the folder does, and Portable.exe gives unknownapp.
        Assert.Equal("melrerexzip", MelrerexNaming.ToFamilyId("MelrerexZipPro.exe", null, null));
        Assert.Equal("safirzip", MelrerexNaming.ToFamilyId("other.exe", "Safir Zip Final", null));
        Assert.Equal("tools", MelrerexNaming.ToFamilyId("", null, "/apps/Tools"));
        Assert.Equal("unknownapp", MelrerexNaming.ToFamilyId("Portable.exe", null, null));
        // The folder wins over the file name: a beta folder beats the Pro suffix. The Windows and
        // home paths show that ordinary folders fall back to stable.
        Assert.Equal("beta", MelrerexNaming.DetectVariant("ZipPro.exe", "/apps/beta"));
        Assert.Equal("archive", MelrerexNaming.DetectVariant("Zip.exe", "/backup"));
        Assert.Equal("pro", MelrerexNaming.DetectVariant("ZipPro.exe", "/apps"));
        Assert.Equal("free", MelrerexNaming.DetectVariant("ZipLite.exe", "/apps"));
        Assert.Equal("stable", MelrerexNaming.DetectVariant("Zip.exe", "/apps"));
        Assert.Equal("stable", MelrerexNaming.DetectVariant("Zip.exe", @"C:\Program Files\Zip"));
        Assert.Equal("stable", MelrerexNaming.DetectVariant("Zip.exe", "/home/ali/Folder"));
    }

    [Fact]
    public void ProcessArchitectureReaderReadsThePeMachine()
    {
        string Pe(ushort machine, int lfanew = 64)
        {
            var bytes = new byte[128];
            // Offset 60 holds the PE e_lfanew field, and the machine value is written at e_lfanew
            // plus 4, after the signature slot.
            BitConverter.GetBytes(lfanew).CopyTo(bytes, 60);
            BitConverter.GetBytes(machine).CopyTo(bytes, 68);
            var path = Path.Combine(TestSupport.NewFolder(), "app.exe");
            File.WriteAllBytes(path, bytes);
            return ProcessArchitectureReader.Read(path);
        }

        Assert.Equal("x64", Pe(0x8664));
        Assert.Equal("unknown", Pe(0x0200));
        // With e_lfanew at 125 the machine field would start at 129, past the end of the 128-byte
        // file, so the reader gives unknown.
        Assert.Equal("unknown", Pe(0x8664, lfanew: 125));
        // A missing file also gives unknown rather than an exception.
        Assert.Equal("unknown", ProcessArchitectureReader.Read(Path.Combine(TestSupport.NewFolder(), "yok.exe")));
    }
}
