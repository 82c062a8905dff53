// Stand-in for the Unity engine: AudioSource, AudioClip, AudioListener, AudioSettings (playback is timed and recorded; no sound is output).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool ambisonic => false;

        AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name ?? ""; samples = Math.Max(0, lengthSamples); this.channels = Math.Max(1, channels); this.frequency = Math.Max(1, frequency);
            data = new float[samples * this.channels];
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip(name, lengthSamples, channels, frequency);
        }
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var clip = Create(name, lengthSamples, channels, frequency, stream);
            pcmreadercallback?.Invoke(clip.data);
            return clip;
        }

        /// <summary>Writes interleaved samples starting at the given sample frame; wraps around the clip's end like the engine.</summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null || data.Length == 0) return false;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < values.Length && i < data.Length; i++) data[(start + i) % data.Length] = values[i];
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null || data.Length == 0) return false;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < values.Length; i++) values[i] = data[(start + i) % data.Length];
            return true;
        }
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;

        /// <summary>For Resources: a .wav file (PCM 8/16/24/32-bit or float) is decoded; other formats give a silent one-second clip.</summary>
        internal static AudioClip FromFile(string path)
        {
            string clipName = Path.GetFileNameWithoutExtension(path);
            try
            {
                byte[] b = File.ReadAllBytes(path);
                if (b.Length > 44 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F')
                {
                    int pos = 12, format = 1, ch = 1, rate = 44100, bits = 16;
                    while (pos + 8 <= b.Length)
                    {
                        string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                        int size = BitConverter.ToInt32(b, pos + 4);
                        if (id == "fmt ") { format = BitConverter.ToInt16(b, pos + 8); ch = BitConverter.ToInt16(b, pos + 10); rate = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 22); }
                        else if (id == "data")
                        {
                            size = Math.Min(size, b.Length - pos - 8);
                            int bytes = bits / 8, count = size / bytes;
                            var clip = new AudioClip(clipName, Math.Max(1, count / ch), ch, rate);
                            for (int i = 0; i < count && i < clip.data.Length; i++)
                            {
                                int o = pos + 8 + i * bytes;
                                clip.data[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, o)
                                    : bits == 8 ? (b[o] - 128) / 128f
                                    : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                                    : bits == 24 ? ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f
                                    : BitConverter.ToInt32(b, o) / 2147483648f;
                            }
                            return clip;
                        }
                        pos += 8 + size + (size & 1);
                    }
                }
            }
            catch (Exception) { }
            return new AudioClip(clipName, 44100, 1, 44100);
        }
    }

    public class AudioBehaviour : Behaviour { }

    /// <summary>
    /// Plays nothing aloud. After Play the source reports isPlaying until the clip's length (divided by
    /// pitch) has passed in scaled game time, unless it loops; PlayOneShot keeps it busy the same way.
    /// Every clip started (Play, PlayDelayed, PlayOneShot, PlayClipAtPoint) is recorded in PlayedClips.
    /// </summary>
    public class AudioSource : AudioBehaviour
    {
        List<AudioClip> played = new List<AudioClip>();
        List<float> shots = new List<float>();
        AudioSource listsOwner;
        void OwnLists() { if (!ReferenceEquals(listsOwner, this)) { played = new List<AudioClip>(); shots = new List<float>(); listsOwner = this; } }
        /// <summary>Every clip this source started (Play, PlayDelayed, PlayOneShot), oldest first. Stand-in only, for tests.</summary>
        public List<AudioClip> PlayedClips { get { OwnLists(); return played; } }
        List<float> oneShots { get { OwnLists(); return shots; } }
        bool playing, paused;
        float delay, position;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool spatialize { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => (playing && !paused && delay <= 0f) || oneShots.Count > 0;
        public float time
        {
            get => position;
            set => position = clip is null ? 0f : Mathf.Clamp(value, 0f, clip.length);
        }
        public int timeSamples
        {
            get => clip is null ? 0 : (int)(position * clip.frequency);
            set => time = clip is null ? 0f : value / (float)clip.frequency;
        }

        bool CanPlay()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }
        public void Play() => PlayDelayed(0f);
        public void Play(ulong delay) => PlayDelayed(delay / 44100f);
        public void PlayDelayed(float delay)
        {
            if (!CanPlay() || clip is null) return;
            playing = true; paused = false; position = 0f; this.delay = Mathf.Max(0f, delay);
            PlayedClips.Add(clip);
        }
        public void PlayScheduled(double time) => PlayDelayed((float)Math.Max(0, time - AudioSettings.dspTime));
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip is null) { Debug.LogError("PlayOneShot was called with a null AudioClip."); return; }
            if (!CanPlay()) return;
            PlayedClips.Add(clip);
            oneShots.Add(clip.length / Mathf.Max(.01f, Mathf.Abs(pitch)));
        }
        public void Stop() { playing = false; paused = false; position = 0f; delay = 0f; oneShots.Clear(); }
        public void Stop(bool stopOneShots) { playing = false; paused = false; position = 0f; delay = 0f; if (stopOneShots) oneShots.Clear(); }
        public void Pause() { if (playing) paused = true; }
        public void UnPause() => paused = false;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip is null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip; source.spatialBlend = 1f; source.volume = volume; source.Play();
            Object.Destroy(go, clip.length * (Time.timeScale < .01f ? .01f : Time.timeScale));
        }

        internal override void EngineOnEnable()
        {
            if (playOnAwake && !(clip is null) && !playing) Play();
        }
        internal override void EngineOnDisable() => Stop();

        internal override void EngineUpdate()
        {
            float dt = Time.deltaTime;
            if (AudioListener.pause && !ignoreListenerPause) return;
            float rate = Mathf.Abs(pitch);
            for (int i = oneShots.Count - 1; i >= 0; i--)
                if ((oneShots[i] -= dt) <= 0f) oneShots.RemoveAt(i);
            if (!playing || paused) return;
            if (delay > 0f) { delay -= dt; if (delay > 0f) return; dt = -delay; delay = 0f; }
            if (clip is null) { playing = false; return; }
            position += dt * rate;
            float len = clip.length;
            if (position >= len)
            {
                if (loop && len > 0f) position %= len;
                else { playing = false; position = 0f; }
            }
        }
    }

    public sealed class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public static void GetOutputData(float[] samples, int channel) { if (samples != null) Array.Clear(samples, 0, samples.Length); }
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) { if (samples != null) Array.Clear(samples, 0, samples.Length); }
    }
    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public sealed class AudioSettings
    {
        public static int outputSampleRate => 48000;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
        public static double dspTime => (double)Time.realtimeSinceStartup;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = 1024; numBuffers = 4; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
        public bool ClearFloat(string name) => values.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Array.Empty<AudioMixerGroup>();
    }
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
