/*
 * Plays real audio through RadioService and AudioPlayerService, using tones from TestSupport and a
 * LocalHttpServer that serves the stations. It also checks the DatabaseManager song library and
 * SchedulerService against a fresh profile. Playback is confirmed by waiting on CurrentLevel and
 * IsPlaying rather than by sleeping a fixed time. LibraryTests and SchedulerTests reset the shared
 * profile, so they join the "profile" collection and run one at a time with the other tests there.
 */
using System.Reflection;
using System.Text;
using TorveLin.Services;

namespace TorveLin.Tests;

public class PlaybackTests
{
    [Fact]
    public async Task RadioPlaysPlaylistStationsThenAnother()
    {
        var tone = File.ReadAllBytes(TestSupport.WriteTone(10));
        // This is filled in after the server is created. The handler reads it only when a request
        // arrives, so the playlists carry the real address.
        var url = "";
        using var server = new LocalHttpServer((path, _) => path switch
        {
            "/station.pls" => (200, Encoding.ASCII.GetBytes($"[playlist]\nNumberOfEntries=1\nFile1={url}tone.wav?kbps=128\nTitle1=Test\n")),
            "/station.asx" => (200, Encoding.ASCII.GetBytes($"<asx version=\"3.0\">\n<entry>\n<title>Test</title><REF HREF=\"{url}a.wav\"/>\n</entry>\n</asx>\n")),
            "/station.m3u" => (200, Encoding.ASCII.GetBytes("#EXTM3U\n/b.wav\n")),
            "/tone.wav" or "/playlist/tone.wav" or "/a.wav" or "/b.wav" => (200, tone),
            _ => (404, [])
        });
        url = server.Url;
        using var radio = new RadioService();
        var pls = new RadioStation { Name = "Pls", StreamUrl = server.Url + "station.pls" };

        await radio.PlayAsync(pls);
        Assert.Same(pls, radio.CurrentStation);
        Assert.True(radio.IsPlaying);
        await TestSupport.WaitUntil(() => radio.CurrentLevel > 0);
        // The pls entry ends in a query string, yet the request is recorded as /tone.wav.
        Assert.Contains("/tone.wav", server.Requests);

        // The asx entry gives an absolute URL and the m3u entry a path from the site root. Both
        // must turn into a request on this server.
        foreach (var (playlist, stream) in new[] { ("station.asx", "/a.wav"), ("station.m3u", "/b.wav") })
        {
            await radio.PlayAsync(new RadioStation { Name = playlist, StreamUrl = server.Url + playlist });
            await TestSupport.WaitUntil(() => radio.CurrentLevel > 0 && radio.IsPlaying);
            Assert.Contains(stream, server.Requests);
        }

        // A direct wav whose path contains "playlist" is still expected to play.
        var second = new RadioStation { Name = "Ffmpeg", StreamUrl = server.Url + "playlist/tone.wav" };
        await radio.PlayAsync(second);
        Assert.Same(second, radio.CurrentStation);
        await TestSupport.WaitUntil(() => radio.CurrentLevel > 0 && radio.IsPlaying);

        radio.Stop();
        Assert.Equal((null, false, 0f), (radio.CurrentStation, radio.IsPlaying, radio.CurrentLevel));
        // Stations are expected to be sorted by category, then by name.
        Assert.Equal(radio.Stations.OrderBy(s => s.Category).ThenBy(s => s.Name), radio.Stations);
    }

    [Fact]
    public async Task RadioPlaysNothingForACallThatIsOvertaken()
    {
        var tone = File.ReadAllBytes(TestSupport.WriteTone(10));
        // The semaphore starts at zero, so every /slow request waits until a Release lets one
        // through.
        var gate = new SemaphoreSlim(0);
        using var server = new LocalHttpServer((path, _) =>
        {
            if (path.StartsWith("/slow")) gate.Wait();
            return path == "/slow.m3u" ? (200, Encoding.ASCII.GetBytes("late.wav\n")) : (200, tone);
        });
        using var radio = new RadioService();

        // Another station is chosen while the first one's playlist is still downloading.
        var first = radio.PlayAsync(new RadioStation { Name = "Yavaş", StreamUrl = server.Url + "slow.m3u" });
        await TestSupport.WaitUntil(() => server.Requests.Contains("/slow.m3u"));
        var chosen = new RadioStation { Name = "Hızlı", StreamUrl = server.Url + "fast.wav" };
        await radio.PlayAsync(chosen);
        gate.Release();
        // The overtaken call finishes without taking over the player or fetching its playlist's
        // entry.
        await first;
        Assert.Same(chosen, radio.CurrentStation);
        Assert.DoesNotContain("/late.wav", server.Requests);

        // The radio is stopped while a stream is still opening.
        var opening = radio.PlayAsync(new RadioStation { Name = "Yavaş", StreamUrl = server.Url + "slow.wav" });
        await TestSupport.WaitUntil(() => server.Requests.Contains("/slow.wav"));
        // Stopping while the stream is still opening leaves nothing playing once that request
        // completes.
        radio.Stop();
        gate.Release();
        await opening;
        Assert.Equal((null, false), (radio.CurrentStation, radio.IsPlaying));
    }

    [Fact]
    public async Task PlayerPlaysFilesInTurnUntilStopped()
    {
        var first = TestSupport.WriteTone(0.4);
        var second = TestSupport.WriteTone(0.4);
        using var player = new AudioPlayerService();

        player.Play([first, second]);
        Assert.Equal(first, player.CurrentFile);
        // The player is expected to reach the second file, then wrap back to the first.
        await TestSupport.WaitUntil(() => player.CurrentFile == second && player.IsPlaying);
        await TestSupport.WaitUntil(() => player.CurrentFile == first && player.IsPlaying);

        player.Stop();
        // The pause gives any song-end handling already under way time to run, so a late restart
        // would show in the assert.
        await Task.Delay(700);
        Assert.Equal((false, null), (player.IsPlaying, player.CurrentFile));
    }
}

[Collection("profile")]
public class LibraryTests
{
    [Fact]
    public void PlaylistsKeepOrDeleteTheirSongs()
    {
        TestSupport.ResetProfile();
        var db = new DatabaseManager();
        var cafe = db.AddPlaylist("Kafe");
        var empty = db.AddPlaylist("Boş");
        var a = db.AddSong("/m/a.mp3", "A", "X", cafe);
        var b = db.AddSong("/m/b.mp3", "B", "X", cafe);
        // A null title and artist are expected back as empty strings, with no playlist.
        var loose = db.AddSong("/m/c.mp3", null!, null!);

        Assert.Equal([("Boş", 0), ("Kafe", 2)], db.GetPlaylists().Select(p => (p.Name, p.SongCount)));
        // Songs are expected newest first, and playlists by name.
        Assert.Equal([loose, b, a], db.GetSongs().Select(s => s.Id));
        Assert.Equal([b, a], db.GetSongs(cafe).Select(s => s.Id));
        Assert.Equal(("", "", null), (db.GetSongs()[0].Title, db.GetSongs()[0].Artist, db.GetSongs()[0].PlaylistId));

        db.RemoveSongFromPlaylist(b);
        Assert.Equal([a], db.GetSongs(cafe).Select(s => s.Id));
        // By default, deleting a playlist keeps its songs and unlinks them. With keepSongs: false,
        // the songs are deleted too.
        db.DeletePlaylist(cafe);
        Assert.Equal(3, db.GetSongs().Count);
        Assert.All(db.GetSongs(), s => Assert.Null(s.PlaylistId));

        db.AddSong("/m/d.mp3", "D", "Y", empty);
        db.DeletePlaylist(empty, keepSongs: false);
        db.DeleteSong(loose);
        Assert.Equal([b, a], db.GetSongs().Select(s => s.Id));
        Assert.Empty(db.GetPlaylists());
    }

    [Fact]
    public async Task DownloadAddsTheGoodUrlsAndReusesTheCache()
    {
        TestSupport.ResetProfile();
        using var server = new LocalHttpServer((path, _) => path == "/missing.mp3" ? (404, []) : (200, Encoding.ASCII.GetBytes("mp3" + path)));
        var db = new DatabaseManager();
        var cache = TestSupport.NewFolder();
        // The second URL answers 404 and is skipped, so each run adds two songs.
        List<(string, string, string)> songs = [(server.Url + "one.mp3", "Back", "AC/DC"), (server.Url + "missing.mp3", "Yok", "Hiç"), (server.Url + "two.mp3", "İki", "Sanatçı")];

        Assert.Equal(2, await db.DownloadAndAddSongsAsync(songs, cache));
        // Cache files are named "Artist - Title.mp3", with the slash in AC/DC replaced.
        Assert.Equal("mp3/one.mp3", File.ReadAllText(Path.Combine(cache, "AC_DC - Back.mp3")));
        Assert.True(File.Exists(Path.Combine(cache, "Sanatçı - İki.mp3")));
        Assert.Equal(Path.Combine(cache, "AC_DC - Back.mp3"), db.GetSongs().Last().FilePath);

        // A second run adds the rows again but takes one.mp3 from the cache. The missing file is
        // requested each time.
        Assert.Equal(2, await db.DownloadAndAddSongsAsync(songs, cache));
        Assert.Equal(4, db.GetSongs().Count);
        Assert.Single(server.Requests, "/one.mp3");
        Assert.Equal(2, server.Requests.Count(r => r == "/missing.mp3"));
    }
}

[Collection("profile")]
public class SchedulerTests
{
    private static (DatabaseManager Db, int PlaylistId, string Song) Library()
    {
        TestSupport.ResetProfile();
        var db = new DatabaseManager();
        var playlist = db.AddPlaylist("Sabah");
        var song = TestSupport.WriteTone(5);
        db.AddSong(song, "Ton", "Test", playlist);
        return (db, playlist, song);
    }

    /// <summary>
    /// Gives the time of day shifted by the offset, in the HH:mm form that schedules store.
    /// </summary>
    private static string At(TimeSpan fromNow) => DateTime.Now.Add(fromNow).ToString("HH:mm");

    [Fact]
    public void StartPlaysThePlaylistWhoseWindowHoldsNow()
    {
        var (db, playlist, song) = Library();
        using var player = new AudioPlayerService();
        // A window starting an hour ahead leaves the player idle.
        db.AddSchedule(At(TimeSpan.FromHours(1)), At(TimeSpan.FromHours(2)), playlist);
        using (var idle = new SchedulerService(db, player)) idle.Start();
        Assert.False(player.IsPlaying);

        var id = db.AddSchedule(At(TimeSpan.FromHours(-1)), At(TimeSpan.FromHours(1)), playlist);
        using var scheduler = new SchedulerService(db, player);
        scheduler.Start();
        // Start plays right away when the current time lies inside an active window.
        Assert.Equal((song, true), (player.CurrentFile, player.IsPlaying));

        // Once no window holds any more, the player stops.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(db.GetConnectionString()))
        {
            connection.Open();
            var cmd = connection.CreateCommand();
            cmd.CommandText = "UPDATE Schedules SET IsActive = 0 WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        // Runs one check at once through reflection instead of waiting for the scheduler's own
        // check.
        typeof(SchedulerService).GetMethod("CheckSchedule", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(scheduler, null);
        Assert.Equal((null, false), (player.CurrentFile, player.IsPlaying));
    }

    [Fact]
    public void AWindowEndingBeforeItStartsRunsPastMidnight()
    {
        // Keeps the minutes around midnight out, where these windows would not wrap.
        while (DateTime.Now.TimeOfDay.TotalMinutes is >= 1438 or < 1) Thread.Sleep(1000);
        var (db, playlist, song) = Library();
        using var player = new AudioPlayerService();
        // An end before the start wraps past midnight. At 14:30, this window runs from 14:31
        // through midnight to 14:30, and since the end is not included, 14:30 itself is outside.
        db.AddSchedule(At(TimeSpan.FromMinutes(1)), At(TimeSpan.Zero), playlist);
        using (var endedNow = new SchedulerService(db, player)) endedNow.Start();
        Assert.False(player.IsPlaying);

        // Ending at 00:00 makes the window run from now until midnight, which includes now.
        db.AddSchedule(At(TimeSpan.Zero), "00:00", playlist);
        using var scheduler = new SchedulerService(db, player);
        scheduler.Start();
        Assert.Equal(song, player.CurrentFile);
    }
}
