/*
 * Plays the background audio playlist from ApplicationData.audioBackgroundFiles on the attached
 * AudioSource, loading each file from disk with a web request coroutine. StartPlaylist or
 * PlayPauseAudioSource set isPlaying. Update then calls NextTrack whenever the source has stopped
 * on its own, but not while paused or while a load is in flight. The mode button cycles auto, loop
 * and random, storing the choice in ApplicationData flags that NextTrack reads. FadeIn and FadeOut
 * ramp the volume and may stop or toggle pause, and the mute state is mirrored by the active class
 * on a UI Toolkit button.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class AudioPlayerBackground : MonoBehaviour
{
    private List<string> playlistFilesPath;
    private AudioSource audioSource;
    /// <summary>
    /// Index into playlistFilesPath; an out-of-range value makes PlayCurrentTrack do nothing.
    /// </summary>
    private int currentTrackIndex = 0;
    public bool isPlaying = false;
    /// <summary>
    /// Non-null while a clip is loading; Update checks it so a load in progress is not mistaken for
    /// a finished track.
    /// </summary>
    private UnityEngine.Networking.UnityWebRequest currentAudioLoader;

    /// <summary>
    /// Saved under AudioPhoneMode after each button press and restored through SetMode.
    /// </summary>
    private int mode = 2; // 0 - авто. 1 - повтор. 2 - рандом (как флаги в Awake)

    [SerializeField]
    private Texture2D loopImage;
    [SerializeField]
    private Texture2D autoImage;
    [SerializeField]
    private Texture2D randImage;

    /// <summary>
    /// Volume the user chose; GetVolume reports it and FadeIn returns to it even while a fade holds
    /// the source lower.
    /// </summary>
    private float _targetVolume = 0.8f;

    public bool IsPlaying()
    {
        return audioSource.isPlaying;
    }

    /// <summary>
    /// With neither flag set it toggles mute. A forced flag sets that state and returns at once;
    /// forceUnmute is checked first, so passing both logs an error and unmutes.
    /// </summary>
    public void MuteUnmute(bool forceMute = false, bool forceUnmute = false)
    {
        if (forceMute & forceUnmute) UnityEngine.Debug.LogError("Ошибка! Нельзя задвать forceMute и forceUnmute одновременно");

        if (forceUnmute) { audioSource.mute = false; InitUIToolkit.Instance.audiophoneMuteBtn.RemoveFromClassList("active"); return; }
        if (forceMute) { audioSource.mute = true; InitUIToolkit.Instance.audiophoneMuteBtn.AddToClassList("active"); return; }


        if (audioSource.mute) { audioSource.mute = false; Debug.LogError(ApplicationData.audioPhoneCoffeeBreakeToggle); InitUIToolkit.Instance.audiophoneMuteBtn.RemoveFromClassList("active"); }
        else { audioSource.mute = true; InitUIToolkit.Instance.audiophoneMuteBtn.AddToClassList("active"); }

    }
    public void ForceMute() { audioSource.mute = true; InitUIToolkit.Instance.audiophoneMuteBtn.AddToClassList("active"); }
    public void ForceUnmute() { audioSource.mute = false; InitUIToolkit.Instance.audiophoneMuteBtn.RemoveFromClassList("active"); }
    /// <summary>
    /// Registers the instance in ApplicationData and sets random on and loop off, matching the
    /// starting mode value 2.
    /// </summary>
    private void Awake()
    {
        ApplicationData.audioSourceBackground = this;
        audioSource = gameObject.GetComponent<AudioSource>();
        audioSource.loop = false;
        ApplicationData.audioPhoneLoop = false;
        ApplicationData.audioPhoneRandom = true;
    }

    private void Start()
    {
        // SetValueWithoutNotify moves the slider to the saved value without running its change
        // handlers.
        if (PlayerPrefs.HasKey("AudioPhoneVolume"))
        {
            float volume = PlayerPrefs.GetFloat("AudioPhoneVolume");
            SetVolume(volume);
            InitUIToolkit.Instance.audioPhoneSliderVolume.SetValueWithoutNotify(volume);
        }

    }

    /// <summary>
    /// Advances the mode one step (0 auto, then 1 loop, then 2 random, then back to 0), writing the
    /// matching flags and button image and saving the new mode. Example: mode 2 becomes 0 with both
    /// flags false, so NextTrack then steps through the files in order.
    /// </summary>
    public void SetAudioPhoneModePlaying(UnityEngine.UIElements.Button clickedButton)
    {

        if (mode == 0)
        {
            ApplicationData.audioPhoneLoop = true; ApplicationData.audioPhoneRandom = false;
            clickedButton.style.backgroundImage = new StyleBackground(loopImage);
            mode = 1;
        }
        else if (mode == 1)
        {
            ApplicationData.audioPhoneLoop = false; ApplicationData.audioPhoneRandom = true;
            clickedButton.style.backgroundImage = new StyleBackground(randImage);
            mode = 2;
        }
        else if (mode == 2)
        {
            ApplicationData.audioPhoneLoop = false; ApplicationData.audioPhoneRandom = false;
            clickedButton.style.backgroundImage = new StyleBackground(autoImage);
            mode = 0;
        }
        PlayerPrefs.SetInt("AudioPhoneMode", mode);
    }

    public int GetAudioPhoneModePlaying()
    {
        return mode;
    }
    private void Update()
    {
        // A source paused after a fade is not playing but keeps its track.
        if (isPlaying && !isPaused && !audioSource.isPlaying && currentAudioLoader == null)
        {
            NextTrack();
        }
    }

    /// <summary>
    /// If audio is sounding, this stops it and cancels any load; otherwise it plays the current
    /// index again from the start without advancing, which includes a source paused by a fade.
    /// </summary>
    public void PlayPauseAudioSource()
    {
        if (audioSource.isPlaying)
        {
            StopPlay();
            return;
        }

        isPlaying = true;
        PlayCurrentTrack();
    }

    /// <summary>
    /// Перезапускает плейлист с первого трека
    /// </summary>
    public void Restart()
    {
        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;
        currentTrackIndex = 0;
        PlayCurrentTrack();
    }

    /// <summary>
    /// Переключает трек на следующий
    /// </summary>
    public void NextTrack()
    {
        // Проверяем, загружен ли плейлист
        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;

        // With random on, the index is drawn anew and may repeat the same file. With loop on, the
        // index is left unchanged so the same file reloads. Otherwise it wraps: with 3 files and
        // index 2, the next index is (2+1)%3 = 0.
        if (ApplicationData.audioPhoneRandom)
        {
            currentTrackIndex = UnityEngine.Random.Range(0, playlistFilesPath.Count);
        }
        else if (!ApplicationData.audioPhoneLoop)
        {
            currentTrackIndex = (currentTrackIndex + 1) % playlistFilesPath.Count;
        }

        PlayCurrentTrack();
    }

    public void StartPlaylist()
    {
        // Stores the shared list reference, so later changes to
        // ApplicationData.audioBackgroundFiles affect this playlist.
        playlistFilesPath = ApplicationData.audioBackgroundFiles;
        // Проверяем, загружен ли плейлист
        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;

        if (ApplicationData.audioPhoneRandom)
        {
            currentTrackIndex = UnityEngine.Random.Range(0, playlistFilesPath.Count);
        }
        isPlaying = true;

        // If audio is already sounding, only isPlaying changes; the current clip keeps playing,
        // and any new random index is used by the next play.
        if (!audioSource.isPlaying)
        {
            PlayCurrentTrack();
        }
    }

    public void StopPlay()
    {
        isPlaying = false;
        audioSource.Stop();

        if (currentAudioLoader != null)
        {
            currentAudioLoader.Dispose();
            currentAudioLoader = null;
        }
    }

    private void PlayCurrentTrack()
    {
        if (playlistFilesPath == null || currentTrackIndex < 0 || currentTrackIndex >= playlistFilesPath.Count) return;

        string filePath = playlistFilesPath[currentTrackIndex];

        StartCoroutine(LoadAndPlayAudioFile(filePath));
    }
    private IEnumerator LoadAndPlayAudioFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            Debug.LogError("Аудио файл не найден: " + filePath);
            yield break;
        }

        string fileUrl = "file://" + filePath;

        using (UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
            fileUrl,
            AudioType.MPEG))
        {
            currentAudioLoader = www;
            yield return www.SendWebRequest();

            if (www.result == UnityEngine.Networking.UnityWebRequest.Result.ConnectionError ||
                www.result == UnityEngine.Networking.UnityWebRequest.Result.ProtocolError)
            {
                Debug.LogError("Ошибка загрузки аудио: " + www.error);
                currentAudioLoader = null;
                yield break;
            }

            AudioClip clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(www);

            // After the request completes, the clip can still be loading, so this polls once per
            // frame until its state is Loaded or Failed.
            while (clip != null && clip.loadState != AudioDataLoadState.Loaded && clip.loadState != AudioDataLoadState.Failed)
            {
                yield return null;
            }

            if (clip == null || clip.loadState != AudioDataLoadState.Loaded)
            {
                Debug.LogError("Не удалось загрузить аудиоклип: " + filePath);
                currentAudioLoader = null;
                yield break;
            }

            // The clip of the track before was loaded at run time for this source alone.
            if (audioSource.clip != null) Destroy(audioSource.clip);
            audioSource.clip = clip;
            audioSource.Play();
            // A new clip clears the pause flag so Update can again advance when this track ends.
            isPaused = false;
        }

        // Cleared after the using block has disposed the request, which lets Update resume its
        // end-of-track check.
        currentAudioLoader = null;
    }



    /// <summary>
    /// Example: a saved mode of 1 gives (1+2)%3 = 0, and the button call then steps it to 1,
    /// applying the loop flags and image.
    /// </summary>
    public void SetMode(int _mode)
    {
        // Кнопка переключает режим на шаг вперёд, поэтому начинаем с предыдущего
        mode = (_mode + 2) % 3;
        SetAudioPhoneModePlaying(InitUIToolkit.Instance.audiophoneLoopBtn);

    }

    /// <summary>
    /// Saves the value to PlayerPrefs right away, so Start restores it on the next launch.
    /// </summary>
    public void SetVolume(float target)
    {
        PlayerPrefs.SetFloat("AudioPhoneVolume", target);
        _targetVolume = target;
        audioSource.volume = target;
    }

    public float GetVolume()
    {
        return _targetVolume;
    }
    /// <summary>
    /// Fades from the current volume back to the volume last given to SetVolume, but only while the
    /// coffee-break audio toggle is on; the source is unmuted first.
    /// </summary>
    public void FadeIn(float duration = 0.3f, float targetVolume = 0.8f)
    {
        targetVolume = _targetVolume;

        if (audioSource == null || !ApplicationData.audioPhoneCoffeeBreakeToggle)
        {
            return;
        }
        MuteUnmute(forceUnmute: true);
        StartCoroutine(FadeAudio(audioSource.volume, targetVolume, duration));
    }

    /// <summary>
    /// Mutes the source and its button state at once, then ramps the volume down to zero.
    /// </summary>
    public void FadeOut(float duration = 0.3f)
    {
        if (audioSource == null)
        {
            return;
        }

        MuteUnmute(forceMute: true);
        StartCoroutine(FadeAudio(audioSource.volume, 0f, duration));
    }


    private IEnumerator FadeAudio(float startVolume, float endVolume, float duration)
    {
        // Both flags are read once when the fade starts, so changing them during the fade does not
        // alter what happens at its end.
        bool stopAfterFade = ApplicationData.audioPhoneStopNextTrackToggle;
        bool pauseAfterFade = ApplicationData.audioPhonePauseToggle;

        // A zero or negative duration applies the end volume at once, which also avoids dividing
        // by zero in the Lerp below.
        if (duration <= 0f)
        {
            audioSource.volume = endVolume;
            if (stopAfterFade && endVolume <= 0f)
            {
                audioSource.Stop();
            }
            // The pause is a toggle: a second fade to zero unpauses, and isPaused keeps Update
            // from skipping past a paused track.
            if (pauseAfterFade && endVolume <= 0f)
            {
                // Если уже на паузе - снимаем, иначе ставим паузу
                if (isPaused)
                {
                    audioSource.UnPause();
                    isPaused = false;
                }
                else
                {
                    audioSource.Pause();
                    isPaused = true;
                }
            }
            yield break;
        }

        float timer = 0f;
        audioSource.volume = startVolume;

        // Lerp clamps its fraction to 1, so the final frame cannot overshoot. Example: a duration
        // of 0.3 at 0.1 s frames gives fractions 1/3, 2/3 and 1.
        while (timer < duration)
        {
            timer += Time.deltaTime;
            audioSource.volume = Mathf.Lerp(startVolume, endVolume, timer / duration);
            yield return null;
        }

        audioSource.volume = endVolume;

        if (stopAfterFade && endVolume <= 0f)
        {
            audioSource.Stop();
        }

        if (pauseAfterFade && endVolume <= 0f)
        {
            // Если уже на паузе - снимаем, иначе ставим паузу
            if (isPaused)
            {
                audioSource.UnPause();
                isPaused = false;
            }
            else
            {
                audioSource.Pause();
                isPaused = true;
            }
        }
    }

    /// <summary>
    /// Set only by the fade-end pause toggle and cleared when a new clip starts playing.
    /// </summary>
    public bool isPaused = false;
}
