using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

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
        public List<AudioSource> _allAudioObjects;

        public void StartVKZ(string path) => throw new NotImplementedException();
        public Task DownloadFile(string path, VisualElement item) => throw new NotImplementedException();
        public Task DownloadFileSFTP(string path, VisualElement item) => throw new NotImplementedException();
        public void PlayPause(bool flag) => throw new NotImplementedException();
        public void RestartKFN() => throw new NotImplementedException();
        public void StopBtn(bool button, bool second = false, bool third = false) => throw new NotImplementedException();
        public void FadeOutAndStop(float duration) => throw new NotImplementedException();
        public void pushbtnopenFIle() => throw new NotImplementedException();
        public void OnProgressBarClick(MouseDownEvent evt) => throw new NotImplementedException();
        public void IncreasePitch() => throw new NotImplementedException();
        public void DecreasePitch() => throw new NotImplementedException();
        public void ResetPitch() => throw new NotImplementedException();
        public void IncreaseSpeed() => throw new NotImplementedException();
        public void DecreaseSpeed() => throw new NotImplementedException();
        public void ResetSpeed() => throw new NotImplementedException();
        public void AnimationTitleIfNeed() => throw new NotImplementedException();
        public void FadePanelTitle(float alpha, float duration = 0.5f) => throw new NotImplementedException();
        public void FadeOutPanelTitleDelayed(float delay, float duration) => throw new NotImplementedException();
    }
}
