// Stand-in for the Unity engine: AudioSource, AudioClip, AudioListener (the clips a source starts are recorded; no sound is output).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Only Logarithmic is defined here; Unity's enum also has Linear and Custom.
    /// </summary>
    public enum AudioRolloffMode { Logarithmic = 0 }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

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

        /// <summary>Writes interleaved samples starting at the given sample frame; wraps around the clip's end like the engine.</summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null || data.Length == 0) return false;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < values.Length && i < data.Length; i++) data[(start + i) % data.Length] = values[i];
            return true;
        }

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

    /// <summary>Plays nothing aloud. Every clip it starts (Play, or playOnAwake when enabled) is recorded in PlayedClips.</summary>
    public class AudioSource : AudioBehaviour
    {
        List<AudioClip> played = new List<AudioClip>();
        AudioSource listsOwner;
        /// <summary>Every clip this source started, oldest first; a copy made by Instantiate starts with its own list. Stand-in only, for tests.</summary>
        public List<AudioClip> PlayedClips { get { if (!ReferenceEquals(listsOwner, this)) { played = new List<AudioClip>(); listsOwner = this; } return played; } }

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        /// <summary>
        /// Each call appends the clip again, so a clip played twice is listed twice, and no playing
        /// state such as isPlaying is kept. Unity's Play restarts the one clip and reports it as
        /// playing.
        /// </summary>
        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (!(clip is null)) PlayedClips.Add(clip);
        }

        internal override void EngineOnEnable()
        {
            if (playOnAwake && !(clip is null)) Play();
        }
    }

    public sealed class AudioListener : AudioBehaviour { }
}
