// Stand-in for Unity's audio API (AudioSource, AudioClip, AudioListener, AudioSettings): only the members the game
// calls. Nothing is heard: once a frame AudioSource.RenderAll fills each playing source's buffer from its clip and
// hands it to the OnAudioFilterRead methods on its GameObject, as Unity's audio thread does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public class AudioClip : Object
    {
        float[] m_Data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        /// <summary>Writes interleaved samples from offsetSamples (in sample frames), wrapping past the end as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0 || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }

        internal float Sample(int frame, int channel) => m_Data[frame * channels + channel % channels];
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public class AudioSource : Behaviour
    {
        static readonly List<AudioSource> s_Sources = new List<AudioSource>();
        static readonly Dictionary<Type, MethodInfo> s_Filters = new Dictionary<Type, MethodInfo>();

        AudioClip m_Clip;
        bool m_Playing, m_Paused;
        double m_Position; // in clip sample frames

        public AudioSource() { Register(); }

        public AudioClip clip { get => m_Clip; set { if (value != m_Clip) { m_Clip = value; m_Position = 0; } } }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public bool ignoreListenerVolume { get; set; }

        /// <summary>False while paused, and while AudioListener.pause holds it, as in Unity.</summary>
        public bool isPlaying => m_Playing && !m_Paused && !AudioListener.pause;

        public void Play() { Register(); m_Playing = true; m_Paused = false; m_Position = 0; }
        public void Stop() { m_Playing = false; m_Paused = false; m_Position = 0; }
        public void Pause() { if (m_Playing) m_Paused = true; }
        public void UnPause() { m_Paused = false; }

        // playOnAwake: a source with a clip starts when it becomes enabled; disabling stops it.
        void OnEnable()
        {
            Register();
            if (playOnAwake && m_Clip != null) Play();
        }
        void OnDisable() => Stop();

        void Register() { if (!s_Sources.Contains(this)) s_Sources.Add(this); }

        /// <summary>
        /// One frame of audio: each playing, active and enabled source fills round(outputSampleRate·dt) stereo frames
        /// from its clip (looping or stopping at the end; zeros without a clip), then each enabled MonoBehaviour on its
        /// GameObject that declares OnAudioFilterRead(float[], int) gets the buffer. Called by EngineLoop after LateUpdate.
        /// </summary>
        internal static void RenderAll(float unscaledDeltaTime)
        {
            s_Sources.RemoveAll(s => s == null);
            int frames = (int)Math.Round(AudioSettings.outputSampleRate * (double)unscaledDeltaTime);
            if (frames <= 0) return;
            const int channels = 2;
            foreach (var source in s_Sources.ToArray())
            {
                if (source == null || !source.m_Playing || source.m_Paused || AudioListener.pause || !source.isActiveAndEnabled) continue;
                var data = new float[frames * channels];
                source.Fill(data, frames, channels);
                foreach (var behaviour in source.GetComponents<MonoBehaviour>())
                {
                    if (behaviour == null || !behaviour.isActiveAndEnabled) continue;
                    var filter = FindFilter(behaviour.GetType());
                    if (filter == null) continue;
                    try { filter.Invoke(behaviour, new object[] { data, channels }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
            }
        }

        void Fill(float[] data, int frames, int channels)
        {
            var clip = m_Clip;
            if (clip == null || clip.samples == 0) return;
            double step = clip.frequency / (double)AudioSettings.outputSampleRate;
            for (int f = 0; f < frames; f++)
            {
                if (m_Position >= clip.samples)
                {
                    if (!loop) { m_Playing = false; m_Position = 0; return; }
                    m_Position %= clip.samples;
                }
                int frame = (int)m_Position;
                for (int c = 0; c < channels; c++) data[f * channels + c] = clip.Sample(frame, c);
                m_Position += step;
            }
            if (m_Position >= clip.samples && !loop) { m_Playing = false; m_Position = 0; }
        }

        static MethodInfo FindFilter(Type type)
        {
            lock (s_Filters)
            {
                if (s_Filters.TryGetValue(type, out var found)) return found;
                MethodInfo method = null;
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(float[]), typeof(int) }, null);
                s_Filters[type] = method;
                return method;
            }
        }
    }
}
