// Stand-in for Unity's VideoPlayer (UnityEngine.Video): plays a url without decoding a frame; the length is read from the
// mp4's `mvhd` box, `time` runs in the frame loop and loopPointReached fires at the end.
using System;
using System.Buffers.Binary;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler prepareCompleted, started, loopPointReached;
        public event ErrorEventHandler errorReceived;

        string address;
        bool playing, announce, ticked;
        float directVolume = 1f;
        bool directMute;

        public VideoSource source = VideoSource.VideoClip;
        public VideoRenderMode renderMode = VideoRenderMode.CameraFarPlane;
        public VideoAudioOutputMode audioOutputMode = VideoAudioOutputMode.Direct;
        public RenderTexture targetTexture;
        public bool isLooping, playOnAwake = true;
        public float playbackSpeed = 1f;
        public double time;

        public string url { get => address; set { if (value != address) { Stop(); address = value; } } }
        public bool isPrepared { get; private set; }
        public bool isPaused { get; private set; }
        public bool isPlaying => playing && !isPaused;
        public double length { get; private set; }

        /// <summary>
        /// The track argument is ignored here, so one volume and one mute flag serve every track,
        /// unlike Unity, which keeps them per track.
        /// </summary>
        public void SetDirectAudioVolume(ushort track, float volume) => directVolume = Mathf.Clamp01(volume);
        public float GetDirectAudioVolume(ushort track) => directVolume;
        public void SetDirectAudioMute(ushort track, bool mute) => directMute = mute;
        public bool GetDirectAudioMute(ushort track) => directMute;

        /// <summary>
        /// The length is read at once, and isPrepared is already true when this returns, while
        /// prepareCompleted waits for the next EngineTick; in Unity, preparation finishes later.
        /// </summary>
        public void Prepare()
        {
            if (isPrepared) return;
            try { length = ReadLength(address); }
            catch (Exception e) { errorReceived?.Invoke(this, $"Can't play movie [{address}]: {e.Message}"); return; }
            isPrepared = announce = true;
        }

        public void Play()
        {
            Prepare();
            if (!isPrepared) return;
            if (!playing) started?.Invoke(this);
            playing = true; isPaused = false;
        }
        public void Pause() { if (playing) isPaused = true; }
        public void Stop() { playing = isPaused = isPrepared = false; time = 0; }

        internal override void EngineTick()
        {
            if (!ticked) { ticked = true; if (playOnAwake && !string.IsNullOrEmpty(address) && !playing) Play(); }
            if (announce) { announce = false; prepareCompleted?.Invoke(this); }
            if (!isPlaying) return;
            time += Time.deltaTime * playbackSpeed;
            if (time < length) return;
            if (isLooping) time = length > 0 ? time % length : 0;
            else { playing = false; time = length; }
            loopPointReached?.Invoke(this);
        }

        // Duration / timescale of the movie header box (moov/mvhd), version 0 or 1.
        static double ReadLength(string url)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentException("no url set");
            using var f = File.OpenRead(url.StartsWith("file://") ? new Uri(url).LocalPath : url);
            var head = new byte[16];
            for (long at = 0, end = f.Length; at + 8 <= end; )
            {
                f.Position = at;
                f.ReadExactly(head, 0, 8);
                long size = BinaryPrimitives.ReadUInt32BigEndian(head), body = 8;
                string type = System.Text.Encoding.ASCII.GetString(head, 4, 4);
                if (size == 1) { f.ReadExactly(head, 0, 8); size = (long)BinaryPrimitives.ReadUInt64BigEndian(head); body = 16; }
                else if (size == 0) size = end - at;
                if (size < body) break;
                if (type == "moov") { end = at + size; at += body; continue; }
                if (type == "mvhd")
                {
                    var box = new byte[32];
                    f.ReadExactly(box, 0, 32);
                    bool v1 = box[0] == 1;
                    uint scale = BinaryPrimitives.ReadUInt32BigEndian(box.AsSpan(v1 ? 20 : 12));
                    ulong duration = v1 ? BinaryPrimitives.ReadUInt64BigEndian(box.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(box.AsSpan(16));
                    if (scale == 0) break;
                    return (double)duration / scale;
                }
                at += size;
            }
            throw new InvalidDataException("no moov/mvhd box");
        }
    }
}
