/*
 * Drives the karaoke scene inside a Host through text commands ("click", "key", "type", "pick",
 * "drop", "dblclick"), then checks the result in the host's screen dump and in the controller's
 * audio sources. Each test calls Start to create the host on its own temp folder. Dispose quits
 * the host and deletes the folder. Tracks are .vkz zips that Vkz builds from the silent frames of
 * Mp3 and an LRC text. Play opens one through the picker and waits for it. Run requires an empty
 * reply to every command, and Screen picks out one captioned line of the dump.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQL;
using UnityEngine;
using Xunit;

// Karaoke playback: KARAOKECONTROLLER in the host's scene, driven by typed commands. Frames run at once
// (0.05 s of song time each); Until gives background work (file and network loads) the clock it needs.
public class KaraokeTests : IDisposable
{
    // Under /tmp with the usual modes, so that the sshd user can read the SFTP folder.
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "karaoke-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Stays null until Start; the network tests await their setup before calling Start.
    /// </summary>
    Host host;

    const string Lrc = "[00:02.00]Первая строка\n[00:04.00]Вторая строка\n[00:06.00]Третья строка\n[00:08.00]Четвёртая\n";

    /// <summary>
    /// Expression-bodied, so each use reads the controller of the host now running.
    /// </summary>
    static KARAOKECONTROLLER Kar => ApplicationData.KARAOKECONTROLLER;

    public void Dispose()
    {
        // Null-conditional because host is still null when a test ends before reaching Start.
        host?.Quit();
        Directory.Delete(dir, true);
    }

    void Start()
    {
        host = Host.Start(dir);
        // Switched off before the first command, so no frame of any test runs on the wall clock.
        host.realTime = false;
    }

    // Silent MPEG-1 Layer III frames (32 kbit/s, 32 kHz, mono): a 4-byte header and a zero payload, 144 bytes = 36 ms.
    static byte[] Mp3(float seconds)
    {
        // Rounds up to whole frames; 144 bytes is 144 × 32000 / 32000. For 10 s: ceil(10 / 0.036)
        // = 278 frames, 278 × 144 = 40032 bytes.
        var data = new byte[(int)Math.Ceiling(seconds / 0.036f) * 144];
        // Only the header is written at each frame start; the other 140 bytes stay zero from
        // allocation.
        for (int i = 0; i < data.Length; i += 144) (data[i], data[i + 1], data[i + 2], data[i + 3]) = ((byte)0xFF, (byte)0xFB, (byte)0x18, (byte)0xC0);
        return data;
    }

    // A .vkz: two tracks of the given length and the lyrics; mp3 replaces the tracks' data.
    string Vkz(string name, string lrc = Lrc, float seconds = 10, byte[] mp3 = null, string folder = null)
    {
        // The folder is created if missing, so calls share it. A second call with the same name
        // would make ZipFile.Open in Create mode throw, because the file already exists.
        string path = Path.Combine(Directory.CreateDirectory(folder ?? Path.Combine(dir, "songs")).FullName, name + ".vkz");
        // The using declaration writes the archive out when the method returns, so the returned
        // path names a complete zip.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Both audio entries get the same bytes: either the given mp3 array or a fresh
        // Mp3(seconds) for each entry.
        foreach (string entry in new[] { "1.mp3", "2.mp3", "lyrics.lrc" })
            using (var stream = zip.CreateEntry(entry).Open())
                stream.Write(entry.EndsWith(".lrc") ? System.Text.Encoding.UTF8.GetBytes(lrc) : mp3 ?? Mp3(seconds));
        return path;
    }

    // Also for the other tests' background work (CollectionTests).
    internal static void Until(Host host, Func<bool> done)
    {
        // At most 500 frames, each followed by a 10 ms sleep, so threads in the background get
        // wall time as well as frames.
        for (int i = 0; i < 500 && !done(); i++)
        {
            host.Step();
            Thread.Sleep(10);
        }
        // Fails the test if the condition is still false after the last frame.
        Assert.True(done());
    }

    void Run(params string[] commands)
    {
        // Any reply other than empty text fails, and the assertion shows that reply.
        foreach (string command in commands) Assert.Equal("", host.Run(command));
    }

    /// <summary>
    /// Returns the first trimmed line starting with the caption and a colon, or "" when there is
    /// none, which tests use to check that a line is gone.
    /// </summary>
    string Screen(string caption) =>
        host.Run("screen").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(caption + ":")) ?? "";

    void Play(string path)
    {
        // The picked path is what the open-file button then loads.
        Run("pick " + path, "click karaoke-openfile-btn");
        // Waits for the title too, so a track that is already playing does not end the wait early.
        Until(host, () => Kar.isPlaying && Kar.currentTitle == Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// The first source's position serves as the song clock.
    /// </summary>
    float Time0 => Kar._allAudioObjects[0].time;

    [Fact]
    public void EnterInCollectionPlaysTrackWithTitleLinesProgressAndLog()
    {
        Start();
        // The 1 s hide-title delay is why the title panel's alpha is 0 after the 3 s wait below.
        Run("click settings-btn", "type hideTittleDelayDropDown 1 сек", "click closeSettings", "drop collection " + Vkz("Artist = Song"));
        Until(host, () => host.scene.ui.collectionList.childCount == 1);
        Run("click collection 1", "key Return");
        Until(host, () => Kar.isPlaying);
        // At 3 s the first line (0:02–0:04) is current, half sung.
        host.Wait(3);

        Assert.Equal("Название: Artist - Song", Screen("Название"));
        Assert.Equal("Строка 1: [Первая] строка", Screen("Строка 1"));
        Assert.Equal("Строка 2: Вторая строка", Screen("Строка 2"));
        // The bar reads 0:02 of 0:10; the pattern allows 5 or 6 filled marks for rounding.
        Assert.Matches("0:02 ━{5,6}─+ 0:10", Screen("Караоке"));
        Assert.Equal(2, Kar._allAudioObjects.Count);
        // 278 frames × 0.036 s ≈ 10.0 s of audio, less 3 s played, leaves about 7 s.
        Assert.InRange(Kar.timeRemaningSec, 6.9f, 7.1f);
        Assert.Equal(0f, host.scene.title.transform.parent.GetComponent<CanvasGroup>().alpha);
        // The play log is written in the background, so it is polled for any file that names the
        // track.
        Until(host, () => Directory.GetFiles(Path.Combine(dir, "Persistent", "PlayLogs")).Any(f => File.ReadAllText(f).Contains("Artist - Song")));
    }

    [Fact]
    public void LyricLinesFollowLrcTimes()
    {
        Start();
        // Tags are skipped, lines sorted by time, an empty line ends the one before it, the last lasts to the end.
        Play(Vkz("Rules", "[ti:Песня]\n[00:04.00]Вторая\n[00:02.00]Раз два три четыре\n\n[00:03.00]\n", 6));

        // At 1.5 s the first line (sorted to 2 s) is shown with a countdown of 1, and no line
        // follows it yet.
        host.Wait(1.5f);
        Assert.Equal(("Отсчёт: 1", "Строка 1: Раз два три четыре", "Строка 2:"), (Screen("Отсчёт"), Screen("Строка 1"), Screen("Строка 2")));
        // At 2.5 s the line is half sung: the empty line at 3 s ends it, so its span is 2–3 s.
        host.Wait(1);
        Assert.Equal(("", "Строка 1: [Раз два ]три четыре"), (Screen("Отсчёт"), Screen("Строка 1")));
        host.Wait(1);
        Assert.Equal(("Строка 1:", "Строка 2: Вторая"), (Screen("Строка 1"), Screen("Строка 2")));
        // At 5 s the last line runs from 4 s to the end at 6 s and is half sung, so 3 of its 6
        // letters are bracketed. Nothing follows it.
        host.Wait(1.5f);
        Assert.Equal(("Строка 1: [Вто]рая", ""), (Screen("Строка 1"), Screen("Строка 2")));
    }

    [Fact]
    public void PauseRestartSeekAndFadingStopWithBreakMusicBack()
    {
        Start();
        string music = Directory.CreateDirectory(Path.Combine(dir, "music")).FullName;
        File.WriteAllBytes(Path.Combine(music, "a.mp3"), Mp3(30));
        // Picks a folder with one 30 s file as break music in the settings' background tab.
        Run("click settings-btn", "click tabBackgroundTab", "pick " + music, "click audioPhoneFolderChoose");
        Until(host, () => ApplicationData.audioPhoneFolder == music);
        Run("click audioPhoneToggleCoffee", "click closeSettings");
        // The mute button's "active" class shows whether break music is muted.
        var musicMuted = () => host.scene.ui.audiophoneMuteBtn.ClassListContains("active");
        Assert.False(musicMuted());
        Play(Vkz("Song"));
        Assert.True(musicMuted());
        host.Wait(1);
        // F9 pauses, so the position must not move over the next second.
        Run("key F9");
        float paused = Time0;
        host.Wait(1);
        Assert.Equal(paused, Time0);
        Run("click karaoke-playpause-btn");
        host.Wait(1);
        // After resuming, one second of frames adds about 1 s, with 0.1 s of tolerance.
        Assert.InRange(Time0, paused + 0.9f, paused + 1.1f);
        Run("click karaoke-replay-btn");
        Assert.InRange(Time0, 0f, 0.1f);
        // A plain click on the bar is expected to seek to 5 s, half of the 10 s track, and the
        // time label follows.
        Run("click ProgressBar");
        Assert.InRange(Time0, 5f, 5.1f);
        Assert.Contains("0:05", Screen("Караоке"));

        // Stop fades out: after 1 s the song still plays with the second track near half volume.
        // After 2.1 s it has stopped, the volume is back at 1, the lyrics are cleared and break
        // music is unmuted.
        Run("click karaoke-stop-btn");
        host.Wait(1);
        Assert.True(Kar.isPlaying);
        Assert.InRange(Kar._allAudioObjects[1].volume, 0.4f, 0.6f);
        host.Wait(1.1f);
        Assert.False(Kar.isPlaying || Kar._allAudioObjects[0].isPlaying);
        Assert.Equal(("", 1f), (Screen("Строка 1"), Kar._allAudioObjects[1].volume));
        Assert.False(musicMuted());
    }

    [Fact]
    public void TempoAndToneShowTheirValuesAndResetOnDoubleClick()
    {
        Start();
        Play(Vkz("Song"));
        // Two quick clicks in TempoShow/ToneShow make a double click (a reset), so one click and keys.
        Run("key RightArrow", "click tempo-plus-btn", "key PageUp", "key PageDown", "key PageDown");
        // RightArrow and the plus button take tempo to 110%; PageUp and then two PageDown take
        // tone to -1.
        Assert.Contains("110% [+]  [−] -1 [+]", Screen("Караоке"));
        float before = Time0;
        host.Wait(1);
        // At 110% tempo, 1 s of frames moves the song about 1.1 s.
        Assert.InRange(Time0 - before, 1.05f, 1.15f);
        Assert.True(Kar._allAudioObjects.All(s => s.pitch == Kar._allAudioObjects[0].pitch));
        Assert.True(Kar._allAudioObjects[0].outputAudioMixerGroup.audioMixer.GetFloat("Pitch", out float shift));
        // The sources' pitch carries the tempo, and the mixer's Pitch undoes it and adds the tone:
        // 2^(-1/12) / 1.1 ≈ 0.94387 / 1.1 ≈ 0.8581.
        Assert.Equal(Mathf.Pow(2f, -1 / 12f) / 1.1f, shift, 3);

        Run("dblclick TempoShow", "dblclick ToneShow");
        Assert.Contains("100% [+]  [−] 0 [+]", Screen("Караоке"));
        // A pitch back at 1 shows the tempo reset has reached the sources.
        Assert.Equal(1f, Kar._allAudioObjects[1].pitch);
    }

    [Fact]
    public void TrackVolumesFollowSlidersAndSoloPictures()
    {
        Start();
        Play(Vkz("Song"));
        // Two presses take the second track from 1 to 0.9, so 0.05 per press.
        Run("key RightControl+DownArrow", "key RightControl+DownArrow");
        Assert.Equal(0.9f, Kar._allAudioObjects[1].volume, 3);
        // The first track's picture solos it: the first track plays at 1 and the second at 0.
        Run("click track1-volume-pic");
        Assert.Equal((1f, 0f), (Kar._allAudioObjects[0].volume, Kar._allAudioObjects[1].volume));
    }

    [Fact]
    public void QueueGoesOnAfterScoreAndBackgroundMakesWay()
    {
        Start();
        // Sets a 2 s gap between queued songs, a score of 87 shown as entered, and the marquee on,
        // then queues two 2 s songs.
        Run("click settings-btn", "type playlistDelay 2", "click tabScoreTab", "type modeScoreTMP Как введено", "type scorePointsTMP 87",
            "click tabLogoTab", "click marqueeToggleCoffee", "click closeSettings",
            "drop playlist " + Vkz("First", seconds: 2), "drop playlist " + Vkz("Second", seconds: 2));
        Until(host, () => host.scene.ui.playlistList.childCount == 2);
        Run("click playlist-start-btn");
        Until(host, () => Kar.isPlaying);
        // Starting takes the first song off the queue, and the marquee is hidden while it plays.
        Assert.Equal((0f, 1), (host.scene.marqueeGroup.alpha, host.scene.ui.playlistList.childCount));

        // Past the 2 s song, the score shows and the marquee is back; after the gap the second
        // song starts.
        host.Wait(2.2f);
        Assert.False(Kar.isPlaying);
        Assert.Equal("Баллы: 87 баллов", Screen("Баллы"));
        Assert.Equal(1f, host.scene.marqueeGroup.alpha);
        Until(host, () => Kar.isPlaying);
        Assert.Equal("Second", Kar.currentTitle);
    }

    [Fact]
    public void BrokenOrMissingFileGivesStatusAndKeepsTheTrack()
    {
        Start();
        Play(Vkz("Song"));
        string broken = Path.Combine(dir, "songs", "broken.vkz");
        File.WriteAllText(broken, "not a zip");
        // A file that is not a zip, a zip whose tracks are 100 zero bytes, and a missing path.
        // Each one must show its status while "Song" keeps playing.
        foreach (var (path, status) in new[] { (broken, "Не удалось открыть трек: broken.vkz"),
                     (Vkz("NoAudio", mp3: new byte[100]), "Не удалось открыть трек: NoAudio.vkz"),
                     (Path.Combine(dir, "gone.vkz"), "Файл не найден: " + Path.Combine(dir, "gone.vkz")) })
        {
            Run("pick " + path, "click karaoke-openfile-btn");
            Until(host, () => host.scene.ui.statusbarBtn.text == status);
            Assert.Equal("Song", Kar.currentTitle);
            Assert.True(Kar._allAudioObjects[0].isPlaying);
        }
    }

    [Fact]
    public async Task WebTrackIsDownloadedFromItsMenuThenPlays()
    {
        // Serves the web folder holding the one generated .vkz behind the given user and password.
        using var server = new WebCollectionServer(Path.GetDirectoryName(Vkz("Web Song", folder: Path.Combine(dir, "web"))), "user", "secret");
        Application.UseDataFolder(dir);
        var web = new Playlist(server.Url, "user", "secret", "Web");
        await web.LoginAndLoadDataAsync();
        await web.InitializePlaylistAsync();
        Start();
        Run("click Web");
        Until(host, () => host.scene.ui.collectionList.childCount == 1);
        // The ⇓ mark stays on the row while the track is only on the server.
        Assert.Contains("⇓", host.Run("screen"));

        Run("rclick collection 1", "click Скачать");
        string local = Path.Combine(ApplicationData.basePath, "Web Song.vkz");
        // The download is done once there is no error, the file is in basePath and no ⇓ remains.
        Until(host, () => Kar.errorMessage == null && File.Exists(local) && !host.Run("screen").Contains("⇓"));
        // The collection's record then names the local copy in place of the remote one.
        Until(host, () => PlaylistStatic.GetTracksAsync("Web").Result.SequenceEqual(new[] { ("Web Song", local) }));
        Run("click collection 1", "key Return");
        Until(host, () => Kar.isPlaying && Kar.currentTitle == "Web Song");
    }

    [Fact]
    public async Task SftpTrackIsDownloadedWhenStarted()
    {
        string folder = Path.GetDirectoryName(Vkz("Sftp Song", folder: Path.Combine(dir, "sftp")));
        Application.UseDataFolder(dir);
        // Port, user and password come from SFTP_PORT, SFTP_USER and SFTP_PASSWORD, with local
        // defaults; the folder path follows host:port.
        var sftp = new Playlist("127.0.0.1:" + (Environment.GetEnvironmentVariable("SFTP_PORT") ?? "2222") + folder,
            Environment.GetEnvironmentVariable("SFTP_USER") ?? "karaoke", Environment.GetEnvironmentVariable("SFTP_PASSWORD") ?? "karaoke", "Sftp", true);
        await sftp.LoginAndLoadDataSFTPAsync();
        await sftp.InitializePlaylistAsync();
        Start();
        Run("click Sftp");
        Until(host, () => host.scene.ui.collectionList.childCount == 1);

        // No separate download step: starting the track fetches it, then plays it.
        Run("click collection 1", "key Return");
        Until(host, () => Kar.isPlaying && Kar.currentTitle == "Sftp Song");
        string local = Path.Combine(ApplicationData.basePath, "Sftp Song.vkz");
        Until(host, () => PlaylistStatic.GetTracksAsync("Sftp").Result.SequenceEqual(new[] { ("Sftp Song", local) }));
    }

    [Fact]
    public void BreakMusicGoesOnPastAFileThatFailsToLoad()
    {
        Start();
        string music = Directory.CreateDirectory(Path.Combine(dir, "music")).FullName;
        File.WriteAllText(Path.Combine(music, "a.mp3"), "not audio");
        File.WriteAllBytes(Path.Combine(music, "b.mp3"), Mp3(30));
        // From random to the folder in name order, so the broken file comes first.
        Run("click audiophone-loop-btn", "click settings-btn", "click tabBackgroundTab", "pick " + music, "click audioPhoneFolderChoose");
        Until(host, () => ApplicationData.audioPhoneFolder == music);
        Run("click audioPhoneToggleCoffee", "click closeSettings");
        // Playing shows that the player went past a.mp3, which is not audio, to b.mp3.
        Until(host, () => ApplicationData.audioSourceBackground.IsPlaying());
    }

    [Fact]
    public void ScoreShownAgainWhileTheLastFadesOutKeepsItsSound()
    {
        Start();
        var score = ApplicationData.scoreKarManager;
        score.ShowScore(0, 80);
        // 0.3 s fading in and 2 s shown: the first score is fading out.
        host.Wait(2.4f);
        score.ShowScore(0, 90);
        host.Wait(0.6f);
        // After 0.6 s the second score is fully shown with its own value, and its sound is
        // playing.
        Assert.Equal(("Баллы: 90 баллов", 1f), (Screen("Баллы"), host.scene.scoreGroup.alpha));
        Assert.True(score.GetComponent<AudioSource>().isPlaying);
    }
}
