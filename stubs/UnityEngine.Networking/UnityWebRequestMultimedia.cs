// Stand-in for Unity's UnityWebRequestMultimedia and DownloadHandlerAudioClip: the clip's length comes from the
// downloaded data (see AudioClip.Measure); no samples are decoded for playback.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string name;
        readonly AudioType type;
        (int samples, int channels, int rate)? measured;
        AudioClip clip;

        public DownloadHandlerAudioClip(string uri, AudioType audioType) { name = Path.GetFileNameWithoutExtension(uri); type = audioType; }

        internal override string Receive(byte[] bytes)
        {
            base.Receive(bytes);
            try { measured = AudioClip.Measure(bytes, type); return null; }
            catch (Exception e) { return "Audio data can't be read: " + e.Message; }
        }

        public AudioClip audioClip
        {
            get
            {
                if (clip != null || data == null) return clip;
                var (n, ch, rate) = measured ?? (0, 0, 0);
                clip = AudioClip.Create(name, n, ch, rate, false);
                if (measured == null) clip.loadState = AudioDataLoadState.Failed;
                return clip;
            }
        }

        /// <summary>
        /// A request whose handler is not a DownloadHandlerAudioClip gives null here, while Unity's
        /// GetContent throws.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }
}
