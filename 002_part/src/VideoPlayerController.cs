using System;
using UnityEngine;

/// <summary>
/// Background video and pictures between songs. Modes as in AudioPhoneMode: 0 Stop, 1 Repeat,
/// 2 Playlist.
/// </summary>
public class VideoPlayerController : MonoBehaviour
{
    public bool isPlaying() => throw new NotImplementedException();
    public void PlayBackgroundFolder() => throw new NotImplementedException();
    public void PlayCoffeeBreakeFolder() => throw new NotImplementedException();
    public void PlayNext() => throw new NotImplementedException();
    public void PausePlaylist() => throw new NotImplementedException();
    public void ResumePlaylist() => throw new NotImplementedException();
    public void StopPlaylist() => throw new NotImplementedException();
    public void SetMode(int mode) => throw new NotImplementedException();
    public int GetVideoPhoneModePlaying() => throw new NotImplementedException();
    public void SetVideoPhoneModePlaying(UnityEngine.UIElements.Button clickedButton) => throw new NotImplementedException();
    public void SetVolume(float target) => throw new NotImplementedException();
    public void ForceMute() => throw new NotImplementedException();
    public void ForceUnmute() => throw new NotImplementedException();
    public void FadeIn(float duration) => throw new NotImplementedException();
    public void FadeOut(float duration, bool mute) => throw new NotImplementedException();
}
