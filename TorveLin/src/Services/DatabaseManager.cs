/*
 * Stores a music library, playlists, schedules and a separate set of licensing tables in one
 * SQLite file under an app folder. The constructor picks the folder, fixes the database path and
 * then builds or reuses the schema, seeding default profiles when none exist and a super-admin
 * user. Each query or update method opens its own short-lived connection from GetConnectionString,
 * runs parameterized SQL and disposes it, so no connection state is shared between calls.
 * DownloadAndAddSongsAsync fills a cache folder over HTTP and records each file through AddSong,
 * while the read methods map rows into the nested record classes or the Schedule model.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace TorveLin.Services
{
    public class DatabaseManager
    {
        /// <summary>
        /// Full path of the SQLite file inside appFolder; GetConnectionString builds every
        /// connection from it, so it must be set in the constructor before InitializeDatabase runs.
        /// </summary>
        private readonly string dbPath;
        /// <summary>
        /// Directory holding the database: the executable's base directory in portable mode,
        /// otherwise a TorveLin folder under the user's local application data.
        /// </summary>
        private readonly string appFolder;

        public DatabaseManager(bool portable = false)
        {
            if (portable)
            {
                appFolder = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                appFolder = Path.Combine(localAppData, "TorveLin");
            }

            // The folder has to exist first, because opening a SQLite connection creates a missing
            // database file but not missing directories.
            if (!Directory.Exists(appFolder)) Directory.CreateDirectory(appFolder);

            dbPath = Path.Combine(appFolder, "melrerex.db");
            // Runs on every construction; the schema statements only create what is absent, so an
            // existing database keeps its tables and rows.
            InitializeDatabase();
        }

        public string GetAppFolder() => appFolder;

        /// <summary>
        /// Downloads each song into cacheFolder unless a file with the derived name is already
        /// there, then adds a Songs row for it with no playlist, and returns how many songs were
        /// recorded. Songs are handled one after another; any exception for one song skips it
        /// uncounted and the loop goes on, so a missing cacheFolder or unreachable URLs give a
        /// smaller count, down to 0.
        /// </summary>
        public async Task<int> DownloadAndAddSongsAsync(List<(string url, string title, string artist)> songList, string cacheFolder)
        {
            int added = 0;
            using var httpClient = new HttpClient();
            foreach (var song in songList)
            {
                try
                {
                    // Name example: artist "X", title "A/B" gives "X - A/B.mp3"; splitting on
                    // invalid file-name characters and joining with "_" turns it into "X -
                    // A_B.mp3". Each invalid character becomes one underscore, so two different
                    // titles can map to the same name and share one file.
                    string safeName = $"{song.artist} - {song.title}.mp3";
                    string safeNameCleaned = string.Join("_", safeName.Split(Path.GetInvalidFileNameChars()));
                    string filePath = Path.Combine(cacheFolder, safeNameCleaned);

                    // A cached file is reused without downloading, but AddSong still runs, so
                    // calling this again with the same list inserts another Songs row per song;
                    // Songs has no uniqueness rule on FilePath.
                    if (!File.Exists(filePath))
                    {
                        // The whole body is read into memory before anything is written, so a
                        // failed download writes no file for the cache check to find later.
                        var bytes = await httpClient.GetByteArrayAsync(song.url);
                        await File.WriteAllBytesAsync(filePath, bytes);
                    }

                    AddSong(filePath, song.title, song.artist);
                    added++;
                }
                catch (Exception)
                {
                }
            }
            return added;
        }

        public string GetConnectionString() => $"Data Source={dbPath}";

        /// <summary>
        /// Creates the music tables on one connection with one reused command, then the licensing
        /// tables, then the seed rows. CREATE TABLE IF NOT EXISTS skips an existing table entirely,
        /// so a column added to one of these statements does not reach a database file that already
        /// has that table.
        /// </summary>
        private void InitializeDatabase()
        {
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Settings (
                    Key TEXT PRIMARY KEY,
                    Value TEXT
                );
            ";
            cmd.ExecuteNonQuery();

            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Profiles (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL
                );
            ";
            cmd.ExecuteNonQuery();

            // ProfileId here and the PlaylistId columns below may be NULL, meaning the row belongs
            // to no profile or playlist; AddPlaylist and AddSong write NULL when no id is given.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Playlists (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    ProfileId INTEGER,
                    FOREIGN KEY(ProfileId) REFERENCES Profiles(Id)
                );
            ";
            cmd.ExecuteNonQuery();

            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Songs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FilePath TEXT NOT NULL,
                    Title TEXT,
                    Artist TEXT,
                    PlaylistId INTEGER,
                    FOREIGN KEY(PlaylistId) REFERENCES Playlists(Id)
                );
            ";
            cmd.ExecuteNonQuery();

            // StartTime and EndTime are plain text, and IsActive falls back to its default of 1
            // because AddSchedule never sets it.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Schedules (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StartTime TEXT NOT NULL,
                    EndTime TEXT NOT NULL,
                    PlaylistId INTEGER,
                    IsActive INTEGER DEFAULT 1,
                    FOREIGN KEY(PlaylistId) REFERENCES Playlists(Id)
                );
            ";
            cmd.ExecuteNonQuery();

            InitializeMelrerexLicenseHubSchema(connection);

            // Seeding runs last so the Profiles table exists when it is counted.
            SeedMockData(connection);
        }

        /// <summary>
        /// Creates the licensing tables with a single command holding many statements. Ids are TEXT
        /// keys with no generated value, unlike the autoincrement integers of the music tables;
        /// lists such as allowed apps, device ids and previous paths are kept as JSON text
        /// defaulting to '[]', and timestamps default to SQLite's CURRENT_TIMESTAMP, a UTC
        /// 'YYYY-MM-DD HH:MM:SS' string.
        /// </summary>
        private void InitializeMelrerexLicenseHubSchema(SqliteConnection connection)
        {
            var cmd = connection.CreateCommand();
            // The closing INSERT OR IGNORE adds the super-admin row only when neither its userId
            // nor its unique email is present, so restarts neither duplicate it nor overwrite
            // later edits to it.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS users (
                    userId TEXT PRIMARY KEY,
                    email TEXT NOT NULL UNIQUE,
                    displayName TEXT,
                    role TEXT NOT NULL DEFAULT 'user',
                    isActive INTEGER NOT NULL DEFAULT 1,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE TABLE IF NOT EXISTS companies (
                    companyId TEXT PRIMARY KEY,
                    companyName TEXT NOT NULL,
                    isActive INTEGER NOT NULL DEFAULT 1,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE TABLE IF NOT EXISTS licensePackages (
                    packageId TEXT PRIMARY KEY,
                    packageName TEXT NOT NULL,
                    allowedAppFamiliesJson TEXT NOT NULL,
                    allowedAppsJson TEXT NOT NULL,
                    deviceLimit INTEGER NOT NULL,
                    userLimit INTEGER NOT NULL,
                    startDate TEXT,
                    endDate TEXT,
                    status TEXT NOT NULL DEFAULT 'active'
                );
                CREATE TABLE IF NOT EXISTS licenses (
                    licenseId TEXT PRIMARY KEY,
                    userId TEXT NOT NULL,
                    companyId TEXT,
                    packageId TEXT NOT NULL,
                    startDate TEXT NOT NULL,
                    endDate TEXT NOT NULL,
                    status TEXT NOT NULL DEFAULT 'active',
                    deviceIdsJson TEXT NOT NULL DEFAULT '[]'
                );
                CREATE TABLE IF NOT EXISTS devices (
                    deviceId TEXT PRIMARY KEY,
                    userId TEXT,
                    companyId TEXT,
                    hwid TEXT NOT NULL UNIQUE,
                    computerName TEXT,
                    windowsUserName TEXT,
                    operatingSystem TEXT,
                    ramBytes INTEGER,
                    diskBytes INTEGER,
                    ipAddress TEXT,
                    lastSeenAt TEXT
                );
                CREATE TABLE IF NOT EXISTS appFamilies (
                    appFamilyId TEXT PRIMARY KEY,
                    familyName TEXT NOT NULL,
                    description TEXT,
                    appsJson TEXT NOT NULL DEFAULT '[]',
                    packageGroup TEXT NOT NULL DEFAULT 'Melrerex Suite',
                    isActive INTEGER NOT NULL DEFAULT 1
                );
                CREATE TABLE IF NOT EXISTS apps (
                    appId TEXT PRIMARY KEY,
                    appFamilyId TEXT NOT NULL,
                    appName TEXT NOT NULL,
                    displayName TEXT,
                    executableName TEXT,
                    originalExecutableName TEXT,
                    currentPath TEXT,
                    previousPathsJson TEXT NOT NULL DEFAULT '[]',
                    version TEXT,
                    productVersion TEXT,
                    fileDescription TEXT,
                    productName TEXT,
                    companyName TEXT,
                    sha256 TEXT,
                    md5 TEXT,
                    fileSize INTEGER,
                    architecture TEXT,
                    appType TEXT,
                    variant TEXT,
                    status TEXT,
                    isActive INTEGER NOT NULL DEFAULT 1,
                    licenseRequired INTEGER NOT NULL DEFAULT 1,
                    adsEnabled INTEGER NOT NULL DEFAULT 1,
                    remoteKillEnabled INTEGER NOT NULL DEFAULT 1,
                    updateEnabled INTEGER NOT NULL DEFAULT 1,
                    latestVersion TEXT,
                    minimumVersion TEXT,
                    downloadUrl TEXT,
                    releaseNotes TEXT,
                    createdAt TEXT,
                    updatedAt TEXT,
                    lastSeenAt TEXT
                );
                CREATE TABLE IF NOT EXISTS appFiles (
                    fileId TEXT PRIMARY KEY,
                    appId TEXT NOT NULL,
                    fileName TEXT NOT NULL,
                    filePath TEXT NOT NULL,
                    sha256 TEXT NOT NULL,
                    md5 TEXT,
                    version TEXT,
                    size INTEGER,
                    status TEXT,
                    discoveredAt TEXT,
                    lastModifiedAt TEXT,
                    classification TEXT
                );
                CREATE TABLE IF NOT EXISTS appVersions (
                    versionId TEXT PRIMARY KEY,
                    appId TEXT NOT NULL,
                    appFamilyId TEXT NOT NULL,
                    version TEXT NOT NULL,
                    channel TEXT NOT NULL,
                    fileName TEXT NOT NULL,
                    sha256 TEXT,
                    downloadUrl TEXT,
                    releaseNotes TEXT,
                    isMandatory INTEGER NOT NULL DEFAULT 0,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE TABLE IF NOT EXISTS exeInventory (
                    inventoryId TEXT PRIMARY KEY,
                    appId TEXT,
                    appFamilyId TEXT,
                    fileName TEXT NOT NULL,
                    filePath TEXT NOT NULL,
                    sha256 TEXT,
                    md5 TEXT,
                    status TEXT,
                    payloadJson TEXT NOT NULL,
                    discoveredAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    lastSeenAt TEXT
                );
                CREATE TABLE IF NOT EXISTS remoteControls (
                    ruleId TEXT PRIMARY KEY,
                    scope TEXT NOT NULL,
                    targetId TEXT NOT NULL,
                    action TEXT NOT NULL,
                    message TEXT,
                    isActive INTEGER NOT NULL DEFAULT 1,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE TABLE IF NOT EXISTS ads (
                    adId TEXT PRIMARY KEY,
                    title TEXT NOT NULL,
                    message TEXT NOT NULL,
                    type TEXT NOT NULL,
                    targetJson TEXT NOT NULL,
                    isActive INTEGER NOT NULL DEFAULT 1,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE TABLE IF NOT EXISTS appLogs (
                    logId TEXT PRIMARY KEY,
                    appId TEXT,
                    appFamilyId TEXT,
                    userId TEXT,
                    deviceId TEXT,
                    level TEXT,
                    message TEXT,
                    payloadJson TEXT,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE TABLE IF NOT EXISTS errorLogs (
                    errorId TEXT PRIMARY KEY,
                    appId TEXT,
                    appFamilyId TEXT,
                    userId TEXT,
                    deviceId TEXT,
                    message TEXT,
                    stackTrace TEXT,
                    payloadJson TEXT,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE TABLE IF NOT EXISTS payments (
                    paymentId TEXT PRIMARY KEY,
                    licenseId TEXT,
                    amount REAL,
                    currency TEXT NOT NULL DEFAULT 'USD',
                    status TEXT,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE TABLE IF NOT EXISTS deployments (
                    deploymentId TEXT PRIMARY KEY,
                    appId TEXT,
                    appFamilyId TEXT,
                    version TEXT,
                    channel TEXT,
                    fileName TEXT,
                    sha256 TEXT,
                    downloadUrl TEXT,
                    status TEXT,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE TABLE IF NOT EXISTS settings (
                    key TEXT PRIMARY KEY,
                    value TEXT
                );
                CREATE TABLE IF NOT EXISTS scanReports (
                    reportId TEXT PRIMARY KEY,
                    currentJsonPath TEXT,
                    diffJsonPath TEXT,
                    htmlReportPath TEXT,
                    summaryJson TEXT,
                    createdAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                INSERT OR IGNORE INTO users (userId, email, displayName, role, isActive)
                VALUES ('super-admin', 'admin@mail.example', 'Melrerex Super Admin', 'super_admin', 1);
            ";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts four default profiles only when Profiles is empty, so deleting every profile
        /// brings them back on the next construction.
        /// </summary>
        private void SeedMockData(SqliteConnection connection)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Profiles";
            // SQLite hands COUNT(*) back as a 64-bit integer, hence the cast to long.
            long count = (long)cmd.ExecuteScalar()!;
            if (count == 0)
            {
                cmd.CommandText = @"
                    INSERT INTO Profiles (Name) VALUES ('Kafe Modu');
                    INSERT INTO Profiles (Name) VALUES ('Otel Modu');
                    INSERT INTO Profiles (Name) VALUES ('Market Modu');
                    INSERT INTO Profiles (Name) VALUES ('Ofis Modu');
                ";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one song and returns its new row id. A null title or artist is stored as NULL,
        /// and a missing playlistId leaves the song outside any playlist.
        /// </summary>
        public int AddSong(string filePath, string title, string artist, int? playlistId = null)
        {
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO Songs (FilePath, Title, Artist, PlaylistId) VALUES ($filePath, $title, $artist, $playlistId);";
            cmd.Parameters.AddWithValue("$filePath", filePath);
            cmd.Parameters.AddWithValue("$title", title ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$artist", artist ?? (object)DBNull.Value);
            if (playlistId.HasValue)
            {
                cmd.Parameters.AddWithValue("$playlistId", playlistId.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue("$playlistId", DBNull.Value);
            }
            cmd.ExecuteNonQuery();

            // last_insert_rowid() is tracked per connection, so it must run on this same
            // connection before disposal; Convert.ToInt32 throws OverflowException once ids pass
            // int.MaxValue.
            cmd.CommandText = "SELECT last_insert_rowid();";
            cmd.Parameters.Clear();
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Playlist row as read by GetPlaylists; SongCount is computed by the query, not stored in
        /// any table.
        /// </summary>
        public sealed class PlaylistRecord
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public int SongCount { get; set; }
            /// <summary>
            /// Display text such as "Morning (12)" for a playlist named Morning holding 12 songs.
            /// </summary>
            public override string ToString() => $"{Name} ({SongCount})";
        }

        /// <summary>
        /// Song row as read by GetSongs; the text properties start as "" and NULL columns are read
        /// as "", so they are not null after a read, while PlaylistId stays null for songs in no
        /// playlist.
        /// </summary>
        public sealed class SongRecord
        {
            public int Id { get; set; }
            public int? PlaylistId { get; set; }
            public string Title { get; set; } = "";
            public string Artist { get; set; } = "";
            public string FilePath { get; set; } = "";
        }

        public List<PlaylistRecord> GetPlaylists()
        {
            var list = new List<PlaylistRecord>();
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            var cmd = connection.CreateCommand();
            // The LEFT JOIN keeps playlists with no songs, and COUNT(s.Id) counts only matched
            // songs, so an empty playlist reports 0 where COUNT(*) would report 1. Rows come back
            // sorted by name.
            cmd.CommandText = @"
                SELECT p.Id, p.Name, COUNT(s.Id) AS SongCount
                FROM Playlists p
                LEFT JOIN Songs s ON s.PlaylistId = p.Id
                GROUP BY p.Id, p.Name
                ORDER BY p.Name;";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new PlaylistRecord
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    SongCount = reader.GetInt32(2)
                });
            }
            return list;
        }

        /// <summary>
        /// Creates a playlist, optionally tied to a profile, and returns its new id, read with
        /// last_insert_rowid() on the same connection as in AddSong.
        /// </summary>
        public int AddPlaylist(string name, int? profileId = null)
        {
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO Playlists (Name, ProfileId) VALUES ($name, $profileId);";
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$profileId", profileId.HasValue ? (object)profileId.Value : DBNull.Value);
            cmd.ExecuteNonQuery();

            cmd.CommandText = "SELECT last_insert_rowid();";
            cmd.Parameters.Clear();
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Removes a playlist and by default keeps its songs by clearing their PlaylistId; with
        /// keepSongs false the songs are deleted too. Both steps share one transaction, so if
        /// either throws before Commit the disposed transaction rolls back and nothing changes.
        /// </summary>
        public void DeletePlaylist(int playlistId, bool keepSongs = true)
        {
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            using var transaction = connection.BeginTransaction();
            var cmd = connection.CreateCommand();
            // While a transaction is open on the connection, Microsoft.Data.Sqlite requires each
            // command to be enlisted in it and throws otherwise.
            cmd.Transaction = transaction;

            // Songs are handled before the playlist row so none is left pointing at a deleted
            // playlist id.
            if (keepSongs)
            {
                cmd.CommandText = "UPDATE Songs SET PlaylistId = NULL WHERE PlaylistId = $playlistId;";
            }
            else
            {
                cmd.CommandText = "DELETE FROM Songs WHERE PlaylistId = $playlistId;";
            }
            cmd.Parameters.AddWithValue("$playlistId", playlistId);
            cmd.ExecuteNonQuery();

            // The $playlistId parameter added above is still attached to cmd and is reused by this
            // statement.
            cmd.CommandText = "DELETE FROM Playlists WHERE Id = $playlistId;";
            cmd.ExecuteNonQuery();

            transaction.Commit();
        }

        /// <summary>
        /// Deletes the song row only; the audio file on disk, such as one cached by
        /// DownloadAndAddSongsAsync, stays where it is.
        /// </summary>
        public void DeleteSong(int songId)
        {
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM Songs WHERE Id = $songId;";
            cmd.Parameters.AddWithValue("$songId", songId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Detaches a song from its playlist but keeps it in the library, unlike DeleteSong; a song
        /// sits in at most one playlist since PlaylistId is a single column.
        /// </summary>
        public void RemoveSongFromPlaylist(int songId)
        {
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            var cmd = connection.CreateCommand();
            cmd.CommandText = "UPDATE Songs SET PlaylistId = NULL WHERE Id = $songId;";
            cmd.Parameters.AddWithValue("$songId", songId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns songs newest first by id, for one playlist or for the whole library when
        /// playlistId is null. Songs without a playlist appear only in the unfiltered call, since
        /// PlaylistId = $playlistId never matches NULL.
        /// </summary>
        public List<SongRecord> GetSongs(int? playlistId = null)
        {
            var list = new List<SongRecord>();
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            var cmd = connection.CreateCommand();
            if (playlistId.HasValue)
            {
                cmd.CommandText = "SELECT Id, Title, Artist, FilePath, PlaylistId FROM Songs WHERE PlaylistId = $playlistId ORDER BY Id DESC;";
                cmd.Parameters.AddWithValue("$playlistId", playlistId.Value);
            }
            else
            {
                cmd.CommandText = "SELECT Id, Title, Artist, FilePath, PlaylistId FROM Songs ORDER BY Id DESC;";
            }

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A NULL Title, Artist or FilePath reads as DBNull, whose ToString is "", so those
                // properties end up empty rather than null.
                list.Add(new SongRecord
                {
                    Id = reader.GetInt32(0),
                    Title = reader[1]?.ToString() ?? "",
                    Artist = reader[2]?.ToString() ?? "",
                    FilePath = reader[3]?.ToString() ?? "",
                    PlaylistId = reader.IsDBNull(4) ? null : reader.GetInt32(4)
                });
            }
            return list;
        }

        /// <summary>
        /// Returns the new schedule id. Times are kept as "HH:mm" text, as the table stores them.
        /// </summary>
        public int AddSchedule(string startTime, string endTime, int playlistId)
        {
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            var cmd = connection.CreateCommand();
            // IsActive is left to the column default of 1, so every new schedule starts active.
            cmd.CommandText = "INSERT INTO Schedules (StartTime, EndTime, PlaylistId) VALUES ($startTime, $endTime, $playlistId);";
            cmd.Parameters.AddWithValue("$startTime", startTime);
            cmd.Parameters.AddWithValue("$endTime", endTime);
            cmd.Parameters.AddWithValue("$playlistId", playlistId);
            cmd.ExecuteNonQuery();

            cmd.CommandText = "SELECT last_insert_rowid();";
            cmd.Parameters.Clear();
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Returns all schedules in StartTime order. That order is textual, so it matches clock
        /// order only for zero-padded times: "09:30" sorts before "18:00", but "9:30" would sort
        /// after it.
        /// </summary>
        public List<TorveLin.Models.Schedule> GetSchedules()
        {
            var list = new List<TorveLin.Models.Schedule>();
            using var connection = new SqliteConnection(GetConnectionString());
            connection.Open();

            var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT Id, StartTime, EndTime, PlaylistId, IsActive FROM Schedules ORDER BY StartTime;";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // IsActive is false only for a stored 0; a 1 or a NULL reads as true.
                list.Add(new TorveLin.Models.Schedule
                {
                    Id = reader.GetInt32(0),
                    StartTime = reader.GetString(1),
                    EndTime = reader.GetString(2),
                    PlaylistId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                    IsActive = reader.IsDBNull(4) || reader.GetInt64(4) != 0
                });
            }
            return list;
        }
    }
}
