using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renci.SshNet;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Image = UnityEngine.UI.Image;

// In namespace SQL, not the global one: FileServer and PlaylistController (with
// `using static ApplicationData;`, without `using SQL;`) write a bare KARAOKECONTROLLER for the
// ApplicationData property, which a global type of that name would hide.
namespace SQL
{
    /// <summary>
    /// Karaoke playback of a .vkz track: its audio tracks, title and lyric lines, tempo and tone.
    /// </summary>
    public class KARAOKECONTROLLER : MonoBehaviour
    {
        public bool isPlaying;
        public string errorMessage;
        public string currentTitle;
        public float timeRemaningSec;
        public TextMeshProUGUI titleKaraoke;
        public GameObject panelTitle;
        public List<AudioSource> _allAudioObjects = new List<AudioSource>();

        [SerializeField] private TextMeshProUGUI tmp1KaraokeLine;
        [SerializeField] private TextMeshProUGUI tmp2KaraokeLine;
        [SerializeField] private TextMeshProUGUI textCountdown;
        // Its mixer exposes "Pitch" (a pitch shifter) that holds the tone against the tempo.
        [SerializeField] private AudioMixerGroup audioMixerGroup;
        [SerializeField] private CanvasGroup marqueeContainer;
        [SerializeField] private Image logoImage;

        private List<(float time, string text)> lines = new List<(float time, string text)>();
        private bool isPaused;
        private float speed = 1f;
        private int tone;
        private Coroutine loader;
        private Coroutine fade;
        private Coroutine titleFade;

        private void Awake()
        {
            ApplicationData.KARAOKECONTROLLER = this;
            ApplicationData.tmp1KaraokeLine = tmp1KaraokeLine;
            ApplicationData.tmp2KaraokeLine = tmp2KaraokeLine;
            ApplicationData.tittleKaraoke = titleKaraoke;
            ApplicationData.textCountdown = textCountdown;
        }

        private void Start()
        {
            SetTempoTone(1f, 0);
        }

        /// <summary>
        /// The track ends when all its audio tracks have run out; until then the lines, the
        /// countdown and the progress follow the first track's time.
        /// </summary>
        private void Update()
        {
            if (!isPlaying) return;
            if (!isPaused && _allAudioObjects.TrueForAll(s => !s.isPlaying))
            {
                StopBtn(true, true);
                return;
            }

            float time = _allAudioObjects[0].time;
            float length = _allAudioObjects[0].clip.length;
            InitUIToolkit.Instance.progressBar.highValue = length;
            InitUIToolkit.Instance.progressBar.value = time;
            InitUIToolkit.Instance.currentTime.text = FormatTime(time);
            InitUIToolkit.Instance.totalTime.text = FormatTime(length);
            timeRemaningSec = (length - time) / speed;

            // A line lasts until the next line's time (an empty line ends the one before it); the
            // last one lasts to the end. Before the first line it is shown unsung under a countdown.
            float lyricTime = time - ApplicationData.karaokeDelay / 1000f;
            int current = lines.FindLastIndex(l => l.time <= lyricTime);
            int shown = Mathf.Max(current, 0);
            float end = shown + 1 < lines.Count ? lines[shown + 1].time : length;
            textCountdown.text = lines.Count > 0 && current < 0 ? Mathf.CeilToInt(lines[0].time - lyricTime).ToString() : "";
            tmp1KaraokeLine.text = lines.Count > 0 ? Paint(lines[shown].text, current < 0 ? 0f : (lyricTime - lines[shown].time) / (end - lines[shown].time)) : "";
            tmp2KaraokeLine.text = shown + 1 < lines.Count ? Paint(lines[shown + 1].text, 0f) : "";
        }

        /// <summary>
        /// Plays a .vkz (a remote one is downloaded first). The track playing now goes on until the
        /// new one is loaded, and is kept when the new one can't be read.
        /// </summary>
        public void StartVKZ(string path)
        {
            if (loader != null) StopCoroutine(loader);
            loader = StartCoroutine(LoadVKZ(path));
        }

        private IEnumerator LoadVKZ(string path)
        {
            if (path.Contains("http://") || path.Contains("https://") || path.Contains("sftp://"))
            {
                ApplicationData.StringInfo.text = "Скачиваю трек";
                Task download = path.Contains("sftp://") ? DownloadFileSFTP(path, null) : DownloadFile(path, null);
                yield return new WaitUntil(() => download.IsCompleted);
                if (errorMessage != null)
                {
                    Fail("Не удалось скачать трек: " + errorMessage);
                    yield break;
                }
                path = LocalPath(path);
                ApplicationData.StringInfo.text = "Ready";
            }

            if (!File.Exists(path))
            {
                Fail("Файл не найден: " + path);
                yield break;
            }

            List<string> tracks;
            List<(float time, string text)> newLines;
            try
            {
                string folder = Path.Combine(Application.persistentDataPath, "vkz");
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                ZipFile.ExtractToDirectory(path, folder);
                tracks = Directory.GetFiles(folder, "*.mp3").OrderBy(f => f, StringComparer.Ordinal).ToList();
                newLines = ParseLrc(File.ReadAllLines(Path.Combine(folder, "lyrics.lrc")));
                if (tracks.Count == 0) throw new InvalidDataException("нет аудиодорожек");
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
                Fail("Не удалось открыть трек: " + Path.GetFileName(path));
                yield break;
            }

            var clips = new List<AudioClip>();
            foreach (string track in tracks)
            {
                using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + track, AudioType.MPEG))
                {
                    yield return www.SendWebRequest();

                    AudioClip clip = www.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(www) : null;
                    if (clip == null || clip.loadState != AudioDataLoadState.Loaded)
                    {
                        Fail("Не удалось открыть трек: " + Path.GetFileName(path));
                        yield break;
                    }
                    clips.Add(clip);
                }
            }

            loader = null;
            bool wasPlaying = isPlaying;
            StopBtn(true, false, true);
            lines = newLines;
            foreach (AudioSource old in _allAudioObjects) Destroy(old);
            _allAudioObjects.Clear();
            var sliders = new[] { InitUIToolkit.Instance.track1VolumeSlider, InitUIToolkit.Instance.track2VolumeSlider, InitUIToolkit.Instance.track3VolumeSlider };
            for (int i = 0; i < clips.Count; i++)
            {
                AudioSource source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.clip = clips[i];
                source.pitch = speed;
                source.volume = i < sliders.Length ? sliders[i].value : 1f;
                source.outputAudioMixerGroup = audioMixerGroup;
                source.Play();
                _allAudioObjects.Add(source);
            }

            currentTitle = Path.GetFileNameWithoutExtension(path).Replace("=", "-").Replace("·", " (БЭК)");
            titleKaraoke.text = currentTitle;
            isPlaying = true;
            if (titleFade != null) StopCoroutine(titleFade);
            panelTitle.GetComponent<CanvasGroup>().alpha = 1f;
            AnimationTitleIfNeed();
            if (!wasPlaying) GiveWay(false);
            PlayLogManager.Instance.IncrementPlayCount(currentTitle, path, DateTime.Now);
        }

        private void Fail(string message)
        {
            loader = null;
            ApplicationData.StringInfo.text = message;
            Debug.LogError(message);
        }

        /// <summary>
        /// LRC lines "[mm:ss.xx]text", sorted by time; other lines (tags such as [ti:...]) are skipped.
        /// </summary>
        private static List<(float time, string text)> ParseLrc(string[] lrc)
        {
            var result = new List<(float time, string text)>();
            foreach (string line in lrc)
            {
                Match m = Regex.Match(line.Trim(), @"^\[(\d+):(\d+(?:\.\d+)?)\](.*)$");
                if (m.Success)
                    result.Add((int.Parse(m.Groups[1].Value) * 60 + float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), m.Groups[3].Value.Trim()));
            }
            return result.OrderBy(l => l.time).ToList();
        }

        /// <summary>
        /// The sung share of the line (by characters) in colorPast, the rest in colorFuture.
        /// </summary>
        private static string Paint(string text, float sung)
        {
            int n = Mathf.RoundToInt(Mathf.Clamp01(sung) * text.Length);
            return "<color=#" + ColorUtility.ToHtmlStringRGB(ApplicationData.colorPast) + ">" + text.Substring(0, n) + "</color>" +
                   "<color=#" + ColorUtility.ToHtmlStringRGB(ApplicationData.colorFuture) + ">" + text.Substring(n) + "</color>";
        }

        private static string FormatTime(float time)
        {
            return string.Format("{0}:{1:00}", (int)time / 60, (int)time % 60);
        }

        /// <summary>
        /// Background music, video sound, the break video folder, the break marquee and the break
        /// logo make way while a song plays (back = false) and return after it.
        /// </summary>
        private void GiveWay(bool back)
        {
            VideoPlayerController video = ApplicationData.videoPlayerBackground;
            if (ApplicationData.videoPhoneCoffeeBreakeToggle)
            {
                if (back) video.PlayCoffeeBreakeFolder();
                else video.PlayBackgroundFolder();
            }
            if (ApplicationData.videoPhoneAudioToggle)
            {
                if (back) { video.ForceUnmute(); video.FadeIn(0.3f); }
                else video.FadeOut(0.3f, true);
            }
            if (ApplicationData.marqueeCoffeeBreakeToggle) marqueeContainer.alpha = back ? 1 : 0;
            if (ApplicationData.logoCoffeeBreakeToggle && !ApplicationData.logoToggle) logoImage.color = back ? Color.white : Color.clear;
            // While the queue plays on, PlaylistController fades the music itself.
            if (ApplicationData.playPlaylist) return;
            if (back) ApplicationData.audioSourceBackground.FadeIn();
            else ApplicationData.audioSourceBackground.FadeOut();
        }

        /// <summary>
        /// pauseOnly true only pauses; false switches between pause and play.
        /// </summary>
        public void PlayPause(bool pauseOnly)
        {
            if (!isPlaying) return;
            isPaused = !isPaused || pauseOnly;
            foreach (AudioSource source in _allAudioObjects)
            {
                if (isPaused) source.Pause();
                else source.UnPause();
            }
        }

        public void RestartKFN()
        {
            if (!isPlaying) return;
            isPaused = false;
            foreach (AudioSource source in _allAudioObjects)
            {
                source.Stop();
                source.Play();
            }
        }

        /// <summary>
        /// button false fades out over ApplicationData.globalFadeout first; trackEnded marks the
        /// track's natural end (score, then the next track of a started queue); keepBackgroundAway
        /// keeps the background away, for a track that follows at once.
        /// </summary>
        public void StopBtn(bool button, bool trackEnded = false, bool keepBackgroundAway = false)
        {
            if (!button)
            {
                FadeOutAndStop(ApplicationData.globalFadeout);
                return;
            }
            if (loader != null) StopCoroutine(loader);
            if (fade != null) StopCoroutine(fade);
            loader = fade = null;
            foreach (AudioSource source in _allAudioObjects) source.Stop();
            if (!isPlaying) return;

            isPlaying = isPaused = false;
            currentTitle = "";
            titleKaraoke.text = "";
            tmp1KaraokeLine.text = tmp2KaraokeLine.text = textCountdown.text = "";
            InitUIToolkit.Instance.progressBar.value = 0;
            InitUIToolkit.Instance.currentTime.text = FormatTime(0);
            timeRemaningSec = 0;
            if (trackEnded)
            {
                ApplicationData.scoreKarManager.ShowScore();
                if (ApplicationData.playPlaylist) ApplicationData.playlistController.NextTrack(false);
            }
            // After NextTrack: an empty queue has stopped the playlist, and the music may come back.
            if (!keepBackgroundAway) GiveWay(true);
        }

        public void FadeOutAndStop(float duration)
        {
            if (!isPlaying) StopBtn(true);
            else if (fade == null) fade = StartCoroutine(FadeOut(duration));
        }

        private IEnumerator FadeOut(float duration)
        {
            float[] volumes = _allAudioObjects.Select(s => s.volume).ToArray();
            for (float timer = 0f; timer < duration; timer += Time.deltaTime)
            {
                for (int i = 0; i < volumes.Length; i++) _allAudioObjects[i].volume = Mathf.Lerp(volumes[i], 0f, timer / duration);
                yield return null;
            }
            fade = null;
            StopBtn(true);
            // The volumes stay those of the track sliders.
            for (int i = 0; i < volumes.Length; i++) _allAudioObjects[i].volume = volumes[i];
        }

        public async void pushbtnopenFIle()
        {
            string path = await FilePickerLandeBex.OpenFileDialogAsync("vkz");
            if (!string.IsNullOrEmpty(path)) StartVKZ(path);
        }

        /// <summary>
        /// Jumps to the clicked share of the bar.
        /// </summary>
        public void OnProgressBarClick(MouseDownEvent evt)
        {
            if (!isPlaying) return;
            float share = Mathf.Clamp01(evt.localMousePosition.x / InitUIToolkit.Instance.progressBar.resolvedStyle.width);
            foreach (AudioSource source in _allAudioObjects) source.time = share * source.clip.length;
        }

        public void IncreasePitch() => SetTempoTone(speed, tone + 1);
        public void DecreasePitch() => SetTempoTone(speed, tone - 1);
        public void ResetPitch() => SetTempoTone(speed, 0);
        public void IncreaseSpeed() => SetTempoTone(speed + 0.05f, tone);
        public void DecreaseSpeed() => SetTempoTone(speed - 0.05f, tone);
        public void ResetSpeed() => SetTempoTone(1f, tone);

        /// <summary>
        /// Tempo is the tracks' playback rate (50-150 %); tone, in semitones (-12..12), is the
        /// mixer's pitch shift, which also takes back the rise in pitch the tempo brings.
        /// </summary>
        private void SetTempoTone(float newSpeed, int newTone)
        {
            speed = Mathf.Clamp(newSpeed, 0.5f, 1.5f);
            tone = Mathf.Clamp(newTone, -12, 12);
            foreach (AudioSource source in _allAudioObjects) source.pitch = speed;
            audioMixerGroup.audioMixer.SetFloat("Pitch", Mathf.Pow(2f, tone / 12f) / speed);
            InitUIToolkit.Instance.tempoValue.text = Mathf.RoundToInt(speed * 100) + "%";
            InitUIToolkit.Instance.toneValue.text = tone > 0 ? "+" + tone : tone.ToString();
        }

        /// <summary>
        /// While a song plays the title hides after ApplicationData.hideTittleDelay seconds (-1 never).
        /// </summary>
        public void AnimationTitleIfNeed()
        {
            if (isPlaying && ApplicationData.hideTittleDelay >= 0) FadeOutPanelTitleDelayed(ApplicationData.hideTittleDelay, 0.5f);
        }

        public void FadePanelTitle(float alpha, float duration = 0.5f)
        {
            StartTitleFade(0f, duration, alpha);
        }

        public void FadeOutPanelTitleDelayed(float delay, float duration) => StartTitleFade(delay, duration, 0f);

        private void StartTitleFade(float delay, float duration, float alpha)
        {
            if (titleFade != null) StopCoroutine(titleFade);
            titleFade = StartCoroutine(FadeTitle(delay, duration, alpha));
        }

        private IEnumerator FadeTitle(float delay, float duration, float alpha)
        {
            yield return new WaitForSeconds(delay);
            CanvasGroup group = panelTitle.GetComponent<CanvasGroup>();
            float start = group.alpha;
            for (float timer = 0f; timer < duration; timer += Time.deltaTime)
            {
                group.alpha = Mathf.Lerp(start, alpha, timer / duration);
                yield return null;
            }
            group.alpha = alpha;
            titleFade = null;
        }

        /// <summary>
        /// Downloads a track of a web collection into ApplicationData.basePath; the collection's
        /// row and table then hold the local path. errorMessage is null on success.
        /// </summary>
        public async Task DownloadFile(string path, VisualElement item)
        {
            errorMessage = null;
            using (UnityWebRequest www = UnityWebRequest.Get(path))
            {
                UnityWebRequestAsyncOperation operation = www.SendWebRequest();
                while (!operation.isDone) await Task.Yield();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    errorMessage = www.error;
                    return;
                }
                try
                {
                    Directory.CreateDirectory(ApplicationData.basePath);
                    File.WriteAllBytes(LocalPath(path), www.downloadHandler.data);
                }
                catch (Exception e)
                {
                    errorMessage = e.Message;
                    return;
                }
            }
            await Downloaded(path, item);
        }

        /// <summary>
        /// As DownloadFile, for sftp://host:port/folder/file.vkz with the collection's login.
        /// </summary>
        public async Task DownloadFileSFTP(string path, VisualElement item)
        {
            errorMessage = null;
            PlaylistInfo info = FindCollection(path)?.playlistInfo;
            try
            {
                var uri = new Uri(path);
                await Task.Run(() =>
                {
                    using (var sftp = new SftpClient(uri.Host, uri.Port, info?.Login, info?.Password))
                    {
                        sftp.Connect();
                        Directory.CreateDirectory(ApplicationData.basePath);
                        using (FileStream file = File.Create(LocalPath(path)))
                            sftp.DownloadFile(Uri.UnescapeDataString(uri.AbsolutePath), file);
                    }
                });
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return;
            }
            await Downloaded(path, item);
        }

        private static string LocalPath(string path)
        {
            return Path.Combine(ApplicationData.basePath, Uri.UnescapeDataString(Path.GetFileName(new Uri(path).AbsolutePath)));
        }

        private static Playlist FindCollection(string path)
        {
            return ApplicationData.globalKaraokeLists.Find(p => p.list.Exists(t => t.path == path));
        }

        private async Task Downloaded(string path, VisualElement item)
        {
            string local = LocalPath(path);
            Playlist collection = FindCollection(path);
            if (collection != null)
            {
                int index = collection.list.FindIndex(t => t.path == path);
                collection.list[index] = (collection.list[index].name, local);
                await PlaylistStatic.UpdateTrackPath(collection.playlistInfo.Name, path, local);
            }
            if (item != null) ApplicationData.collectionController.UpdateItemPath(item, local);
            else ApplicationData.collectionController._listViewCollection.Rebuild();
        }
    }
}
