using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// One rail's micro-roughness, as a height map around the loop.
    /// </summary>
    public class RailProfile
    {
        public const float Step = 1e-3f;
        public const float Length = 76.8f;

        readonly float[] m_Slope;

        /// <param name="steps">Spacer joints, as (interval in metres, step height, interval jitter in metres) each.</param>
        public RailProfile(uint seed, float shortest, float longest, params Vector3[] steps)
        {
            var noise = new Noise(seed);

            // 76.8 m at 1 mm steps gives 76800 samples, and the pad adds 2000 more for the filters
            // to settle and for the wrap crossfade.
            var count = Mathf.RoundToInt(Length / Step);
            var pad = Mathf.RoundToInt(2.0f / Step);
            var height = new float[count + pad];

            // A band of wavelengths, shaped from white noise.
            var rate = 1.0f / Step;
            // The sample rate here is samples per metre, so the cutoffs are spatial frequencies,
            // in cycles per metre.
            var high = Biquad.HighPass(1.0f / longest, 0.707f, rate);
            var lowA = Biquad.LowPass(1.0f / shortest, 0.707f, rate);
            var lowB = Biquad.LowPass(1.0f / shortest, 0.707f, rate);

            var integrated = 0.0f;
            var power = 0.0f;
            for (var i = -pad; i < height.Length; i++)
            {
                // Integrated white noise, band-limited; the filters settle during the
                // padding before anything is kept.
                integrated += noise.White();
                var sample = lowB.Process(lowA.Process(high.Process(integrated)));
                if (i >= 0)
                {
                    height[i] = sample;
                    power += sample * sample;
                }
            }

            // One level for the whole profile.
            var rms = Mathf.Sqrt(power / height.Length);
            for (var i = 0; i < height.Length; i++)
                height[i] /= rms;

            // Close the loop by crossfading the wrap, since after the bands there is no
            // good reason for the ends to meet.
            for (var i = 0; i < pad; i++)
            {
                var t = (float)i / pad;
                // The first pad samples fade in from the samples just past the end, so the loop
                // joins without a step.
                height[i] = height[i] * t + height[count + i] * (1.0f - t);
            }

            // Spacer joints: a step of random sign and size at jittered intervals.
            foreach (var step in steps)
            {
                var interval = step.x;
                var jump = step.y;
                var jitter = step.z;

                // Joint spacing is the interval plus or minus the jitter, and each step's size is
                // 50 to 100% of the jump, with a random sign.
                var at = noise.Uniform() * interval;
                while (at < Length)
                {
                    var up = jump * (noise.Uniform() < 0.5f ? -1f : 1f) * (0.5f + 0.5f * noise.Uniform());
                    AddStep(height, count, Mathf.RoundToInt(at / Step), up, 4e-3f);
                    at += interval + (noise.Uniform() * 2.0f - 1.0f) * jitter;
                }
            }

            // And the slope, which is what the contact filter converts back into a force.
            m_Slope = new float[count];
            for (var i = 0; i < count; i++)
                m_Slope[i] = (height[(i + 1) % count] - height[i]) / Step;
        }

        static void AddStep(float[] height, int count, int at, float jump, float width)
        {
            // The rise takes at least two samples, so the slope stays finite.
            var riseSamples = Mathf.Max(2, Mathf.RoundToInt(width / Step));
            for (var i = 0; i < count; i++)
            {
                // Samples past the step, wrapped; the linear term keeps the loop closed.
                var behind = (i - at + count) % count;
                var ease = behind < riseSamples
                    ? 0.5f - 0.5f * Mathf.Cos(Mathf.PI * behind / riseSamples)
                    : 1f;
                // Taking away jump·behind/count makes the step ramp back down over the whole loop,
                // so the start and end heights still match.
                height[i] += jump * (ease - (float)behind / count);
            }
        }

        /// <summary>
        /// The rail's slope at a position along the loop, interpolated linearly between
        /// samples.
        /// </summary>
        public float SlopeAt(double position)
        {
            var f = position / Step;
            // The floor wraps positions into [0, length), negative positions included.
            var wrapped = f - System.Math.Floor(f / m_Slope.Length) * m_Slope.Length;
            var i = (int)wrapped;
            var blend = (float)(wrapped - i);
            var j = i + 1 < m_Slope.Length ? i + 1 : 0;
            return m_Slope[i] + (m_Slope[j] - m_Slope[i]) * blend;
        }
    }
}
