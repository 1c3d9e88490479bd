using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SQL;
using UnityEngine;
using Xunit;

// Remote control: FileServer's endpoints over HTTP on 127.0.0.1, with the scene running in the host and two
// local collections ("Песни", "Другие") of generated .vkz tracks in its database.
public class RemoteTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("remote").FullName;
    readonly StringWriter log = new();
    readonly HttpClient http = new();
    readonly Host host;
    readonly string url;
    /// <summary>
    /// Paths of generated tracks: alpha holds two audio tracks, beta and other one each.
    /// </summary>
    readonly string alpha, beta, other;

    public RemoteTests()
    {
        string songs = Directory.CreateDirectory(Path.Combine(dir, "songs")).FullName;
        string music = Directory.CreateDirectory(Path.Combine(dir, "music")).FullName;
        // 40 frames of about 26 ms give roughly 1 s of break music.
        File.WriteAllBytes(Path.Combine(music, "a.mp3"), Mp3(40));
        alpha = Vkz(songs, "Alpha Song", 2);
        beta = Vkz(songs, "Mr. Beta Song", 1);
        other = Vkz(songs, "Other", 1);
        // Comes before the database calls in Collection and before Host.Start.
        Application.UseDataFolder(dir);
        Collection("Песни", alpha, beta, Vkz(songs, "Песня дня", 1));
        Collection("Другие", other);
        PlayerPrefs.SetString("audioPhoneFolder", music);
        // Saved before the host starts, as the break-music folder and the monitor used by the
        // fullscreen test.
        PlayerPrefs.SetInt("NumSecondScreen", 1);
        PlayerPrefs.Save();
        // The log is wrapped with TextWriter.Synchronized so that writes from several threads are
        // serialized; one test counts lines in it.
        host = Host.Start(dir, TextWriter.Synchronized(log));
        WaitFor(() => ApplicationData.collectionController?._currentCollection?.playlistInfo.Name == "Песни");
        // Only the port is taken from the displayed address; requests go to 127.0.0.1.
        url = "http://127.0.0.1:" + new Uri(host.scene.remoteUrl.text).Port + "/";
    }

    public void Dispose()
    {
        host.Quit();
        Directory.Delete(dir, true);
    }

    static void Collection(string name, params string[] files)
    {
        // Each async step is waited on in turn: the table, then the collection info, then the
        // tracks.
        PlaylistStatic.CreateTable(name).Wait();
        PlaylistsInfo.AddPlaylistInfo(name, 0).Wait();
        PlaylistStatic.AddTracks(name, files.ToList()).Wait();
    }

    // Silent MPEG-1 layer III frames (128 kbit/s, 44.1 kHz, mono), about 26 ms each.
    static byte[] Mp3(int frames)
    {
        // 417 bytes per frame: 144 × 128000 / 44100 ≈ 417.96, floored since the padding bit is
        // clear. 1152 samples / 44100 ≈ 26 ms.
        var data = new byte[frames * 417];
        for (int i = 0; i < frames; i++) new byte[] { 0xFF, 0xFB, 0x90, 0xC4 }.CopyTo(data, i * 417);
        return data;
    }

    // A .vkz: the audio tracks and lyrics.lrc in a zip.
    static string Vkz(string folder, string name, int tracks)
    {
        string path = Path.Combine(folder, name + ".vkz");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        for (int i = 0; i < tracks; i++)
            using (var s = zip.CreateEntry(i + ".mp3").Open()) s.Write(Mp3(200));
        using (var w = new StreamWriter(zip.CreateEntry("lyrics.lrc").Open())) w.Write("[00:00.50]Ля-ля-ля");
        return path;
    }

    JsonNode Get(string path) => JsonNode.Parse(http.GetStringAsync(url + path).Result);

    // Posts the JSON and runs two frames, in which FileServer carries out what it queued.
    string Post(string path, object body)
    {
        var response = http.PostAsync(url + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
        // The reply has already arrived through .Result; the two frames let the queued work reach
        // the scene before the test looks.
        host.Step(2);
        return response.Content.ReadAsStringAsync().Result;
    }

    // Runs frames until the program is done (files and the database are read on other threads), at most 10 s.
    void WaitFor(Func<bool> done)
    {
        // At most 200 frames of 0.05 s, i.e. 10 s of scene time. There is no assert here, so the
        // caller's own checks report a timeout.
        for (int i = 0; i < 200 && !done(); i++) host.Step();
    }

    /// <summary>
    /// The name is the file name without .vkz, paired with the full path, the shape the endpoints
    /// take.
    /// </summary>
    static object Track(string path) => new { name = Path.GetFileNameWithoutExtension(path), path };

    static string[] Names(JsonNode list) => list.AsArray().Select(t => (string)t["name"]).ToArray();

    [Fact]
    public void PageIsServedAndRemoteButtonShowsAddressAndQrCode()
    {
        host.Run("click remote-btn");
        string address = $"http://{IPManager.GetIP(ADDRESSFAM.IPv4)}:{new Uri(url).Port}/";
        Assert.Contains("Пульт: " + address, host.Run("screen"));
        var server = UnityEngine.Object.FindFirstObjectByType<FileServer>();
        // The QR image is read through reflection from FileServer's private rawImageQR field.
        var qr = (Texture2D)((UnityEngine.UI.RawImage)typeof(FileServer).GetField("rawImageQR", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server)).texture;
        // A square texture wider than 100 px with a white corner pixel.
        Assert.True(qr.width > 100 && qr.width == qr.height && qr.GetPixel(0, 0) == Color.white);

        var page = http.GetAsync(url).Result;
        Assert.Equal("text/html; charset=utf-8", page.Content.Headers.ContentType.ToString());
        string html = page.Content.ReadAsStringAsync().Result;
        // Two frames after the page load, the address panel is expected to have closed.
        host.Step(2);

        Assert.Contains("Пульт караоке", html);
        Assert.DoesNotContain("Пульт:", host.Run("screen"));
        var info = Get("getHostInfo");
        Assert.Equal((SystemInfo.deviceUniqueIdentifier, Environment.MachineName), ((string)info["deviceId"], (string)info["machineName"]));
    }

    [Fact]
    public void SearchPagesTheCollectionAndResultsAreQueuedOrPlayed()
    {
        // The match ignores case: "SONG" finds Alpha Song and Mr. Beta Song, and offset 1 with
        // limit 1 leaves the second.
        Assert.Equal(new[] { "Mr. Beta Song" }, Names(Get("search?q=SONG&offset=1&limit=1")["results"]));
        // Case is also ignored for Cyrillic text.
        Assert.Equal(new[] { "Песня дня" }, Names(Get("search?q=" + Uri.EscapeDataString("пЕСНЯ"))["results"]));

        Assert.Equal("OK", Post("addToPlaylist", Track(beta)));
        Post("playNow", Track(alpha));
        WaitFor(() => ApplicationData.KARAOKECONTROLLER.isPlaying);

        string screen = host.Run("screen");
        Assert.Contains("Плейлист (1):\n    1. Mr. Beta Song", screen.Replace("\r", ""));
        Assert.Contains("Название: Alpha Song", screen);
        // The reply holds exactly these two fields, in this order.
        Assert.Equal("{\"trackName\":\"Alpha Song\",\"isPlaying\":true}", Get("getCurrentTrack").ToJsonString());
    }

    [Fact]
    public void QueueIsListedAndRowsAreRemoved()
    {
        Post("addToPlaylist", Track(alpha));
        Post("addToPlaylist", Track(beta));
        Assert.Equal(new[] { "Alpha Song", "Mr. Beta Song" }, Names(Get("getPlaylist")["playlist"]));

        // As the page does: a row is removed with the name and path that /getPlaylist gave for it.
        var queued = Get("getPlaylist")["playlist"].AsArray();
        // The first removal of row 2 succeeds; the same request again finds nothing and reports
        // the error.
        Assert.Equal("{\"success\":true,\"error\":\"\"}", Post("removeFromPlaylist", queued[1]));
        Assert.Equal("{\"success\":false,\"error\":\"Item not found in playlist\"}", Post("removeFromPlaylist", queued[1]));

        Assert.Contains("Плейлист (1):\n    1. Alpha Song", host.Run("screen").Replace("\r", ""));
        Assert.Equal(new[] { "Alpha Song" }, Names(Get("getPlaylist")["playlist"]));
    }

    [Fact]
    public void CollectionsAreListedAndSwitched()
    {
        // Favourites comes after the two local collections.
        Assert.Equal(new[] { "Песни", "Другие", "Favourites" }, Get("getCollections")["collections"].AsArray().Select(n => (string)n));
        // A search in the window's collection, left behind by the switch.
        host.Run("type searchField Alpha");
        WaitFor(() => host.Run("screen").Contains("Коллекция (1):"));

        Post("setCollection", new { name = "Другие" });
        // After the switch the window shows all of "Другие", without the earlier filter.
        Assert.Contains("Коллекция (1):\n    1. Other", host.Run("screen").Replace("\r", ""));
        Assert.Equal(new[] { "Other" }, Names(Get("search?q=")["results"]));
        // A track of the collection left behind is no longer offered, so it is not queued.
        Post("addToPlaylist", Track(alpha));
        Assert.Empty(Get("getPlaylist")["playlist"].AsArray());
        // Deleting the only track through the row's menu leaves the collection empty and focused,
        // and switching to the empty Favourites keeps that state.
        host.Run("rclick collection 1");
        host.Run("click Удалить из базы");
        WaitFor(() => host.Run("screen").Contains("Трек успешно удалён"));
        Assert.Contains("Коллекция (0) (фокус):", host.Run("screen"));

        Post("setCollection", new { name = "Favourites" });
        Assert.Contains("Коллекция (0) (фокус):", host.Run("screen"));
    }

    [Fact]
    public void PlayerCommandsPlayTheQueue()
    {
        Post("addToPlaylist", Track(alpha));
        Post("addToPlaylist", Track(beta));

        // Play starts the first queued track, and next takes the following one, which empties the
        // queue.
        Assert.Equal("{\"success\":true,\"error\":\"\"}", Post("controlPlayer", new { action = "play" }));
        WaitFor(() => ApplicationData.KARAOKECONTROLLER.isPlaying);
        Assert.Equal("Alpha Song", (string)Get("getCurrentTrack")["trackName"]);
        Post("controlPlayer", new { action = "next" });
        WaitFor(() => ApplicationData.KARAOKECONTROLLER.currentTitle == "Mr. Beta Song");
        Assert.Equal("Mr. Beta Song", (string)Get("getCurrentTrack")["trackName"]);
        Assert.Empty(Get("getPlaylist")["playlist"].AsArray());

        Post("controlPlayer", new { action = "pause" });
        // While paused, the time label must stay the same for 1.2 s.
        string paused = host.scene.ui.currentTime.text;
        host.Wait(1.2f);
        Assert.Equal(paused, host.scene.ui.currentTime.text);
        Post("controlPlayer", new { action = "restart" });
        host.Wait(1.2f);
        // 1.2 s after restart the label reads 0:01.
        Assert.Equal("0:01", host.scene.ui.currentTime.text);

        Post("controlPlayer", new { action = "stop" });
        host.Wait(1);
        // After stop the current track reports the default title and is no longer playing.
        Assert.Equal("{\"trackName\":\"Vocalize Karaoke\",\"isPlaying\":false}", Get("getCurrentTrack").ToJsonString());
    }

    [Fact]
    public void BackgroundMusicIsMutedSwitchedAndSetFromThePhone()
    {
        // Break music starts muted, so the "mute" action unmutes it and it starts playing.
        Assert.True((bool)Get("getMediaStatus")["audioBgMute"]);
        Post("audioBgControl", new { action = "mute" });
        WaitFor(() => ApplicationData.audioSourceBackground.IsPlaying());
        Assert.Contains("[Звук]", host.Run("screen").Split('\n').Single(l => l.StartsWith("Аудиофон")));
        Assert.True(ApplicationData.audioSourceBackground.IsPlaying());

        Post("audioBgControl", new { action = "next" });
        Post("audioBgControl", new { action = "mode", value = "2" });
        Post("audioBgControl", new { action = "volume", value = "40" });
        var status = Get("getMediaStatus");
        // The mode and volume are stored as sent; volume 40 puts the slider at 0.4.
        Assert.Equal((false, 2, 40), ((bool)status["audioBgMute"], (int)status["audioBgMode"], (int)status["audioBgVolume"]));
        Assert.Equal(0.4f, host.scene.ui.audioPhoneSliderVolume.value, 3);

        Post("audioBgControl", new { action = "stop" });
        Assert.False(ApplicationData.audioSourceBackground.IsPlaying());
    }

    [Fact]
    public void BackgroundVideoIsMutedAndSwitchedFromThePhone()
    {
        // Video mute is checked against the state before the toggle, since its start value is not
        // fixed here.
        var before = Get("getMediaStatus");
        Post("videoBgControl", new { action = "mute" });
        Post("videoBgControl", new { action = "mode", value = "2" });
        Post("videoBgControl", new { action = "next" });
        Post("videoBgControl", new { action = "stop" });

        var status = Get("getMediaStatus");
        Assert.Equal(!(bool)before["videoBgMute"], (bool)status["videoBgMute"]);
        Assert.Equal(2, (int)status["videoBgMode"]);
        Assert.Contains((bool)status["videoBgMute"] ? "[Звук*]" : "[Звук]", host.Run("screen").Split('\n').Single(l => l.StartsWith("Видеофон")));
    }

    [Fact]
    public void ChannelVolumeIsSetOnThePlayingTrackAndFullscreenTogglesSecondScreen()
    {
        Post("playNow", Track(alpha));
        WaitFor(() => ApplicationData.KARAOKECONTROLLER.isPlaying);
        // Channel 2 is alpha's second track, set to 0.3. Channel 3 has no track in alpha, so it
        // stays at 100.
        Assert.Equal("OK", Post("channelVolume", new { channel = 2, value = 30 }));
        Post("channelVolume", new { channel = 3, value = 10 });

        var status = Get("getMediaStatus");
        Assert.Equal((100, 30, 100), ((int)status["ch1Volume"], (int)status["ch2Volume"], (int)status["ch3Volume"]));
        Assert.Contains("(звучат: 1,00  0,30)", host.Run("screen"));
        // The karaoke picture goes full screen on the monitor chosen in the settings (the second one here).
        var canvas = host.scene.secondScreenCanvas.GetComponent<Canvas>();
        // targetDisplay counts from 0, so 1 is the second monitor chosen by NumSecondScreen.
        Assert.NotEqual(1, canvas.targetDisplay);
        Assert.Equal("OK", Post("fullscreen", new { }));
        Assert.Equal(1, canvas.targetDisplay);
    }

    [Fact]
    public void UnknownPathOtherMethodAndForeignTrackAreRefused()
    {
        // An unknown path gives 404, a POST to a GET endpoint gives 404 too, and a known path with
        // DELETE gives 405.
        Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(url + "nothing").Result.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, http.PostAsync(url + "search", new StringContent("")).Result.StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, http.DeleteAsync(url + "getPlaylist").Result.StatusCode);

        string foreign = Path.Combine(dir, "elsewhere.vkz");
        // The endpoint answers OK even for a path in no collection, but it queues nothing.
        Assert.Equal("OK", Post("addToPlaylist", new { name = "elsewhere", path = foreign }));
        Post("playNow", new { name = "elsewhere", path = foreign });
        host.Wait(1);

        // One log line per refused request: the add and the play.
        Assert.Equal(2, log.ToString().Split('\n').Count(l => l.Contains("Track is not in a collection or the playlist: elsewhere")));
        Assert.Empty(Get("getPlaylist")["playlist"].AsArray());
        Assert.False((bool)Get("getCurrentTrack")["isPlaying"]);
    }
}
