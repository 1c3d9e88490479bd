using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using Renci.SshNet;
using UnityEngine;

namespace SQL
{
    /// <summary>
    /// A collection's row in the table of collection infos. Type: 0 local, 1 HTTP, 2 SFTP.
    /// </summary>
    public class PlaylistInfo
    {
        public string Name;
        public int Type;
        public string Url;
        public string Login;
        public string Password;
        public bool isOutDate;

        public PlaylistInfo(string name, int type)
        {
            Name = name;
            Type = type;
        }
    }

    /// <summary>
    /// The table of collection infos in Database.db, one row a name.
    /// </summary>
    public static class PlaylistsInfo
    {
        public static Task AddPlaylistInfo(string name, int type) => Add(new PlaylistInfo(name, type));

        // false when a collection of that name is already there (its row is left as it is).
        internal static async Task<bool> Add(PlaylistInfo info) => await PlaylistStatic.Execute(
            "INSERT OR IGNORE INTO PlaylistsInfo (Name, Type, Url, Login, Password) VALUES (@name, @type, @url, @login, @password)",
            ("@name", info.Name), ("@type", info.Type), ("@url", info.Url), ("@login", info.Login), ("@password", info.Password)) == 1;

        public static async Task<List<PlaylistInfo>> GetAllPlaylistsInfo()
        {
            var infos = new List<PlaylistInfo>();
            using var connection = await PlaylistStatic.Open();
            using var command = PlaylistStatic.Command(connection, "SELECT Name, Type, Url, Login, Password FROM PlaylistsInfo ORDER BY rowid");
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                infos.Add(new PlaylistInfo(reader.GetString(0), reader.GetInt32(1)) { Url = reader[2] as string, Login = reader[3] as string, Password = reader[4] as string });
            return infos;
        }

        public static Task DeletePlaylistInfo(string name) => PlaylistStatic.Execute("DELETE FROM PlaylistsInfo WHERE Name = @name", ("@name", name));
    }

    /// <summary>
    /// The track tables in Database.db, one table per collection, with the columns of
    /// CollectionController.CreateDatabase and modified_at for the tracks of a server.
    /// </summary>
    public static class PlaylistStatic
    {
        internal static readonly HttpClient http = new HttpClient();

        internal static async Task<SqliteConnection> Open()
        {
            var connection = new SqliteConnection("URI=file:" + Application.dataPath + "/Database.db");
            await connection.OpenAsync();
            using var command = Command(connection, "CREATE TABLE IF NOT EXISTS PlaylistsInfo (Name TEXT PRIMARY KEY, Type INTEGER NOT NULL, Url TEXT, Login TEXT, Password TEXT)");
            await command.ExecuteNonQueryAsync();
            return connection;
        }

        internal static SqliteCommand Command(SqliteConnection connection, string sql, params (string name, object value)[] values)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in values)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return command;
        }

        internal static async Task<int> Execute(string sql, params (string name, object value)[] values)
        {
            using var connection = await Open();
            using var command = Command(connection, sql, values);
            return await command.ExecuteNonQueryAsync();
        }

        // Quoted as CollectionController.EscapeTableName does.
        static string Escape(string tableName) => "\"" + tableName.Replace("\"", "\"\"") + "\"";

        public static Task CreateTable(string tableName) => Execute($@"CREATE TABLE IF NOT EXISTS {Escape(tableName)} (
            id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, path TEXT NOT NULL, videopath TEXT DEFAULT '', modified_at TEXT)");

        public static Task ClearTable(string tableName) => Execute($"DELETE FROM {Escape(tableName)}");

        public static Task DeleteTable(string tableName) => Execute($"DROP TABLE IF EXISTS {Escape(tableName)}");

        /// <summary>
        /// Without append the table is emptied first; all in one transaction, so a failure (a null
        /// list) leaves the table as it was.
        /// </summary>
        public static Task UpdateTable(string tableName, List<(string name, string path)> tracks, bool append) =>
            Insert(tableName, tracks.Select(t => new Playlist.TrackData { name = t.name, path = t.path }), !append);

        public static async Task<List<(string name, string path)>> GetTracksAsync(string tableName)
        {
            var tracks = new List<(string name, string path)>();
            using var connection = await Open();
            using var command = Command(connection, $"SELECT name, path FROM {Escape(tableName)} ORDER BY id");
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                tracks.Add((reader.GetString(0), reader.GetString(1)));
            return tracks;
        }

        public static Task AddTracks(string tableName, string name, string path) =>
            Execute($"INSERT INTO {Escape(tableName)} (name, path) VALUES (@name, @path)", ("@name", name), ("@path", path));

        public static Task AddTracks(string tableName, List<string> vkzFiles) =>
            Insert(tableName, vkzFiles.Select(f => new Playlist.TrackData { name = Path.GetFileNameWithoutExtension(f), path = f }), false);

        public static Task DeleteTrack(string tableName, string path) =>
            Execute($"DELETE FROM {Escape(tableName)} WHERE path = @path", ("@path", path));

        public static Task UpdateTrackPath(string tableName, string path, string newPath) =>
            Execute($"UPDATE {Escape(tableName)} SET path = @newPath WHERE path = @path", ("@newPath", newPath), ("@path", path));

        internal static async Task Insert(string tableName, IEnumerable<Playlist.TrackData> tracks, bool clear)
        {
            using var connection = await Open();
            using var transaction = connection.BeginTransaction();
            if (clear)
                using (var command = Command(connection, $"DELETE FROM {Escape(tableName)}"))
                    await command.ExecuteNonQueryAsync();
            foreach (var track in tracks)
            {
                using var command = Command(connection, track.modified_at == null
                    ? $"INSERT INTO {Escape(tableName)} (name, path) VALUES (@name, @path)"
                    : $"INSERT INTO {Escape(tableName)} (name, path, modified_at) VALUES (@name, @path, @modified)",
                    ("@name", track.name), ("@path", track.path), ("@modified", track.modified_at));
                await command.ExecuteNonQueryAsync();
            }
            transaction.Commit();
        }

        /// <summary>
        /// The server's list wins, track by name: new tracks are added, vanished ones removed, and
        /// a track whose modified_at changed takes the server's path again (to be downloaded anew);
        /// an unchanged track keeps its row, a downloaded one its local path.
        /// </summary>
        public static async Task SyncServerTracks(string tableName, List<Playlist.TrackData> serverTracks)
        {
            string table = Escape(tableName);
            using var connection = await Open();
            using var transaction = connection.BeginTransaction();
            var storedNames = new List<string>();
            using (var command = Command(connection, $"SELECT DISTINCT name FROM {table}"))
            using (var reader = await command.ExecuteReaderAsync())
                while (await reader.ReadAsync())
                    storedNames.Add(reader.GetString(0));
            foreach (string name in storedNames.Except(serverTracks.Select(t => t.name)))
                using (var command = Command(connection, $"DELETE FROM {table} WHERE name = @name", ("@name", name)))
                    await command.ExecuteNonQueryAsync();
            foreach (var track in serverTracks)
            {
                var values = new (string, object)[] { ("@name", track.name), ("@path", track.path), ("@modified", track.modified_at) };
                using (var command = Command(connection, $"UPDATE {table} SET path = @path, modified_at = @modified WHERE name = @name AND modified_at IS NOT @modified", values))
                    await command.ExecuteNonQueryAsync();
                using (var command = Command(connection, $@"INSERT INTO {table} (name, path, modified_at) SELECT @name, @path, @modified
                    WHERE NOT EXISTS (SELECT 1 FROM {table} WHERE name = @name)", values))
                    await command.ExecuteNonQueryAsync();
            }
            transaction.Commit();
        }

        /// <summary>
        /// Each http(s) track is downloaded into ApplicationData.basePath and its row then points at
        /// the local file; a track that fails is logged and stays online.
        /// </summary>
        public static async Task DownloadAllHttpFilesAndReplacePath(string tableName)
        {
            Directory.CreateDirectory(ApplicationData.basePath);
            foreach (var (name, path) in await GetTracksAsync(tableName))
            {
                if (!path.StartsWith("http://") && !path.StartsWith("https://"))
                    continue;
                try
                {
                    string file = Path.GetFullPath(Path.Combine(ApplicationData.basePath, Path.GetFileName(Uri.UnescapeDataString(new Uri(path).AbsolutePath))));
                    await File.WriteAllBytesAsync(file, await http.GetByteArrayAsync(path));
                    await Execute($"UPDATE {Escape(tableName)} SET path = @file WHERE path = @path", ("@file", file), ("@path", path));
                }
                catch (Exception e)
                {
                    Debug.LogError("Не удалось загрузить трек " + name + ": " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// A collection: its info and its tracks (local folder, HTTP or SFTP source).
    /// </summary>
    public class Playlist
    {
        [Serializable]
        public class TrackData
        {
            public string name;
            public string path;
            public string modified_at;
        }

        // The web collection server's answer (see the protocol in design.md).
        [Serializable]
        class ServerAnswer
        {
            public bool outdated;
            public List<TrackData> tracks;
        }

        public PlaylistInfo playlistInfo;
        public List<(string name, string path)> list;
        public List<TrackData> serverTracks;
        public bool complete;

        public Playlist(string name) : this(new PlaylistInfo(name, 0), new List<(string name, string path)>()) { }

        public Playlist(string name, string path) : this(name) => AddTracks(path);

        // The list stays null until LoginAndLoadDataAsync or LoginAndLoadDataSFTPAsync has loaded it.
        public Playlist(string url, string login, string password, string name, bool sftp = false)
        {
            playlistInfo = new PlaylistInfo(name, sftp ? 2 : 1) { Url = url, Login = login, Password = password };
        }

        public Playlist(PlaylistInfo playlistInfo, List<(string name, string path)> list)
        {
            this.playlistInfo = playlistInfo;
            this.list = list;
        }

        /// <summary>
        /// GET url with HTTP Basic login and password; on a refused login or an unreachable server
        /// the list stays null and complete turns true.
        /// </summary>
        public async Task LoginAndLoadDataAsync()
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, playlistInfo.Url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(playlistInfo.Login + ":" + playlistInfo.Password)));
                using var response = await PlaylistStatic.http.SendAsync(request);
                response.EnsureSuccessStatusCode();
                var answer = JsonUtility.FromJson<ServerAnswer>(await response.Content.ReadAsStringAsync());
                playlistInfo.isOutDate = answer.outdated;
                serverTracks = answer.tracks;
                list = serverTracks.Select(t => (t.name, t.path)).ToList();
            }
            catch (Exception e)
            {
                Debug.LogError("Не удалось загрузить коллекцию " + playlistInfo.Url + ": " + e.Message);
                complete = true;
            }
        }

        /// <summary>
        /// Url is host:port[/folder] (the folder an absolute path on the server, the login's home
        /// folder when none); its .vkz files become sftp://host:port/folder/file.vkz. On a failure
        /// the list stays null and complete turns true.
        /// </summary>
        public async Task LoginAndLoadDataSFTPAsync()
        {
            try
            {
                string url = playlistInfo.Url;
                int slash = url.IndexOf('/');
                string[] address = (slash < 0 ? url : url.Substring(0, slash)).Split(':');
                string folder = slash < 0 ? "." : url.Substring(slash);
                int port = address.Length > 1 ? int.Parse(address[1]) : 22;
                list = await Task.Run(() =>
                {
                    using var client = new SftpClient(address[0], port, playlistInfo.Login, playlistInfo.Password);
                    client.Connect();
                    return client.ListDirectory(folder)
                        .Where(f => f.IsRegularFile && f.Name.EndsWith(".vkz", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(f => f.Name, StringComparer.Ordinal)
                        .Select(f => (Path.GetFileNameWithoutExtension(f.Name), $"sftp://{address[0]}:{port}{f.FullName}")).ToList();
                });
            }
            catch (Exception e)
            {
                Debug.LogError("Не удалось загрузить коллекцию " + playlistInfo.Url + ": " + e.Message);
                complete = true;
            }
        }

        /// <summary>
        /// Stores a loaded collection: its info row and its table with its tracks. A name already
        /// stored is left as it is (the caller refuses it).
        /// </summary>
        public async Task InitializePlaylistAsync()
        {
            if (list != null && await PlaylistsInfo.Add(playlistInfo))
            {
                await PlaylistStatic.CreateTable(playlistInfo.Name);
                await PlaylistStatic.Insert(playlistInfo.Name, serverTracks ?? list.Select(t => new TrackData { name = t.name, path = t.path }).ToList(), false);
            }
            complete = true;
        }

        // The .vkz files at the folder's top, as the drop onto the collection stores them.
        public void AddTracks(string folderPath) => AddTracks(ApplicationData.FindAllExtFiles(folderPath, "vkz"));

        public void AddTracks(List<string> vkzFiles) => list.AddRange(vkzFiles.Select(f => (Path.GetFileNameWithoutExtension(f), f)));
    }
}
