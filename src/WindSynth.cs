/*
 * Synthesises the wind a rider hears, from one public speed and a level trim. Each `Render` ramps
 * from the last call's speed to the magnitude of the new one, and every 32 samples retunes the
 * roar and ring filters and recomputes gains and the wobble. It also adds up the distance
 * travelled and starts a 3 ms thump whenever a 3 m boundary is crossed. The sum of all components
 * is multiplied by the roar gain and the wobble, so the output is silent at zero speed.
 */
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The air, which is what a rider actually hears:
    ///
    /// * <b>roar</b>, band-passed pink noise rising with the airspeed,
    /// * <b>the ring</b>, a set of narrow resonances driven by white noise,
    /// * <b>the hiss</b>, band-limited pink noise,
    /// * <b>a thump every 3 m</b> travelled, and
    /// * <b>a slow wobble</b> in the overall level.
    /// </summary>
    public class WindSynth
    {
        public float speed;
        public float level = 1f;

        readonly float m_SampleRate;
        readonly PinkNoise m_Pink = new PinkNoise(31);
        readonly PinkNoise m_HissNoise = new PinkNoise(37);
        readonly Noise m_White = new Noise(41);
        readonly Svf m_Roar = new Svf();
        readonly Svf m_RingLow = new Svf();
        readonly Biquad m_RingHighPass;
        readonly Biquad m_HissHighPass;
        readonly Biquad m_HissLowPass;
        readonly Biquad[] m_Ring;
        readonly Biquad[] m_Thump;
        float m_Speed;
        /// <summary>
        /// This is the distance travelled, in double precision, so that the 3 m boundaries stay
        /// exact over long rides.
        /// </summary>
        double m_Traveled;
        /// <summary>
        /// Starting at `int.MaxValue` means no thump plays until the first boundary is crossed.
        /// </summary>
        int m_Click = int.MaxValue;
        float m_WobbleFrom;
        float m_WobbleTo;
        float m_WobbleTime;

        const int k_Block = 32;

        public WindSynth(float sampleRate)
        {
            m_SampleRate = sampleRate;
            m_RingHighPass = Biquad.HighPass(200f, 0.707f, sampleRate);
            m_HissHighPass = Biquad.HighPass(500f, 0.707f, sampleRate);
            m_HissLowPass = Biquad.LowPass(2.5e3f, 0.707f, sampleRate);
            m_Ring = new[]
            {
                Biquad.Peak(310f, 18f, sampleRate, 0.5f),
                Biquad.Peak(720f, 22f, sampleRate, 0.35f),
                Biquad.Peak(1350f, 25f, sampleRate, 0.25f),
                Biquad.Peak(2150f, 30f, sampleRate, 0.12f)
            };
            m_Thump = new[]
            {
                Biquad.Peak(95f, 4f, sampleRate, 1.0f),
                Biquad.Peak(180f, 6f, sampleRate, 0.5f)
            };
        }

        public void Render(float[] output, int count)
        {
            var dt = 1.0f / m_SampleRate;
            var from = m_Speed;
            var to = Mathf.Abs(speed);
            m_Speed = to;

            var roar = 0f;
            var ring = 0f;
            var hiss = 0f;
            var wobble = 1f;

            // The thump's length, 3 ms in samples.
            var pulse = Mathf.RoundToInt(3e-3f * m_SampleRate);

            for (var i = 0; i < count; i++)
            {
                var velocity = Mathf.Lerp(from, to, (i + 1f) / count);

                if (i % k_Block == 0)
                {
                    // For example, at 15 the value `u` is 0.5. The roar gain is then about 0.54 ×
                    // 1.4 = 0.75 times `level`, the ring gain about 0.38 and the hiss 0.03.
                    var u = velocity / 30f;
                    // The roar centre rises from 70 Hz, reaching 340 Hz at 30.
                    m_Roar.Set(70f + velocity * 9f, 0.9f, m_SampleRate);
                    m_RingLow.Set(900f + velocity * 60f, 0.707f, m_SampleRate);
                    roar = Mathf.Pow(u, 0.9f) * level * 1.4f;
                    ring = Mathf.Pow(u, 1.4f);
                    hiss = u * u * 0.12f;

                    // A new random target twice a second, eased in.
                    m_WobbleTime += k_Block * dt * 2f;
                    if (m_WobbleTime >= 1f)
                    {
                        m_WobbleTime -= 1f;
                        m_WobbleFrom = m_WobbleTo;
                        m_WobbleTo = m_White.Uniform() * 2f - 1f;
                    }
                    // Cosine-eased, with the same end points.
                    var blend = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * m_WobbleTime);
                    // The level swings by up to ±15%.
                    wobble = 1f + 0.15f * Mathf.Lerp(m_WobbleFrom, m_WobbleTo, blend);
                }

                var before = m_Traveled;
                m_Traveled += velocity * dt;
                // The speed is never negative, so a boundary can only be crossed going forward.
                // Setting the counter to 0 restarts any thump that is still playing.
                if (System.Math.Floor(m_Traveled / 3.0) != System.Math.Floor(before / 3.0))
                    m_Click = 0;

                var click = 0f;
                // The thump is a burst of noise decaying over `pulse` samples, which is 144 at 48
                // kHz.
                if (m_Click < pulse)
                {
                    click = Mathf.Exp(-6f * m_Click / pulse) * m_White.White();
                    m_Click++;
                }

                var r = m_Roar.Band(m_Pink.Next()) * 1.6f;
                // The ring's low-pass cutoff rises by 60 Hz per unit of speed, so the ring gets
                // brighter as the speed grows.
                var s = m_RingLow.Low(Biquad.Resonate(m_Ring, m_RingHighPass.Process(m_White.White()) * ring));
                var c = Biquad.Resonate(m_Thump, click) * 1.2f;
                var h = m_HissLowPass.Process(m_HissHighPass.Process(m_HissNoise.Next()) * hiss);

                output[i] = (r + s * 0.6f + c * 1.5f + h) * roar * wobble;
            }
        }
    }
}
