/*
 * Records each track play in a JSON file per calendar month under the app's persistent data
 * folder, and uploads the current file to a server. A lazily created singleton that survives scene
 * loads holds the folder, current file path, device id and app version, all set up in Awake.
 * IncrementPlayCount checks its input, then on a thread-pool task, under a shared lock, moves to a
 * new file when the month has changed, loads or creates the log, appends one entry and rewrites
 * the whole file. SendLogToServer reads the file under the same lock and posts it as JSON; on
 * success it trims the sent entries from the front. PlayLog and TrackInfo are the serializable
 * shapes written by JsonUtility.
 */
using UnityEngine;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;

public class PlayLogManager : MonoBehaviour
{
    /// <summary>
    /// Set either by Awake or by the Instance getter; later copies destroy themselves.
    /// </summary>
    private static PlayLogManager _instance;
    /// <summary>
    /// Serializes every read-modify-write of log files and every read of _currentLogPath from the
    /// background tasks, so appends and upload trimming cannot interleave.
    /// </summary>
    private readonly object _fileLock = new object();
    private string _logsFolder;
    private string _currentLogPath;
    private string _deviceId;
    private string _appVersion;

    public static PlayLogManager Instance
    {
        get
        {
            if (_instance == null)
            {
                // AddComponent runs Awake at once, which sets _instance and calls Initialize
                // before this getter returns.
                var go = new GameObject("PlayLogManager");
                _instance = go.AddComponent<PlayLogManager>();
                DontDestroyOnLoad(go);
            }
            return _instance;
        }
    }

    void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);

        Initialize();
    }

    private void Initialize()
    {
        // Must run before any logging call, since every path is built from this folder.
        _logsFolder = Path.Combine(Application.persistentDataPath, "PlayLogs");
        _deviceId = GetDeviceId();
        // Read once at startup; it is stamped only on newly created logs.
        _appVersion = ApplicationData.CurrrentVersion;

        Directory.CreateDirectory(_logsFolder);
        UpdateCurrentLogPath();
    }

    public static string GetDeviceId()
    {
        // The id is kept in PlayerPrefs so it stays the same across runs; the fallback order is
        // the stored value, then deviceUniqueIdentifier, then a random GUID.
        string id = PlayerPrefs.GetString("DeviceId");
        if (string.IsNullOrEmpty(id))
        {
            id = SystemInfo.deviceUniqueIdentifier;
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
            }
            PlayerPrefs.SetString("DeviceId", id);
        }
        return id;
    }
    private void UpdateCurrentLogPath()
    {
        // Gives one file per month, and the month comes from local time at write, not from the
        // play's own timestamp.
        string monthName = DateTime.Now.ToString("yyyy-MM");
        _currentLogPath = Path.Combine(_logsFolder, $"playlog_{monthName}.json");
    }

    private void CheckForNewMonth()
    {
        string currentMonth = DateTime.Now.ToString("yyyy-MM");
        // Strips the prefix and extension from the file name to recover its yyyy-MM part for
        // comparison.
        string pathMonth = Path.GetFileNameWithoutExtension(_currentLogPath).Replace("playlog_", "");

        if (currentMonth != pathMonth)
        {
            UpdateCurrentLogPath();
        }
    }

    public void IncrementPlayCount(string trackName, string trackPath, DateTime playTime)
    {
        // An unset playTime (default DateTime) is also rejected.
        if (string.IsNullOrEmpty(trackName) || string.IsNullOrEmpty(trackPath) || playTime == default(DateTime))
        {
            Debug.LogWarning("Track name or path is null or empty!");
            return;
        }

        // The method returns before the write happens; failures are only logged, never reported to
        // the caller.
        Task.Run(() =>
        {
            try
            {
                lock (_fileLock)
                {
                    // The month check sits inside the lock so that the path switch and the write
                    // use the same path.
                    CheckForNewMonth();

                    // Every play reads and rewrites the whole month's file, so the cost grows with
                    // the number of entries.
                    var log = LoadOrCreateLog();
                    log.AddTrack(trackName, trackPath, playTime);
                    SaveLog(log);

                    Debug.Log($"Updated add track {trackName} - {trackPath}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Error in IncrementPlayCount: {e}");
            }
        });
    }

    /// <summary>
    /// An existing file keeps its own header fields; a new log gets the current device id and
    /// version, and logDate is the day it was created.
    /// </summary>
    private PlayLog LoadOrCreateLog()
    {
        if (File.Exists(_currentLogPath))
        {
            var json = File.ReadAllText(_currentLogPath);
            var log = JsonUtility.FromJson<PlayLog>(json);

            // Ensures AddTrack and the upload trimming always have a list to work on.
            if (log.tracks == null) log.tracks = new List<TrackInfo>();

            return log;
        }

        return new PlayLog
        {
            deviceId = _deviceId,
            appVersion = _appVersion,
            logDate = DateTime.Now.ToString("yyyy-MM-dd"),
            tracks = new List<TrackInfo>()
        };
    }

    private void SaveLog(PlayLog log)
    {
        try
        {
            string json = JsonUtility.ToJson(log, true);
            // When the write fails the error is logged and swallowed, so the new entry never
            // reaches disk.
            File.WriteAllText(_currentLogPath, json);
            Debug.Log($"Successfully saved log to {_currentLogPath}");
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to save log: {e}");
        }
    }

    public void SendLogToServer()
    {
        // Nothing is sent when the current month's file does not exist yet.
        if (!File.Exists(_currentLogPath)) return;

        Task.Run(async () =>
        {
            try
            {
                string json;
                string sentLogPath;
                lock (_fileLock)
                {
                    // The path is captured so that the later trimming targets the same file even
                    // if the month rolls over during the upload.
                    sentLogPath = _currentLogPath;
                    json = File.ReadAllText(sentLogPath);
                }

                using var client = new HttpClient();
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                using var response = await client.PostAsync("https://playlogs.example/upload_logs.php", content);

                if (response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    Debug.Log("Server response: " + responseString);

                    // The entries sent are removed only after a success status; on error or exception
                    // they stay for a later upload. Plays added during the upload stay in the file that
                    // was read, even when the month has changed since.
                    lock (_fileLock)
                    {
                        // Entries are only ever appended, so the first N entries of the current
                        // file are the N that were sent. Example: 5 sent and 2 added meanwhile
                        // leaves 7; removing the first 5 keeps 2, which are written back.
                        var log = JsonUtility.FromJson<PlayLog>(File.ReadAllText(sentLogPath));
                        log.tracks.RemoveRange(0, JsonUtility.FromJson<PlayLog>(json).tracks.Count);
                        // Deleting the emptied file makes the next play create a fresh log with a
                        // new header.
                        if (log.tracks.Count == 0) File.Delete(sentLogPath);
                        else File.WriteAllText(sentLogPath, JsonUtility.ToJson(log, true));
                    }
                }
                else
                {
                    // Apart from this warning, a non-success status leaves the file untouched.
                    Debug.LogWarning($"Server returned error: {response.StatusCode}");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Failed to send log: {e.Message}");
            }
        });
    }
}

/// <summary>
/// Header fields plus plays kept in append order, which the upload trimming depends on.
/// </summary>
[Serializable]
public class PlayLog
{
    public string deviceId;
    public string appVersion;
    public string logDate;
    public List<TrackInfo> tracks = new List<TrackInfo>();

    public void AddTrack(string name, string path, DateTime playTime)
    {
        tracks.Add(new TrackInfo
        {
            trackName = name,
            trackPath = path,
            playTimeIso = playTime.ToString("o")
        });
    }
}

[Serializable]
public class TrackInfo
{
    public string trackName;
    public string trackPath;
    public string playTimeIso;

    public DateTime PlayTime
    {
        get
        {
            // RoundtripKind restores the stored Kind; an unparseable or null string gives
            // default(DateTime).
            if (DateTime.TryParse(playTimeIso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                return dt;
            return default(DateTime);
        }
        set => playTimeIso = value.ToString("o");
    }
}
