using System;
using System.Collections.Generic;
using System.Threading.Tasks;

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

        public PlaylistInfo(string name, int type) => throw new NotImplementedException();
    }

    /// <summary>
    /// The table of collection infos in Database.db.
    /// </summary>
    public static class PlaylistsInfo
    {
        public static Task AddPlaylistInfo(string name, int type) => throw new NotImplementedException();
        public static Task<List<PlaylistInfo>> GetAllPlaylistsInfo() => throw new NotImplementedException();
        public static Task DeletePlaylistInfo(string name) => throw new NotImplementedException();
    }

    /// <summary>
    /// The track tables in Database.db, one table per collection.
    /// </summary>
    public static class PlaylistStatic
    {
        public static Task CreateTable(string tableName) => throw new NotImplementedException();
        public static Task ClearTable(string tableName) => throw new NotImplementedException();
        public static Task DeleteTable(string tableName) => throw new NotImplementedException();
        public static Task UpdateTable(string tableName, List<(string name, string path)> tracks, bool append) => throw new NotImplementedException();
        public static Task<List<(string name, string path)>> GetTracksAsync(string tableName) => throw new NotImplementedException();
        public static Task AddTracks(string tableName, string name, string path) => throw new NotImplementedException();
        public static Task AddTracks(string tableName, List<string> vkzFiles) => throw new NotImplementedException();
        public static Task DeleteTrack(string tableName, string path) => throw new NotImplementedException();
        public static Task SyncServerTracks(string tableName, List<Playlist.TrackData> serverTracks) => throw new NotImplementedException();
        public static Task DownloadAllHttpFilesAndReplacePath(string tableName) => throw new NotImplementedException();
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

        public PlaylistInfo playlistInfo;
        public List<(string name, string path)> list;
        public List<TrackData> serverTracks;
        public bool complete;

        public Playlist(string name) => throw new NotImplementedException();
        public Playlist(string name, string path) => throw new NotImplementedException();
        public Playlist(string url, string login, string password, string name, bool sftp = false) => throw new NotImplementedException();
        public Playlist(PlaylistInfo playlistInfo, List<(string name, string path)> list) => throw new NotImplementedException();

        public Task LoginAndLoadDataAsync() => throw new NotImplementedException();
        public Task LoginAndLoadDataSFTPAsync() => throw new NotImplementedException();
        public Task InitializePlaylistAsync() => throw new NotImplementedException();
        public void AddTracks(string folderPath) => throw new NotImplementedException();
        public void AddTracks(List<string> vkzFiles) => throw new NotImplementedException();
    }
}
