/*
 * Plays a folder's file list as a background: mp4 files go through the VideoPlayer into one shared
 * render texture, and any other file is loaded as a picture and advanced by a timer in Update.
 * PlayFolder, PlayNext and ResumePlaylist set the index and flags, then call PlayCurrentFile. When
 * a video ends or a picture's time runs out, NextItem reads the ApplicationData loop and random
 * flags to either replay the file or move on. The mode button cycles those flags and saves the
 * mode to PlayerPrefs. Volume uses direct audio track 0, and at most one fade coroutine runs at a
 * time.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UnityEngine.Video;

/// <summary>
/// Background video and pictures: mp4 files play through the VideoPlayer on this object into
/// InitUIToolkit.videoPreview and the second-screen RawImage; jpg/jpeg/png files show for
/// ApplicationData.videoPhoneDurationPicture seconds. Modes as in AudioPlayerBackground:
/// 0 in order, 1 repeat one, 2 random.
/// </summary>
public class VideoPlayerController : MonoBehaviour
{
    private List<string> playlistFilesPath;
    private VideoPlayer videoPlayer;
    private RenderTexture renderTexture;
    private Texture2D picture;
    private int currentIndex = 0;
    private bool active = false;
    private bool paused = false;
    private bool onTimer = false; // картинка (или файл не открылся): дальше по таймеру
    private float timer = 0f;
    private Coroutine fade;

    private int mode = 0; // 0 - авто. 1 - повтор. 2 - рандом

    [SerializeField]
    private RawImage secondScreenImage;
    [SerializeField]
    private Texture2D loopImage;
    [SerializeField]
    private Texture2D autoImage;
    [SerializeField]
    private Texture2D randImage;

    private float _targetVolume = 0.8f;

    private void Awake()
    {
        ApplicationData.videoPlayerBackground = this;
        ApplicationData.videoPhoneLoop = false;
        ApplicationData.videoPhoneRandom = false;
        // Created once and reused by every video; both the UI Toolkit preview and the
        // second-screen RawImage show this texture.
        renderTexture = new RenderTexture(1920, 1080, 0);
        videoPlayer = gameObject.GetComponent<VideoPlayer>();
        videoPlayer.playOnAwake = false;
        videoPlayer.isLooping = false;
        videoPlayer.source = VideoSource.Url;
        videoPlayer.renderMode = VideoRenderMode.RenderTexture;
        videoPlayer.targetTexture = renderTexture;
        videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
        // isLooping is false, so the end of each video raises this event, and repeat or advance is
        // decided by the mode flags in NextItem.
        videoPlayer.loopPointReached += _ => NextItem();
        videoPlayer.errorReceived += (_, message) =>
        {
            Debug.LogError("Ошибка воспроизведения видео: " + message);
            // A failed video falls back to the picture timer, so the playlist moves on after the
            // picture duration instead of stalling.
            onTimer = true;
            timer = 0f;
        };
    }

    private void Start()
    {
        if (PlayerPrefs.HasKey("VideoPhoneVolume"))
        {
            float volume = PlayerPrefs.GetFloat("VideoPhoneVolume");
            SetVolume(volume);
            InitUIToolkit.Instance.videoPhoneSliderVolume.SetValueWithoutNotify(volume);
        }
        // Звук видео слышен только при включённом переключателе
        if (!ApplicationData.videoPhoneAudioToggle) ForceMute();
    }

    private void Update()
    {
        // While paused, the timer keeps its value, so a resumed picture only waits out the rest of
        // its time.
        if (!active || paused || !onTimer) return;
        timer += Time.deltaTime;
        if (timer >= ApplicationData.videoPhoneDurationPicture) NextItem();
    }

    public bool isPlaying()
    {
        return active && !paused;
    }

    public void PlayBackgroundFolder() => PlayFolder(ApplicationData.backgroundFiles);

    public void PlayCoffeeBreakeFolder() => PlayFolder(ApplicationData.backgroundCoffeeBreakeFiles);

    private void PlayFolder(List<string> files)
    {
        // Папка уже играет - не начинаем заново
        if (files == null || files.Count == 0 || (active && files == playlistFilesPath)) return;
        playlistFilesPath = files;
        currentIndex = ApplicationData.videoPhoneRandom ? Random.Range(0, files.Count) : 0;
        active = true;
        paused = false;
        PlayCurrentFile();
    }

    /// <summary>
    /// Следующий файл (кнопка, F2): в режиме повтора тоже переходит дальше
    /// </summary>
    public void PlayNext()
    {
        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;
        // Random mode can pick the current file again. In order, the index wraps around: with 3
        // files, index 2 goes to 0.
        currentIndex = ApplicationData.videoPhoneRandom
            ? Random.Range(0, playlistFilesPath.Count)
            : (currentIndex + 1) % playlistFilesPath.Count;
        active = true;
        paused = false;
        PlayCurrentFile();
    }

    // Конец видео или время картинки вышло
    private void NextItem()
    {
        // Repeat mode replays the file only here; PlayNext always advances.
        if (ApplicationData.videoPhoneLoop) PlayCurrentFile();
        else PlayNext();
    }

    public void PausePlaylist()
    {
        paused = true;
        videoPlayer.Pause();
    }

    public void ResumePlaylist()
    {
        // With no playlist yet, resume falls back to backgroundFiles. After StopPlaylist it
        // restarts from the kept currentIndex.
        playlistFilesPath ??= ApplicationData.backgroundFiles;
        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;
        paused = false;
        if (!active)
        {
            active = true;
            PlayCurrentFile();
        }
        else if (!onTimer) videoPlayer.Play();
    }

    public void StopPlaylist()
    {
        active = false;
        paused = false;
        onTimer = false;
        videoPlayer.Stop();
    }

    private void PlayCurrentFile()
    {
        string filePath = playlistFilesPath[currentIndex];
        timer = 0f;
        // Stopping first keeps the previous video from sounding while a picture is shown.
        videoPlayer.Stop();

        // The extension check is case-insensitive. Only .mp4 goes to the VideoPlayer; every other
        // extension is treated as an image.
        if (Path.GetExtension(filePath).ToLowerInvariant() == ".mp4")
        {
            onTimer = false;
            videoPlayer.url = filePath;
            InitUIToolkit.Instance.videoPreview.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(renderTexture));
            secondScreenImage.texture = renderTexture;
            videoPlayer.Play();
            return;
        }

        onTimer = true;
        // LoadImage resizes this 2x2 texture to the image. If loading fails, the previous picture
        // stays on screen, and since onTimer is already true, playback moves on after the
        // duration.
        var loaded = new Texture2D(2, 2);
        if (!File.Exists(filePath) || !loaded.LoadImage(File.ReadAllBytes(filePath)))
        {
            Debug.LogError("Не удалось загрузить картинку: " + filePath);
            Destroy(loaded);
            return;
        }
        // The old texture is destroyed only after the new one has loaded, so a failed load never
        // leaves the view empty.
        if (picture != null) Destroy(picture);
        picture = loaded;
        InitUIToolkit.Instance.videoPreview.style.backgroundImage = new StyleBackground(picture);
        secondScreenImage.texture = picture;
    }

    public void SetVideoPhoneModePlaying(UnityEngine.UIElements.Button clickedButton)
    {
        // Each press steps the mode 0→1→2→0, sets the matching ApplicationData flags and changes
        // the button icon to the new mode.
        if (mode == 0)
        {
            ApplicationData.videoPhoneLoop = true; ApplicationData.videoPhoneRandom = false;
            clickedButton.style.backgroundImage = new StyleBackground(loopImage);
            mode = 1;
        }
        else if (mode == 1)
        {
            ApplicationData.videoPhoneLoop = false; ApplicationData.videoPhoneRandom = true;
            clickedButton.style.backgroundImage = new StyleBackground(randImage);
            mode = 2;
        }
        else if (mode == 2)
        {
            ApplicationData.videoPhoneLoop = false; ApplicationData.videoPhoneRandom = false;
            clickedButton.style.backgroundImage = new StyleBackground(autoImage);
            mode = 0;
        }
        PlayerPrefs.SetInt("VideoPhoneMode", mode);
    }

    public int GetVideoPhoneModePlaying()
    {
        return mode;
    }

    public void SetMode(int _mode)
    {
        // Кнопка переключает режим на шаг вперёд, поэтому начинаем с предыдущего
        mode = (_mode + 2) % 3;
        SetVideoPhoneModePlaying(InitUIToolkit.Instance.videophoneLoopBtn);
    }

    public void SetVolume(float target)
    {
        PlayerPrefs.SetFloat("VideoPhoneVolume", target);
        // Kept as the end volume of FadeIn, so a later fade returns to the level the slider last
        // set.
        _targetVolume = target;
        videoPlayer.SetDirectAudioVolume(0, target);
    }

    public void ForceMute() { videoPlayer.SetDirectAudioMute(0, true); InitUIToolkit.Instance.videophoneMuteBtn.AddToClassList("active"); }
    public void ForceUnmute() { videoPlayer.SetDirectAudioMute(0, false); InitUIToolkit.Instance.videophoneMuteBtn.RemoveFromClassList("active"); }

    public void FadeIn(float duration)
    {
        // With the audio toggle off, FadeIn does nothing, so video sound stays muted.
        if (!ApplicationData.videoPhoneAudioToggle) return;
        ForceUnmute();
        StartFade(true, duration, false);
    }

    public void FadeOut(float duration, bool mute)
    {
        StartFade(false, duration, mute);
    }

    private void StartFade(bool up, float duration, bool mute)
    {
        // Stopping the running fade lets the new one start from whatever volume the old one
        // reached.
        if (fade != null) StopCoroutine(fade);
        fade = StartCoroutine(FadeAudio(up, duration, mute));
    }

    private IEnumerator FadeAudio(bool up, float duration, bool mute)
    {
        float startVolume = videoPlayer.GetDirectAudioVolume(0);
        // For example, fading up over 2 s from 0 to 0.8 gives 0.4 at t = 1. A duration of 0 or
        // less skips the loop and sets the end volume at once.
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            videoPlayer.SetDirectAudioVolume(0, Mathf.Lerp(startVolume, up ? _targetVolume : 0f, t / duration));
            yield return null;
        }
        videoPlayer.SetDirectAudioVolume(0, up ? _targetVolume : 0f);
        // FadeOut with mute ends at volume 0 and muted; FadeIn unmutes before it raises the
        // volume.
        if (mute) ForceMute();
        fade = null;
    }
}
