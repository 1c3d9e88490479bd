// Stand-in for Unity's AudioSource: no sound is output; `time` runs by Time.deltaTime × pitch while playing,
// and playback ends at the clip's end unless `loop`.
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        bool playing, paused, ticked;
        float position;
        public AudioClip clip;
        public float volume = 1f, pitch = 1f;
        public bool mute, loop, playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;

        public bool isPlaying => playing && !paused;
        public float time { get => position; set => position = Mathf.Clamp(value, 0f, clip != null ? clip.length : 0f); }

        public void Play()
        {
            if (clip == null) return;
            if (!paused) position = 0f;
            playing = true; paused = false;
        }
        public void Stop() { playing = paused = false; position = 0f; }
        public void Pause() => paused = playing;
        public void UnPause() => paused = false;

        internal override void EngineTick()
        {
            // playOnAwake starts playback at the source's first engine tick, not on awake or
            // enable as in Unity.
            if (!ticked) { ticked = true; if (playOnAwake && !playing) Play(); }
            if (!isPlaying) return;
            if (clip == null || clip.length <= 0f) { Stop(); return; }
            position += Time.deltaTime * pitch;
            if (position >= 0f && position < clip.length) return;
            if (loop) position = (position % clip.length + clip.length) % clip.length;
            else Stop();
        }
    }
}
