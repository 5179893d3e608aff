/*
 * Small signal-processing blocks used by the synthesizers: pink and brown noise over a seeded
 * Noise source, a state variable filter, biquads and a time-based envelope. Every generator and
 * filter keeps its own sample history, so each instance serves one signal stream, called once per
 * sample in order. An Svf outputs silence until Set is called, because its coefficients start at
 * zero.
 */
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Pink noise from a third-order IIR filter over white noise.
    /// </summary>
    public class PinkNoise
    {
        public PinkNoise(uint seed)
        {
            m_Noise = new Noise(seed);
        }

        public float Next()
        {
            var w = m_Noise.White();

            // Difference equation on the current white sample, the three previous inputs and the
            // three previous outputs.
            var p = 0.049922034f * w - 0.095993534f * m_X1 + 0.0506127f * m_X2 - 0.004408786f * m_X3
                  + 2.494956f * m_Y1 - 2.0172658f * m_Y2 + 0.5221894f * m_Y3;

            // History shifts after the output is computed, so the next call sees this sample one
            // step back.
            m_X3 = m_X2; m_X2 = m_X1; m_X1 = w;
            m_Y3 = m_Y2; m_Y2 = m_Y1; m_Y1 = p;

            return p * k_Scale;
        }

        /// <summary>
        /// Applied to the returned value only, never fed back into the filter history.
        /// </summary>
        const float k_Scale = 2.286245f;

        readonly Noise m_Noise;

        float m_X1, m_X2, m_X3, m_Y1, m_Y2, m_Y3;
    }

    /// <summary>
    /// Brown noise: a leaky integrator over white noise. The 0.997 damping keeps it from drifting away.
    /// </summary>
    public class BrownNoise
    {
        public BrownNoise(uint seed)
        {
            m_Noise = new Noise(seed);
        }

        public float Next()
        {
            // The 0.997 leak bounds the sum: a constant input of 1 settles at 1 / (1 - 0.997),
            // about 333.
            m_Y = m_Noise.White() + 0.997f * m_Y;
            return m_Y * k_Scale;
        }

        const float k_Scale = 0.021352928f;

        readonly Noise m_Noise;

        float m_Y;
    }

    /// <summary>
    /// A trapezoidal state variable filter with band-pass and low-pass outputs.
    /// </summary>
    public class Svf
    {
        public void Set(float cutoff, float q, float sampleRate)
        {
            // The cutoff is clamped to between 20 Hz and 0.45 of the sample rate (21600 at 48000)
            // so the tangent stays finite.
            var g = Mathf.Tan(Mathf.PI * Mathf.Clamp(cutoff, 20f, sampleRate * 0.45f) / sampleRate);
            var k = 1f / q;

            m_A1 = 1f / (1f + g * (g + k));
            m_A2 = g * m_A1;
            m_A3 = g * m_A2;
        }

        float Tick(float x, out float low)
        {
            // v1 is the band output and v2 the low output, both worked out from the integrator
            // states before these are updated.
            var v3 = x - m_Ic2;
            var v1 = m_A1 * m_Ic1 + m_A2 * v3;
            var v2 = m_Ic2 + m_A2 * m_Ic1 + m_A3 * v3;

            m_Ic1 = 2f * v1 - m_Ic1;
            m_Ic2 = 2f * v2 - m_Ic2;

            low = v2;

            return v1;
        }

        /// <summary>
        /// Band and Low each advance the same state, so one instance should feed only one of them.
        /// </summary>
        public float Band(float x)
        {
            return Tick(x, out _);
        }

        public float Low(float x)
        {
            Tick(x, out var low);
            return low;
        }

        float m_A1, m_A2, m_A3;

        float m_Ic1, m_Ic2;
    }

    /// <summary>
    /// A cookbook biquad (Direct Form I): low-pass, high-pass or unit-peak band-pass.
    /// </summary>
    public class Biquad
    {
        public static Biquad LowPass(float cutoff, float q, float sampleRate)
        {
            return Make(cutoff, q, sampleRate, 0);
        }

        public static Biquad HighPass(float cutoff, float q, float sampleRate)
        {
            return Make(cutoff, q, sampleRate, 1);
        }

        public static Biquad Peak(float frequency, float q, float sampleRate, float gain = 1f)
        {
            var biquad = Make(frequency, q, sampleRate, 2);
            biquad.gain = gain;
            return biquad;
        }

        static Biquad Make(float frequency, float q, float sampleRate, int kind)
        {
            // Only the upper end is capped here; unlike Svf, low frequencies are not clamped.
            var omega = 2f * Mathf.PI * Mathf.Min(frequency, sampleRate * 0.45f) / sampleRate;
            var cos = Mathf.Cos(omega);
            var alpha = Mathf.Sin(omega) / (2f * q);
            // Every coefficient is divided by 1 + alpha, so Process needs no division.
            var denom = 1f + alpha;

            var biquad = new Biquad
            {
                m_A1 = -2f * cos / denom,
                m_A2 = (1f - alpha) / denom,
            };

            switch (kind)
            {
                case 0:
                    biquad.m_B0 = biquad.m_B2 = (1f - cos) / 2f / denom;
                    biquad.m_B1 = (1f - cos) / denom;
                    break;
                case 1:
                    biquad.m_B0 = biquad.m_B2 = (1f + cos) / 2f / denom;
                    biquad.m_B1 = -(1f + cos) / denom;
                    break;
                default: // Unit-peak bandpass.
                    biquad.m_B0 = alpha / denom;
                    biquad.m_B1 = 0f;
                    biquad.m_B2 = -alpha / denom;
                    break;
            }

            return biquad;
        }

        public float Process(float x)
        {
            // Direct Form I: the feedback terms are subtracted because the stored a coefficients
            // are already normalized.
            var y = m_B0 * x + m_B1 * m_X1 + m_B2 * m_X2 - m_A1 * m_Y1 - m_A2 * m_Y2;

            m_X2 = m_X1; m_X1 = x;
            m_Y2 = m_Y1; m_Y1 = y;

            return y;
        }

        /// <summary>
        /// Runs the input through each mode in parallel and sums the outputs, each weighted by its gain.
        /// </summary>
        public static float Resonate(Biquad[] modes, float x)
        {
            // Every mode processes the same input once per call, keeping its own history; an empty
            // array returns 0.
            var sum = 0f;
            foreach (var mode in modes)
                sum += mode.gain * mode.Process(x);

            return sum;
        }

        /// <summary>
        /// Only Resonate reads this weight; Process ignores it.
        /// </summary>
        public float gain = 1f;

        float m_B0, m_B1, m_B2, m_A1, m_A2;

        float m_X1, m_X2, m_Y1, m_Y2;
    }

    /// <summary>
    /// A one-pole follower in real time rather than in samples, with separate attack and release times.
    /// </summary>
    public struct Envelope
    {
        public float value;

        public void Follow(float target, float attack, float release, float deltaTime)
        {
            // Rising targets use attack, falling ones release; a step equal to that time moves
            // about 63% of the remaining gap, and the time floor avoids dividing by zero.
            var time = target > value ? attack : release;
            value += (target - value) * (1f - Mathf.Exp(-deltaTime / Mathf.Max(time, 1e-4f)));
        }
    }
}
