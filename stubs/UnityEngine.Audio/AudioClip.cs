// Stand-in for Unity's AudioClip and AudioType: a clip holds the length the audio data gives
// (MPEG frames read with NLayer, WAV from its RIFF header); no samples are kept.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, WAV = 20 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// Create only records the sizes it is given: it keeps no sample buffer and does not check
        /// them, while Unity's AudioClip.Create rejects a zero or negative sample count, channel
        /// count or frequency.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        // Reads (samples, channels, frequency) from encoded audio; throws on data it can't read.
        internal static (int, int, int) Measure(byte[] data, AudioType type)
        {
            if (type == AudioType.WAV || type == AudioType.UNKNOWN && data.Length > 12 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF")
            {
                int ch = 0, rate = 0, align = 0;
                for (int p = 12; p + 8 <= data.Length; )
                {
                    string id = Encoding.ASCII.GetString(data, p, 4);
                    int size = BitConverter.ToInt32(data, p + 4);
                    if (id == "fmt ") { ch = BitConverter.ToInt16(data, p + 10); rate = BitConverter.ToInt32(data, p + 12); align = BitConverter.ToInt16(data, p + 20); }
                    if (id == "data" && align > 0) return ((int)(Math.Min(size, data.Length - p - 8) / align), ch, rate);
                    p += 8 + size + (size & 1);
                }
                throw new InvalidDataException("WAV without fmt/data chunk");
            }
            using var mp3 = new NLayer.MpegFile(new MemoryStream(data));
            if (mp3.SampleRate <= 0 || mp3.Duration <= TimeSpan.Zero) throw new InvalidDataException("no MPEG frames");
            return ((int)Math.Round(mp3.Duration.TotalSeconds * mp3.SampleRate), mp3.Channels, mp3.SampleRate);
        }
    }
}
