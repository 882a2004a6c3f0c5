// Stand-in for the engine's audio: clips hold their samples, sources keep their settings and a
// play clock (a non-looping source stops when its clip has run out), listeners and mixers hold
// values. Nothing is sent to a sound device.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }

    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public static class AudioSettings
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static AudioConfiguration s_Config = new AudioConfiguration
        {
            speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512,
        };

        public static double dspTime => s_Clock.Elapsed.TotalSeconds;
        public static int outputSampleRate => s_Config.sampleRate;
        public static AudioSpeakerMode speakerMode => s_Config.speakerMode;
        public static AudioConfiguration GetConfiguration() => s_Config;

        public static bool Reset(AudioConfiguration config)
        {
            s_Config = config;
            return true;
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] m_Data;
        private int m_Samples, m_Channels, m_Frequency;

        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        private AudioClip() { }

        internal override Object CloneAsset()
        {
            var copy = (AudioClip)base.CloneAsset();
            copy.m_Data = (float[])m_Data?.Clone();
            return copy;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
                                       PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };
            clip.m_Data = new float[(long)lengthSamples * channels];
            // stream and the position callback are ignored here, and the reader runs once over the
            // whole buffer; Unity calls the reader in chunks, and keeps calling it while a
            // streamed clip plays.
            if (pcmreadercallback != null) pcmreadercallback(clip.m_Data);
            return clip;
        }

        public float length => m_Frequency > 0 ? m_Samples / (float)m_Frequency : 0f;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public bool isReadyToPlay => true;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool ambisonic => false;

        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data == null) return false;
            long start = (long)offsetSamples * m_Channels;
            for (long i = 0; i < data.Length; i++)
            {
                long j = start + i;
                data[i] = m_Data.Length == 0 ? 0f : m_Data[j % m_Data.Length];
            }
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data == null || m_Data.Length == 0) return false;
            long start = (long)offsetSamples * m_Channels;
            for (long i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private double m_StartDsp = -1;   // dspTime at sample 0 of the current pass; -1 when stopped
        private double m_PausedAt = -1;   // play position (seconds) while paused
        private AudioClip m_Clip;

        public AudioClip clip
        {
            get => m_Clip;
            set { m_Clip = value; }
        }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }

        /// <summary>No voice limit applies here, so a playing source is never virtual.</summary>
        public bool isVirtual => false;

        public bool isPlaying
        {
            get
            {
                if (m_StartDsp < 0 || m_PausedAt >= 0 || m_Clip == null) return false;
                if (loop) return true;
                return Elapsed() < m_Clip.length;
            }
        }

        public float time
        {
            get
            {
                if (m_Clip == null || m_StartDsp < 0) return 0f;
                double t = m_PausedAt >= 0 ? m_PausedAt : Elapsed();
                float len = m_Clip.length;
                if (len <= 0f) return 0f;
                if (loop) t %= len;
                return (float)Math.Min(t, len);
            }
            set
            {
                double t = Math.Max(0f, value);
                if (m_PausedAt >= 0) m_PausedAt = t;
                else if (m_StartDsp >= 0) m_StartDsp = AudioSettings.dspTime - t / Math.Max(1e-6, Math.Abs(pitch));
                else m_PausedAt = -1;
            }
        }

        public int timeSamples
        {
            get => m_Clip == null ? 0 : (int)(time * m_Clip.frequency);
            set { if (m_Clip != null) time = value / (float)m_Clip.frequency; }
        }

        private double Elapsed() => (AudioSettings.dspTime - m_StartDsp) * Math.Abs(pitch);

        public void Play()
        {
            m_StartDsp = AudioSettings.dspTime;
            m_PausedAt = -1;
        }

        /// <summary>
        /// The delay is ignored and play starts at once; Unity delays the start by that many
        /// samples.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { Play(); m_StartDsp += delay; }
        public void PlayScheduled(double time) { Play(); m_StartDsp = Math.Max(m_StartDsp, time); }
        public void SetScheduledStartTime(double time) => m_StartDsp = time;
        /// <summary>
        /// Does nothing here; Unity stops the source at the given DSP time.
        /// </summary>
        public void SetScheduledEndTime(double time) { }

        /// <summary>
        /// Plays nothing and leaves the play clock untouched; Unity plays the clip once alongside
        /// whatever the source is playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        public void Stop()
        {
            m_StartDsp = -1;
            m_PausedAt = -1;
        }

        public void Stop(bool stopOneShots) => Stop();

        public void Pause()
        {
            if (m_StartDsp >= 0 && m_PausedAt < 0) m_PausedAt = Elapsed();
        }

        public void UnPause()
        {
            if (m_PausedAt < 0) return;
            m_StartDsp = AudioSettings.dspTime - m_PausedAt / Math.Max(1e-6, Math.Abs(pitch));
            m_PausedAt = -1;
        }

        /// <summary>
        /// Always gives silence; Unity fills the array with the source's current output samples or
        /// spectrum.
        /// </summary>
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        /// <summary>Makes a temporary "One shot audio" object at the point that plays the clip.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Object.Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }

        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public sealed class AudioReverbZone : Behaviour
    {
        public float minDistance { get; set; } = 10f;
        public float maxDistance { get; set; } = 15f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_Values = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();

        public AudioMixer() { }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioMixerUpdateMode updateMode { get; set; }

        /// <summary>Exposed parameters; a name not yet set reads as not exposed.</summary>
        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Any non-empty name is accepted; Unity returns false for a name that is not an
            // exposed parameter.
            m_Values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => m_Values.TryGetValue(name ?? "", out value);

        public bool ClearFloat(string name) => m_Values.Remove(name ?? "");

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var found = new List<AudioMixerGroup>();
            foreach (var g in m_Groups)
                if (string.IsNullOrEmpty(subPath) || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0) found.Add(g);
            return found.ToArray();
        }

        /// <summary>
        /// Always null; Unity returns the mixer's snapshot with that name.
        /// </summary>
        public AudioMixerSnapshot FindSnapshot(string name) => null;

        /// <summary>Adds a group of this mixer (for whoever builds a mixer for a scene).</summary>
        internal AudioMixerGroup AddGroup(string groupName)
        {
            var g = new AudioMixerGroup(this) { name = groupName };
            m_Groups.Add(g);
            return g;
        }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
        internal AudioMixerGroup(AudioMixer mixer) { audioMixer = mixer; }
        public AudioMixer audioMixer { get; private set; }
    }

    public class AudioMixerSnapshot : Object
    {
        public AudioMixer audioMixer { get; internal set; }
        public void TransitionTo(float timeToReach) { }
    }

    public enum AudioMixerUpdateMode { Normal = 0, UnscaledTime = 1 }
}
