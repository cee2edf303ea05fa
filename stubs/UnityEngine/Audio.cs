// Stand-in for Unity's audio: AudioClip (decoded PCM: WAV parsed here, OGG Vorbis through NVorbis,
// MP3 through NLayer), AudioSource (play state advanced each frame by the engine loop: time moves
// at the pitch, a clip stops at its end unless looping, one-shots run their length), the audio
// enums, and UnityEngine.Audio's AudioMixer/AudioMixerGroup. Nothing is heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();

        /// <summary>Stand-in constructor (Unity's mixers are assets): makes the mixer and its "Master" group.</summary>
        public AudioMixer(string mixerName)
        {
            name = mixerName;
            m_Groups.Add(new AudioMixerGroup(this, "Master", null));
        }

        /// <summary>The mixer's "Master" group.</summary>
        public AudioMixerGroup master => m_Groups[0];

        /// <summary>Stand-in helper: adds a group under parent (the Master group when null).</summary>
        public AudioMixerGroup AddGroup(string groupName, AudioMixerGroup parent = null)
        {
            var group = new AudioMixerGroup(this, groupName, parent ?? master);
            m_Groups.Add(group);
            return group;
        }

        /// <summary>Groups whose path ("Master/Child/Grandchild") contains subPath.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var found = new List<AudioMixerGroup>();
            foreach (AudioMixerGroup g in m_Groups)
            {
                if (string.IsNullOrEmpty(subPath) || g.Path.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add(g);
            }
            return found.ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        private readonly AudioMixer m_Mixer;
        internal readonly string Path;

        internal AudioMixerGroup(AudioMixer mixer, string groupName, AudioMixerGroup parent)
        {
            m_Mixer = mixer;
            name = groupName;
            Path = parent != null ? parent.Path + "/" + groupName : groupName;
        }
    }
}

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        ACC = 1,
        AIFF = 2,
        IT = 10,
        MOD = 12,
        MPEG = 13,
        OGGVORBIS = 14,
        S3M = 17,
        WAV = 20,
        XM = 21,
        XMA = 22,
        VAG = 23,
        AUDIOQUEUE = 24,
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public sealed class AudioClip : Object
    {
        private float[] m_Data;      // interleaved samples
        private int m_Channels;
        private int m_Frequency;

        private AudioClip()
        {
        }

        /// <summary>Sample frames per channel.</summary>
        public int samples => m_Channels > 0 ? m_Data.Length / m_Channels : 0;

        /// <summary>Length in seconds.</summary>
        public float length => m_Frequency > 0 ? (float)samples / m_Frequency : 0f;

        /// <summary>An empty (silent) clip, as AudioClip.Create without callbacks makes.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be positive.");
            if (frequency <= 0) throw new ArgumentException("Frequency must be positive.");
            if (lengthSamples <= 0) throw new ArgumentException("Length must be positive.");
            return FromSamples(name, new float[lengthSamples * channels], channels, frequency);
        }

        internal static AudioClip FromSamples(string name, float[] interleaved, int channels, int frequency)
        {
            return new AudioClip { name = name ?? "", m_Data = interleaved, m_Channels = channels, m_Frequency = frequency };
        }
    }

    /// <summary>Turns audio file bytes into PCM samples (float, interleaved).</summary>
    internal static class AudioDecoder
    {
        public static AudioClip Decode(byte[] bytes, AudioType type, string clipName, out string error)
        {
            error = null;
            try
            {
                if (type == AudioType.UNKNOWN) type = Sniff(bytes);
                float[] data;
                int channels, frequency;
                switch (type)
                {
                    case AudioType.WAV:
                        data = DecodeWav(bytes, out channels, out frequency);
                        break;
                    case AudioType.OGGVORBIS:
                        data = DecodeOgg(bytes, out channels, out frequency);
                        break;
                    case AudioType.MPEG:
                        data = DecodeMp3(bytes, out channels, out frequency);
                        break;
                    // Unity can also load AIFF and the tracker formats (IT, MOD, S3M, XM) on
                    // desktop, but this stub decodes only WAV, Ogg Vorbis and MP3. Any other type
                    // gives null with this message, and so do bytes whose signature Sniff cannot
                    // recognise.
                    default:
                        error = "Audio type " + type + " is not supported";
                        return null;
                }
                if (data == null || data.Length == 0 || channels <= 0 || frequency <= 0)
                {
                    error = "Error: Cannot create FMOD::Sound instance for clip \"" + clipName + "\" (no audio data decoded as " + type + ")";
                    return null;
                }
                return AudioClip.FromSamples(clipName, data, channels, frequency);
            }
            catch (Exception e)
            {
                error = "Error: Cannot create FMOD::Sound instance for clip \"" + clipName + "\" (" + e.Message + ")";
                return null;
            }
        }

        private static AudioType Sniff(byte[] b)
        {
            if (b.Length >= 12 && Ascii(b, 0, 4) == "RIFF" && Ascii(b, 8, 4) == "WAVE") return AudioType.WAV;
            if (b.Length >= 4 && Ascii(b, 0, 4) == "OggS") return AudioType.OGGVORBIS;
            if (LooksLikeMp3(b)) return AudioType.MPEG;
            return AudioType.UNKNOWN;
        }

        private static string Ascii(byte[] b, int at, int n) => Encoding.ASCII.GetString(b, at, n);

        private static float[] DecodeWav(byte[] b, out int channels, out int frequency)
        {
            channels = frequency = 0;
            if (b.Length < 12 || Ascii(b, 0, 4) != "RIFF" || Ascii(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, bits = 0, blockAlign = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Ascii(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body;   // truncated: take what is there
                if (id == "fmt ")
                {
                    if (size < 16) throw new InvalidDataException("fmt chunk too short");
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    frequency = BitConverter.ToInt32(b, body + 4);
                    blockAlign = BitConverter.ToUInt16(b, body + 12);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || bits <= 0) throw new InvalidDataException("data before fmt");
                    return WavSamples(b, body, size, format, bits, channels, blockAlign);
                }
                pos = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        private static float[] WavSamples(byte[] b, int at, int size, int format, int bits, int channels, int blockAlign)
        {
            int bytesPer = bits / 8;
            if (bytesPer <= 0 || blockAlign < bytesPer * channels) blockAlign = bytesPer * channels;
            int frames = size / blockAlign;
            var data = new float[frames * channels];
            int k = 0;
            for (int f = 0; f < frames; f++)
            {
                int p = at + f * blockAlign;
                for (int c = 0; c < channels; c++, p += bytesPer)
                {
                    float v;
                    if (format == 3 && bits == 32) v = BitConverter.ToSingle(b, p);
                    else if (format == 3 && bits == 64) v = (float)BitConverter.ToDouble(b, p);
                    else if (format != 1) throw new InvalidDataException("WAV format " + format + " is not PCM");
                    else if (bits == 8) v = (b[p] - 128) / 128f;
                    else if (bits == 16) v = BitConverter.ToInt16(b, p) / 32768f;
                    else if (bits == 24) v = ((b[p] | (b[p + 1] << 8) | ((sbyte)b[p + 2] << 16))) / 8388608f;
                    else if (bits == 32) v = BitConverter.ToInt32(b, p) / 2147483648f;
                    else throw new InvalidDataException(bits + "-bit WAV is not supported");
                    data[k++] = v;
                }
            }
            return data;
        }

        private static float[] DecodeOgg(byte[] bytes, out int channels, out int frequency)
        {
            using (var reader = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
            {
                channels = reader.Channels;
                frequency = reader.SampleRate;
                return ReadAll((buf, n) => reader.ReadSamples(buf, 0, n), channels);
            }
        }

        private static float[] DecodeMp3(byte[] bytes, out int channels, out int frequency)
        {
            if (!LooksLikeMp3(bytes)) throw new InvalidDataException("not an MPEG audio file");
            using (var mp3 = new NLayer.MpegFile(new MemoryStream(bytes)))
            {
                channels = mp3.Channels;
                frequency = mp3.SampleRate;
                return ReadAll((buf, n) => mp3.ReadSamples(buf, 0, n), channels);
            }
        }

        // An ID3v2 tag or an MPEG audio frame sync at the start.
        private static bool LooksLikeMp3(byte[] b)
        {
            if (b.Length >= 3 && Ascii(b, 0, 3) == "ID3") return true;
            return b.Length >= 4 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0 && (b[1] & 0x06) != 0;
        }

        private static float[] ReadAll(Func<float[], int, int> read, int channels)
        {
            var all = new List<float>();
            var buf = new float[4096 * Math.Max(1, channels)];
            int n;
            while ((n = read(buf, buf.Length)) > 0)
            {
                for (int i = 0; i < n; i++) all.Add(buf[i]);
            }
            int whole = channels > 0 ? all.Count - all.Count % channels : 0;
            if (whole != all.Count) all.RemoveRange(whole, all.Count - whole);
            return all.ToArray();
        }
    }

    public class AudioSource : Behaviour
    {
        private struct OneShot
        {
            public AudioClip Clip;
            public float Remaining;
            public float Volume;
        }

        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private AudioMixerGroup m_Output;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_SpatialBlend;
        [SerializeField] private AudioRolloffMode m_RolloffMode = AudioRolloffMode.Logarithmic;
        [SerializeField] private float m_MinDistance = 1f;
        [SerializeField] private float m_MaxDistance = 500f;
        [SerializeField] private float m_DopplerLevel = 1f;

        private bool m_Playing;
        private float m_Time;
        private readonly List<OneShot> m_OneShots = new List<OneShot>();

        private static readonly List<AudioSource> s_All = new List<AudioSource>();
        private static readonly List<AudioClip> s_Started = new List<AudioClip>();
        private static bool s_Hooked;

        public AudioSource()
        {
            lock (s_All)
            {
                s_All.Add(this);
                if (!s_Hooked)
                {
                    s_Hooked = true;
                    EngineLoop.BeforeUpdate += TickAll;
                }
            }
        }

        /// <summary>Stand-in record: clips started by Play/PlayOneShot, oldest first (the last 256).</summary>
        public static IReadOnlyList<AudioClip> StartedClips => s_Started;

        public AudioClip clip { get { return m_Clip; } set { m_Clip = value; } }
        public AudioMixerGroup outputAudioMixerGroup { get { return m_Output; } set { m_Output = value; } }
        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
        public float pitch { get { return m_Pitch; } set { m_Pitch = Mathf.Clamp(value, -3f, 3f); } }
        public bool loop { get { return m_Loop; } set { m_Loop = value; } }
        public bool playOnAwake { get { return m_PlayOnAwake; } set { m_PlayOnAwake = value; } }
        public float spatialBlend { get { return m_SpatialBlend; } set { m_SpatialBlend = Mathf.Clamp01(value); } }
        public AudioRolloffMode rolloffMode { get { return m_RolloffMode; } set { m_RolloffMode = value; } }
        public float minDistance { get { return m_MinDistance; } set { m_MinDistance = Mathf.Max(0f, value); } }
        public float maxDistance { get { return m_MaxDistance; } set { m_MaxDistance = Mathf.Max(m_MinDistance, value); } }
        public float dopplerLevel { get { return m_DopplerLevel; } set { m_DopplerLevel = Mathf.Clamp(value, 0f, 5f); } }

        /// <summary>True while the clip or any one-shot is playing.</summary>
        public bool isPlaying => m_Playing || m_OneShots.Count > 0;

        public void Play()
        {
            if (!CanPlay("Play")) return;
            if (m_Clip == null) return;
            if (m_Playing) m_Time = 0f;   // playing again restarts the clip
            m_Playing = true;
            Record(m_Clip);
        }

        public void Stop()
        {
            m_Playing = false;
            m_Time = 0f;
            m_OneShots.Clear();
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!CanPlay("PlayOneShot")) return;
            m_OneShots.Add(new OneShot { Clip = clip, Remaining = clip.length, Volume = volumeScale });
            Record(clip);
        }

        private bool CanPlay(string what)
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source (" + what + ")");
            return false;
        }

        private static void Record(AudioClip clip)
        {
            s_Started.Add(clip);
            if (s_Started.Count > 256) s_Started.RemoveAt(0);
        }

        // playOnAwake: the clip starts whenever the source becomes enabled on an active object;
        // disabling it (or its object) silences it, as in Unity.
        private void OnEnable()
        {
            if (m_PlayOnAwake && m_Clip != null) Play();
        }

        private void OnDisable()
        {
            m_Playing = false;
            m_Time = 0f;
            m_OneShots.Clear();
        }

        private static void TickAll()
        {
            AudioSource[] sources;
            lock (s_All)
            {
                s_All.RemoveAll(s => s == null);
                sources = s_All.ToArray();
            }
            float dt = Time.deltaTime;
            foreach (AudioSource s in sources)
            {
                if (s != null && s.isActiveAndEnabled) s.Advance(dt);
            }
        }

        private void Advance(float dt)
        {
            // Unity plays a clip backwards at a negative pitch. Here only the pitch's absolute
            // value is used, so time always moves forward: a pitch of -2 over a 0.5 s frame still
            // advances the clip and the one-shots by 1 s.
            float step = dt * Mathf.Abs(m_Pitch);
            if (m_Playing)
            {
                if (m_Clip == null)
                {
                    m_Playing = false;
                    m_Time = 0f;
                }
                else
                {
                    m_Time += step;
                    float len = m_Clip.length;
                    if (m_Time >= len)
                    {
                        if (m_Loop && len > 0f) m_Time %= len;
                        else
                        {
                            m_Playing = false;
                            m_Time = 0f;
                        }
                    }
                }
            }
            for (int i = m_OneShots.Count - 1; i >= 0; i--)
            {
                OneShot o = m_OneShots[i];
                o.Remaining -= step;
                if (o.Remaining <= 0f) m_OneShots.RemoveAt(i);
                else m_OneShots[i] = o;
            }
        }
    }
}
