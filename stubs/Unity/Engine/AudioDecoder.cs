// Stand-in for the engine's audio decoding behind DownloadHandlerAudioClip: WAV files are decoded
// to samples; for Ogg Vorbis and MPEG files the stream headers give the channels, rate and length
// of the clip, whose samples stay silent (nothing here plays sound).
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    internal static class AudioDecoder
    {
        internal static AudioClip Decode(byte[] data, AudioType type, string name)
        {
            if (data == null || data.Length < 12) return null;
            try
            {
                if (type == AudioType.WAV || Tag(data, 0) == "RIFF") return Wav(data, name);
                if (type == AudioType.OGGVORBIS || Tag(data, 0) == "OggS") return Ogg(data, name);
                if (type == AudioType.MPEG) return Mpeg(data, name);
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Debug.LogWarning("Audio decode of '" + name + "' failed: " + e.Message);
            }
            return null;
        }

        private static string Tag(byte[] d, int at) => at + 4 <= d.Length ? Encoding.ASCII.GetString(d, at, 4) : "";

        private static AudioClip Wav(byte[] d, string name)
        {
            if (Tag(d, 0) != "RIFF" || Tag(d, 8) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= d.Length)
            {
                string id = Tag(d, pos);
                int size = BitConverter.ToInt32(d, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    if (format == 0xFFFE && size >= 40) format = BitConverter.ToUInt16(d, body + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || bits <= 0) return null;
                    int bytes = Math.Min(size < 0 ? int.MaxValue : size, d.Length - body);
                    int width = bits / 8;
                    int frames = bytes / (width * channels);
                    if (frames <= 0) return null;
                    var samples = new float[frames * channels];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        int o = body + i * width;
                        samples[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(d, o)
                                   : format == 3 && bits == 64 ? (float)BitConverter.ToDouble(d, o)
                                   : bits == 8 ? (d[o] - 128) / 128f
                                   : bits == 16 ? BitConverter.ToInt16(d, o) / 32768f
                                   : bits == 24 ? ((d[o] | d[o + 1] << 8 | (sbyte)d[o + 2] << 16) / 8388608f)
                                   : bits == 32 ? BitConverter.ToInt32(d, o) / 2147483648f
                                   : 0f;
                    }
                    var clip = AudioClip.Create(name, frames, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            return null;
        }

        // Ogg: the Vorbis identification header gives channels and rate, the last page's granule
        // position the number of sample frames.
        private static AudioClip Ogg(byte[] d, string name)
        {
            int channels = 0, rate = 0;
            long granule = -1;
            int pos = 0;
            while (pos + 27 <= d.Length && Tag(d, pos) == "OggS")
            {
                long g = BitConverter.ToInt64(d, pos + 6);
                int segments = d[pos + 26];
                int body = pos + 27 + segments, len = 0;
                for (int i = 0; i < segments; i++) len += d[pos + 27 + i];
                if (channels == 0 && body + 16 <= d.Length && d[body] == 1 && Encoding.ASCII.GetString(d, body + 1, 6) == "vorbis")
                {
                    channels = d[body + 11];
                    rate = BitConverter.ToInt32(d, body + 12);
                }
                if (g > 0) granule = g;
                pos = body + len;
            }
            if (channels <= 0 || rate <= 0 || granule <= 0) return null;
            return AudioClip.Create(name, (int)Math.Min(int.MaxValue, granule), channels, rate, false);
        }

        private static readonly int[][] s_Bitrates =
        {
            new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },  // MPEG-1 layer III
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },     // MPEG-2/2.5 layer III
        };

        private static readonly int[] s_Rates = { 44100, 48000, 32000 };

        // MPEG layer III: walks the frame headers and counts the samples of each frame.
        private static AudioClip Mpeg(byte[] d, string name)
        {
            int pos = 0;
            if (Tag(d, 0).StartsWith("ID3", StringComparison.Ordinal) && d.Length > 10)
                pos = 10 + (d[6] << 21 | d[7] << 14 | d[8] << 7 | d[9]);
            long frames = 0;
            int rate = 0, channels = 0;
            while (pos + 4 <= d.Length)
            {
                if (d[pos] != 0xFF || (d[pos + 1] & 0xE0) != 0xE0) { pos++; continue; }
                int version = (d[pos + 1] >> 3) & 3;        // 3 = MPEG-1, 2 = MPEG-2, 0 = MPEG-2.5
                int layer = (d[pos + 1] >> 1) & 3;          // 1 = layer III
                int bitrateIndex = d[pos + 2] >> 4, rateIndex = (d[pos + 2] >> 2) & 3, padding = (d[pos + 2] >> 1) & 1;
                if (version == 1 || layer != 1 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3) { pos++; continue; }
                int sampleRate = s_Rates[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
                int kbps = s_Bitrates[version == 3 ? 0 : 1][bitrateIndex];
                int perFrame = version == 3 ? 1152 : 576;
                int size = perFrame / 8 * kbps * 1000 / sampleRate + padding;
                if (size <= 4) { pos++; continue; }
                rate = sampleRate;
                channels = (d[pos + 3] >> 6) == 3 ? 1 : 2;
                frames += perFrame;
                pos += size;
            }
            if (frames <= 0 || rate <= 0) return null;
            return AudioClip.Create(name, (int)Math.Min(int.MaxValue, frames), channels, rate, false);
        }
    }
}
