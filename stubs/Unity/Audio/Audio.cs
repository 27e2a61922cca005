// Stand-in for Unity's audio: clips hold their samples, a source plays a clip for the clip's length of frames, the
// microphone records silence (no device here) into a clip as time passes. Nothing is heard.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };

        // The older overload with a 3D flag, which clips no longer carry.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream);

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = start + i < m_Data.Length ? m_Data[start + i] : 0f;
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < m_Data.Length; i++) m_Data[start + i] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        [SerializeField] float m_Volume = 1f;
        [SerializeField] bool m_PlayOnAwake = true;

        float m_StartedAt = -1f;
        bool m_Paused;
        float m_PausedAt;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float pitch { get; set; } = 1f;

        // Seconds into the clip.
        public float time
        {
            get
            {
                if (m_StartedAt < 0f || m_Clip == null) return 0f;
                float t = (m_Paused ? m_PausedAt : Time.time) - m_StartedAt;
                return loop && m_Clip.length > 0f ? t % m_Clip.length : Mathf.Min(t, m_Clip.length);
            }
        }

        public bool isPlaying => m_StartedAt >= 0f && !m_Paused && m_Clip != null && (loop || Time.time - m_StartedAt < m_Clip.length);

        public void Play()
        {
            m_StartedAt = Time.time;
            m_Paused = false;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (m_Clip == null) m_Clip = clip;
            Play();
        }

        public void Pause()
        {
            if (!isPlaying) return;
            m_Paused = true;
            m_PausedAt = Time.time;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_StartedAt += Time.time - m_PausedAt;
            m_Paused = false;
        }

        public void Stop()
        {
            m_StartedAt = -1f;
            m_Paused = false;
        }
    }

    public static class Microphone
    {
        static AudioClip s_Clip;
        static float s_StartedAt;
        static bool s_Loop;

        public static string[] devices => new[] { "Default" };

        // Starts recording into a new clip of lengthSec seconds.
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            s_Clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            s_StartedAt = Time.time;
            s_Loop = loop;
            return s_Clip;
        }

        public static bool IsRecording(string deviceName) => s_Clip != null && (s_Loop || GetPosition(deviceName) < s_Clip.samples);

        // The sample the recording has reached.
        public static int GetPosition(string deviceName)
        {
            if (s_Clip == null) return 0;
            int position = (int)((Time.time - s_StartedAt) * s_Clip.frequency);
            return s_Loop ? position % Math.Max(1, s_Clip.samples) : Math.Min(position, s_Clip.samples);
        }

        public static void End(string deviceName) => s_Clip = null;
    }
}
