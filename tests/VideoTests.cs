/*
 * Checks the background video player from the outside: which file the videophone preview shows,
 * what the second screen draws, the play mode, and the volume and mute, as set through settings,
 * buttons, F2 and the remote's HTTP calls. Each test starts a Host on its own temporary folder and
 * writes tiny media files there: an mp4 holding only the header boxes that give its length, and a
 * 3 x 2 PNG header. Choose sets a folder through the settings and steps the host until the choice
 * lands, then turns realTime off. Restarting the Host on the same folder checks what was saved.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

// Background video and pictures: VideoPlayerController in the host's scene, driven by the settings, the
// videophone buttons, F2 and the remote.
public class VideoTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("video").FullName;
    /// <summary>
    /// Collects the host's log so a test can look for the player's error message.
    /// </summary>
    readonly StringWriter log = new();
    Host host;

    public VideoTests() => host = Host.Start(dir, log);

    /// <summary>
    /// The whole temporary folder, media and saved state included, is removed after each test.
    /// </summary>
    public void Dispose() { host.Quit(); Directory.Delete(dir, true); }

    /// <summary>
    /// The VideoPlayer component on the background object that ApplicationData holds in a static
    /// field.
    /// </summary>
    static VideoPlayer Player => ApplicationData.videoPlayerBackground.GetComponent<VideoPlayer>();
    InitUIToolkit Ui => host.scene.ui;
    /// <summary>
    /// A render texture in the preview means a video is on, and it is reported by the player's file
    /// name. Otherwise a picture is on and is reported by its width, so the 3-pixel-wide test PNG
    /// reads "3px" and a missing texture reads just "px".
    /// </summary>
    string Shown => Ui.videoPreview.style.backgroundImage.value.renderTexture != null ? Path.GetFileName(Player.url)
        : Ui.videoPreview.style.backgroundImage.value.texture?.width + "px";

    // ftyp + moov/mvhd (version 0, timescale 1000): all that the player reads of an mp4.
    static void Mp4(string path, double seconds)
    {
        // The file is 132 bytes: ftyp fills 0–15, moov runs from 16 to the end (16 + 116), and
        // mvhd starts at 24 (24 + 108 = 132).
        var d = new byte[132];
        void Box(int at, int size, string type) { BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(at), size); Encoding.ASCII.GetBytes(type).CopyTo(d, at + 4); }
        Box(0, 16, "ftyp"); Encoding.ASCII.GetBytes("isom").CopyTo(d, 8);
        Box(16, 116, "moov"); Box(24, 108, "mvhd");
        // In a version-0 mvhd, size, type, version/flags, creation time and modification time come
        // first, so the timescale sits at 44 and the duration at 48. With a timescale of 1000, one
        // second is written as 1000.
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(44), 1000);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(48), (int)(seconds * 1000));
        File.WriteAllBytes(path, d);
    }

    // A PNG's signature and IHDR (3 x 2 pixels).
    static void Png(string path) => File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13,
        0x49, 0x48, 0x44, 0x52, 0, 0, 0, 3, 0, 0, 0, 2, 8, 6, 0, 0, 0, 0, 0, 0, 0 });

    // A folder with two one-second videos and a picture.
    string Folder(string name)
    {
        string folder = Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
        Mp4(Path.Combine(folder, "a.mp4"), 1);
        Mp4(Path.Combine(folder, "b.mp4"), 1);
        Png(Path.Combine(folder, "c.png"));
        return folder;
    }

    // The folder chosen in the settings (its button, the folder dialog), pictures shown for one second.
    void Choose(string button, string folder)
    {
        // Opens settings only when they are not already showing, so a second Choose in one test
        // reuses the open window.
        if (!host.scene.settingsCanvas.activeInHierarchy) host.Run("click settings-btn");
        host.Run("click Фон");
        // Pictures then last one second, the same as the videos, so every item in the list can be
        // timed alike.
        host.Run("type videoPhoneDurationPicture 1");
        host.Run("pick " + folder);
        host.Run("click " + button);
        // Stops once either folder setting holds the new path, or after 40 steps. Which of the two
        // settings changes depends on the button.
        for (int i = 0; i < 40 && ApplicationData.videoPhoneFolder != folder && ApplicationData.videoPhoneCoffeeBreakeFolder != folder; i++) host.Step();
        host.realTime = false;
    }

    /// <summary>
    /// Uses the same naming as Shown, with the PNG becoming "3px", so the list can be compared with
    /// Shown item for item.
    /// </summary>
    string[] Names => ApplicationData.backgroundFiles.Select(Path.GetFileName).Select(n => n.EndsWith(".png") ? "3px" : n).ToArray();

    [Fact]
    public void ChosenFolderPlaysInOrderAndPictureStaysItsDuration()
    {
        Choose("videoPhoneFolderChoose", Folder("main"));
        var names = Names;
        // The picture is third in the playback order, and the two videos' order is read from names
        // rather than assumed.
        Assert.Equal("3px", names[2]);

        Assert.Equal(names[0], Shown);
        // The second screen draws the same texture that the player renders into.
        Assert.Same(Player.targetTexture, host.scene.secondScreenCanvas.GetComponentInChildren<UnityEngine.UI.RawImage>().texture);
        host.Wait(1.1f);
        Assert.Equal(names[1], Shown);
        host.Wait(1.1f);
        // After 1.1 + 1.1 = 2.2 seconds both one-second videos are over, and the picture is on
        // both screens.
        Assert.Equal("3px", Shown);
        Assert.Equal(3, host.scene.secondScreenCanvas.GetComponentInChildren<UnityEngine.UI.RawImage>().texture.width);
        // The picture holds for its full second: it is still shown 0.6 s in, and 0.4 s later the
        // list wraps to the first video.
        host.Wait(0.6f);
        Assert.Equal("3px", Shown);
        host.Wait(0.4f);
        Assert.Equal(names[0], Shown);
    }

    [Fact]
    public void NextMovesOnAndPauseHoldsVideoAndPicture()
    {
        Choose("videoPhoneFolderChoose", Folder("main"));
        var names = Names;
        // F2 skips the first video at once.
        host.Run("key F2");
        Assert.Equal(names[1], Shown);
        host.Run("click videophone-next-btn");
        Assert.Equal("3px", Shown);
        host.Run("click videophone-stop-btn");
        // Two seconds paused is longer than the picture's one-second duration, yet the picture
        // stays.
        host.Wait(2);
        Assert.Equal("3px", Shown);
        host.Run("click videophone-stop-btn");
        // Resuming lets the picture finish, and the list then wraps to the first video.
        host.Wait(1);
        Assert.Equal(names[0], Shown);

        host.Wait(0.5f);
        host.Run("click videophone-stop-btn");
        // Pausing half a second into the video stops the player, and its time must not move while
        // paused.
        Assert.False(ApplicationData.videoPlayerBackground.isPlaying());
        double at = Player.time;
        host.Wait(2);
        Assert.Equal((names[0], at), (Shown, Player.time));
        host.Run("click videophone-stop-btn");
        // After resuming, 0.6 s more takes the video past its end (0.5 + 0.6 = 1.1), so the second
        // video plays.
        host.Wait(0.6f);
        Assert.Equal(names[1], Shown);
    }

    [Fact]
    public void ModeButtonCyclesRepeatAndRandomAndModeSurvivesRestart()
    {
        Choose("videoPhoneFolderChoose", Folder("main"));
        var names = Names;
        var video = ApplicationData.videoPlayerBackground;
        // Mode 0 plays the folder in order.
        Assert.Equal(0, video.GetVideoPhoneModePlaying());

        host.Run("click videophone-loop-btn");
        Assert.Equal((1, "loop"), (video.GetVideoPhoneModePlaying(), Ui.videophoneLoopBtn.style.backgroundImage.value.texture.name));
        // In mode 1 the first video starts over after its end instead of moving on, so its time is
        // near zero.
        host.Wait(1.1f);
        Assert.Equal(names[0], Shown);
        Assert.True(Player.time < 0.5);
        // F2 still moves to the next file in mode 1.
        host.Run("key F2");
        Assert.Equal(names[1], Shown);

        host.Run("click videophone-loop-btn");
        Assert.Equal((2, true, false), (video.GetVideoPhoneModePlaying(), ApplicationData.videoPhoneRandom, ApplicationData.videoPhoneLoop));
        // The button cycles 0, 1, 2 and back again. From 2, these two clicks give 0 and then 1, so
        // mode 1 is what the restart must bring back.
        host.Run("click videophone-loop-btn");
        host.Run("click videophone-loop-btn");
        host.Quit();
        host = Host.Start(dir, log);

        // The tuple order here is loop then random, the reverse of the earlier assert.
        Assert.Equal((1, true, false), (ApplicationData.videoPlayerBackground.GetVideoPhoneModePlaying(), ApplicationData.videoPhoneLoop, ApplicationData.videoPhoneRandom));
        Assert.Equal("loop", Ui.videophoneLoopBtn.style.backgroundImage.value.texture.name);
    }

    [Fact]
    public void VolumeAndMuteAreKeptAndTheRemoteSeesAndSetsThem()
    {
        Choose("videoPhoneFolderChoose", Folder("main"));
        // The scene shows the remote's base URL, and the endpoint names are appended to it.
        string url = host.scene.remoteUrl.text;
        using var http = new HttpClient();
        string Status() => http.GetStringAsync(url + "getMediaStatus").Result;
        // Two steps after each POST let the host act on the request before the next check.
        void Remote(string body) { http.PostAsync(url + "videoBgControl", new StringContent(body)).Wait(); host.Step(2); }

        // The player starts muted.
        Assert.True(Player.GetDirectAudioMute(0));
        Assert.Contains("\"videoBgMute\":true", Status());
        host.Run("type SliderVideoVolume 0.3");
        host.Run("click videophone-mute-btn");
        host.Wait(0.5f);
        // The volume of 0.3 set while muted is applied once mute is switched off.
        Assert.Equal((false, 0.3f), (Player.GetDirectAudioMute(0), Player.GetDirectAudioVolume(0)));
        Assert.Contains("\"videoBgMute\":false", Status());

        Remote("{\"action\":\"mode\",\"value\":\"2\"}");
        Assert.Contains("\"videoBgMode\":2", Status());
        Remote("{\"action\":\"stop\"}");
        Assert.False(ApplicationData.videoPlayerBackground.isPlaying());

        // The restart checks that volume 0.3 and the unmuted state were saved, both on the slider
        // and in the player.
        host.Quit();
        host = Host.Start(dir, log);
        host.realTime = false;
        host.Wait(0.5f);
        Assert.Equal((0.3f, false, 0.3f), (Ui.videoPhoneSliderVolume.value, Player.GetDirectAudioMute(0), Player.GetDirectAudioVolume(0)));
        host.Run("click videophone-mute-btn");
        host.Wait(0.5f);
        // Muting again sets the player's volume to 0 and marks the button active.
        Assert.Equal((true, 0f), (Player.GetDirectAudioMute(0), Player.GetDirectAudioVolume(0)));
        Assert.True(Ui.videophoneMuteBtn.ClassListContains("active"));
    }

    [Fact]
    public void BreakFolderPlaysBetweenSongsAndMainFolderWhileOneIsSung()
    {
        Choose("videoPhoneFolderChoose", Folder("main"));
        host.realTime = true;
        string breakFolder = Directory.CreateDirectory(Path.Combine(dir, "break")).FullName;
        Png(Path.Combine(breakFolder, "pause.png"));
        Choose("videoPhoneCoffeeBreakeFolderChoose", breakFolder);
        // The main folder's video plays until the break toggle is turned on. After that, the break
        // folder's only picture is shown.
        Assert.EndsWith(".mp4", Shown);
        host.Run("click videoCoffeeToggle");
        Assert.Equal("3px", Shown);

        // A one-second song: silent MP3 frames (32 kbit/s, 32 kHz, 36 ms each) and one lyric line.
        string song = Path.Combine(dir, "Song.vkz");
        using (var zip = ZipFile.Open(song, ZipArchiveMode.Create))
        {
            using (var s = zip.CreateEntry("1.mp3").Open())
                for (int i = 0; i < 28; i++) s.Write([0xFF, 0xFB, 0x18, 0xC0, .. new byte[140]]);
            using (var s = zip.CreateEntry("lyrics.lrc").Open()) s.Write(Encoding.UTF8.GetBytes("[00:00.50]Ля\n"));
        }
        host.realTime = true;
        host.Run("pick " + song);
        host.Run("click karaoke-openfile-btn");
        // Steps until the song starts, at most 40 times. While the song plays, the main folder's
        // video must be back.
        for (int i = 0; i < 40 && !ApplicationData.KARAOKECONTROLLER.isPlaying; i++) host.Step();
        Assert.EndsWith(".mp4", Shown);
        // Steps until the song ends, at most 60 times. The break picture then returns.
        for (int i = 0; i < 60 && ApplicationData.KARAOKECONTROLLER.isPlaying; i++) host.Step();
        Assert.Equal("3px", Shown);
    }

    [Fact]
    public void BrokenVideoIsLoggedAndSkippedAfterThePictureTime()
    {
        string folder = Folder("main");
        // An 8-byte box of type "free" with no moov, so the player cannot read a duration from it.
        // Deleting b.mp4 leaves the folder with only this video and the picture.
        File.WriteAllBytes(Path.Combine(folder, "a.mp4"), new byte[] { 0, 0, 0, 8, (byte)'f', (byte)'r', (byte)'e', (byte)'e' });
        File.Delete(Path.Combine(folder, "b.mp4"));
        Choose("videoPhoneFolderChoose", folder);

        Assert.Contains("Ошибка воспроизведения видео", log.ToString());
        // The broken file stays current while the error is logged. It is left after the picture
        // duration of 1 second, not after a video length.
        Assert.Equal("a.mp4", Shown);
        host.Wait(1.1f);
        Assert.Equal("3px", Shown);
    }
}
