using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Audio;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Synthesizes a splash: a swept band of pink noise for the impact, low-passed brown noise for the thump,
    /// and a band of white noise for a continuous spray level.
    /// </summary>
    public class SplashSynth
    {
        public float spray;

        const int k_Block = 32;

        readonly float m_Rate;
        readonly float m_Dt;

        // Shared with the audio thread: a handshake between the hit and the next block being rendered.
        volatile float m_PendingHit;

        float m_Impact, m_Sweep, m_Thump, m_Spray;
        int m_Counter;

        readonly PinkNoise m_Pink = new PinkNoise(9137);
        readonly BrownNoise m_Brown = new BrownNoise(4421);
        readonly Noise m_Noise = new Noise(77123);

        readonly Svf m_HitBand = new Svf();
        readonly Svf m_ThumpLow = new Svf();
        readonly Svf m_SprayBand = new Svf();

        public SplashSynth(int sampleRate)
        {
            m_Rate = sampleRate;
            m_Dt = 1f / sampleRate;
            m_ThumpLow.Set(160f, 0.8f, m_Rate);
            m_SprayBand.Set(3200f, 0.6f, m_Rate);
        }

        public void Hit(float strength)
        {
            // Hits arriving between blocks collapse to the strongest one.
            if (strength > m_PendingHit)
                m_PendingHit = strength;
        }

        public void Render(float[] output, int count)
        {
            // Taken and cleared in one step, so a hit that arrives in between is not wiped out.
            var hit = Interlocked.Exchange(ref m_PendingHit, 0f);

            if (hit > 0f)
            {
                // Consumed once per block, so a hit starts at the next block boundary rather than
                // mid-block.
                m_Impact = Mathf.Max(m_Impact, hit);
                m_Sweep = 1f;
                m_Thump = Mathf.Max(m_Thump, hit);
            }

            // Per-sample decay factors for the given time constants, computed once per block.
            var impactDecay = Mathf.Exp(-m_Dt / 0.32f);
            var sweepDecay = Mathf.Exp(-m_Dt / 0.22f);
            var thumpDecay = Mathf.Exp(-m_Dt / 0.09f);
            var sprayRate = 1f - Mathf.Exp(-m_Dt / 0.12f);
            // Caps spray at 1.5 so a large value can't drive the spray band without bound.
            var target = Mathf.Clamp(spray, 0f, 1.5f);

            for (var i = 0; i < count; i++)
            {
                // Refilters at block rate rather than per sample, which is cheaper and inaudible.
                if (m_Counter-- <= 0)
                {
                    m_Counter = k_Block;
                    // The squared sweep drops the centre fast. At sweep 1 it is 3650 Hz, and at
                    // 0.5 it is 1250 Hz, settling toward 450 Hz.
                    m_HitBand.Set(450f + 3200f * m_Sweep * m_Sweep, 0.9f, m_Rate);
                }

                m_Impact *= impactDecay;
                m_Sweep *= sweepDecay;
                m_Thump *= thumpDecay;

                m_Spray += (target - m_Spray) * sprayRate;

                var sample = m_HitBand.Band(m_Pink.Next()) * m_Impact * 0.65f;
                sample += m_ThumpLow.Low(m_Brown.Next()) * m_Thump * 1.8f;
                sample += m_SprayBand.Band(m_Noise.White()) * m_Spray * 0.12f;

                // output must hold at least count samples.
                output[i] = sample;
            }
        }
    }

    /// <summary>
    /// One voice: an AudioSource on a looping clip, with OnAudioFilterRead producing the sound and the level
    /// measured from what was just rendered.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class SynthVoice : MonoBehaviour
    {
        public float Rms { get; private set; }

        /// <summary>
        /// The largest block, in frames, that this voice will render. Larger blocks are silenced.
        /// </summary>
        readonly float[] m_Mono = new float[8192];

        Action<float[], int> m_Render;

        static AudioClip s_Ones;

        /// <summary>
        /// Wakes the voice and wires it to render. The clip is all ones, so multiplying it by the rendered
        /// signal in OnAudioFilterRead yields the signal itself on every channel.
        /// </summary>
        public void Play(Action<float[], int> render)
        {
            if (s_Ones == null)
            {
                var rate = AudioSettings.outputSampleRate;
                // One second of mono ones at the output rate. It is created once and shared by
                // every voice.
                s_Ones = AudioClip.Create("Ones", rate, 1, rate, false);

                var ones = new float[rate];
                for (var i = 0; i < ones.Length; i++)
                    ones[i] = 1f;

                s_Ones.SetData(ones, 0);
            }

            m_Render = render;

            var source = GetComponent<AudioSource>();

            source.clip = s_Ones;
            source.loop = true;
            source.Play();
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            var count = data.Length / channels;
            // Read once into a local, since Play on the main thread may replace it during this
            // callback.
            var render = m_Render;

            // Without a renderer, or with a block larger than the buffer, output silence.
            if (render == null || count > m_Mono.Length)
            {
                Array.Clear(data, 0, data.Length);
                return;
            }

            render(m_Mono, count);

            var sum = 0f;
            for (var i = 0; i < count; i++)
            {
                var v = m_Mono[i];
                // The level is measured before soft clipping.
                sum += v * v;

                // Soft clip with a fixed normalizing gain.
                v = (float)System.Math.Tanh(1.2 * v) / 0.8337f;

                for (var c = 0; c < channels; c++)
                    data[i * channels + c] *= v;
            }

            Rms = Mathf.Sqrt(sum / count);
        }
    }
}
