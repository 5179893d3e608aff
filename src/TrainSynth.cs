/*
 * Synthesises the train's sound in `Render`, from public fields that a caller sets between calls.
 * Each call ramps the speed linearly from where the last call ended and moves a position along
 * rail profiles. Every 32 samples it retunes the filters and recomputes each component's gain.
 * Rolling, body rumble, motor whine and buzz, the launch clunk and the wooden friction brakes are
 * then summed into each output sample. The rail and fin profiles are static, built with fixed
 * seeds by the first instance, so every instance reads the same rails.
 */
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The sound of the train itself:
    ///
    /// * <b>rolling</b>, every wheel pair driven over the rails' profiles
    ///   (<see cref="RailProfile"/>) through a contact filter and a set of resonances,
    ///   steel or wooden,
    /// * <b>the rumble</b> of the car bodies, which follows the vertical load,
    /// * <b>the motor whine</b> and buzz of the launch and the magnetic brakes, with a
    ///   clunk when a launch engages, and
    /// * <b>the friction brakes</b> of a wooden coaster, rubbing over their fins.
    /// </summary>
    public class TrainSynth
    {
        /// <summary>
        /// This selects the rail profiles, resonance bands, contact cutoff and kind of brakes.
        /// </summary>
        public bool wooden;
        /// <summary>
        /// Values above 1 add load on the car bodies, and negative values count as no load.
        /// </summary>
        public float verticalG = 1f;
        /// <summary>
        /// This is a signed speed. Its magnitude sets the gains and pitches, while its sign sets
        /// the direction along the rails.
        /// </summary>
        public float speed;
        public float launchShare;
        /// <summary>
        /// The launch progress is speed over this value, with a floor of 1.
        /// </summary>
        public float launchSpeed = 25f;
        /// <summary>
        /// The brake share times the car count, rounded, gives how many cars ride the brakes. For
        /// example, 0.4 of 5 cars gives 2.
        /// </summary>
        public float brakeShare;

        /// <summary>How many cars the train has, and how far apart they are.</summary>
        public int cars = 1;
        /// <summary>
        /// Each braking car reads the fins this far behind the car before it.
        /// </summary>
        public float carSpacing = 2.7f;

        /// <summary>How many entries of <see cref="axleBehind"/> and <see cref="axleGain"/> to read.</summary>
        public int axles;
        public const int MaxAxles = 32;
        /// <summary>
        /// This is the distance behind `m_Position` at which each wheel pair reads the rails.
        /// </summary>
        public readonly float[] axleBehind = new float[MaxAxles];
        public readonly float[] axleGain = new float[MaxAxles];

        /// <summary>
        /// Level trims for each component.
        /// </summary>
        public float rollingLevel = 1f;
        public float rumbleLevel = 1f;
        public float launchLevel = 1f;
        public float brakesLevel = 1f;

        // steel, wood
        const float k_SteelRolling = 6.427111e-5f;
        const float k_WoodenRolling = 5.51358e-5f;

        const float k_Rumble = 0.7f;
        const float k_Friction = 8.32293e-05f;
        const float k_Launch = 0.8f;
        const float k_MagneticBrakes = 0.6f;

        readonly float m_SampleRate;
        double m_Position = 100.0;
        /// <summary>
        /// This is the speed at the end of the last `Render`, where the next ramp starts.
        /// </summary>
        float m_Speed;
        static RailProfile[] s_SteelRails;
        static RailProfile[] s_WoodenRails;
        static RailProfile s_Fin;
        /// <summary>
        /// The contact low-pass has a cutoff of speed over wheel travel, which smooths rail detail
        /// that a wheel could not follow.
        /// </summary>
        readonly Svf m_Contact = new Svf();
        readonly Svf m_FinContact = new Svf();
        readonly Biquad[] m_SteelBands;
        readonly Biquad[] m_WoodenBands;
        readonly Biquad[] m_FrictionBands;
        readonly Biquad m_RollingHighPass;
        readonly Biquad m_FrictionHighPass;
        readonly BrownNoise m_Brown = new BrownNoise(11);

        readonly Biquad m_GroanHighPass;
        readonly Biquad[] m_Groan;
        /// <summary>
        /// This is the load, smoothed once per block towards `targetLoad`.
        /// </summary>
        float m_Load;
        readonly Noise m_White = new Noise(23);
        double m_MotorPhase;
        readonly Biquad m_WhineHighPass;
        readonly Svf m_Body = new Svf();
        readonly Svf m_Buzz = new Svf();
        Envelope m_Launch;
        Envelope m_Brakes;
        float m_LaunchProgress;
        readonly Biquad[] m_ClunkModes;
        /// <summary>
        /// This counts samples since the clunk started, and is -1 when no clunk is sounding.
        /// </summary>
        int m_Clunk = -1;
        float m_MotorPitch = 40f;

        /// <summary>
        /// Filter tunings and gains are recomputed once every this many samples.
        /// </summary>
        const int k_Block = 32;

        public TrainSynth(float sampleRate)
        {
            m_SampleRate = sampleRate;

            // The check covers steel only, because all three profile sets are built together here.
            if (s_SteelRails == null)
            {
                // One profile per rail.
                s_SteelRails = new RailProfile[2];
                s_WoodenRails = new RailProfile[2];
                s_Fin = new RailProfile(301, 0.003f, 0.2f);
                for (var i = 0; i < 2; i++)
                {
                    s_SteelRails[i] = new RailProfile((uint)(101 + i), 0.004f, 0.3f);
                    // Wooden rails add spacer joints, each given as interval, step height and
                    // jitter. One set comes every 4.8 m and another every 1.1 m.
                    s_WoodenRails[i] = new RailProfile((uint)(201 + i), 0.003f, 0.5f,
                        new Vector3(4.8f, 9, 0.3f), new Vector3(1.1f, 3, 0.5f));
                }
            }

            m_SteelBands = new[]
            {
                Biquad.Peak(230, 1.4f, sampleRate, 1.0f),
                Biquad.Peak(450, 1.8f, sampleRate, 0.8f),
                Biquad.Peak(1000, 1.5f, sampleRate, 0.5f),
                Biquad.Peak(2200, 1.5f, sampleRate, 0.3f)
            };
            m_WoodenBands = new[]
            {
                Biquad.Peak(250, 1.4f, sampleRate, 1.0f),
                Biquad.Peak(600, 1.8f, sampleRate, 0.8f),
                Biquad.Peak(1400, 1.5f, sampleRate, 0.6f),
                Biquad.Peak(2800, 1.5f, sampleRate, 0.4f)
            };

            m_FrictionBands = new[]
            {
                Biquad.Peak(140, 1.4f, sampleRate, 1.0f),
                Biquad.Peak(300, 1.8f, sampleRate, 0.8f),
                Biquad.Peak(650, 2.0f, sampleRate, 0.35f)
            };

            m_RollingHighPass = Biquad.HighPass(30f, 0.707f, sampleRate);
            m_FrictionHighPass = Biquad.HighPass(30f, 0.707f, sampleRate);

            m_GroanHighPass = Biquad.HighPass(40f, 0.707f, sampleRate);
            // The modes of the sprung carbody: bounce, pitch and a touch of roll.
            m_Groan = new[]
            {
                Biquad.Peak(48f, 6.0f, sampleRate, 1.0f),
                Biquad.Peak(75f, 8.0f, sampleRate, 0.6f),
                Biquad.Peak(130f, 10.0f, sampleRate, 0.3f)
            };
            m_WhineHighPass = Biquad.HighPass(80f, 0.707f, sampleRate);
            m_ClunkModes = new[]
            {
                Biquad.Peak(70f, 3.0f, sampleRate, 1.0f),
                Biquad.Peak(140f, 5.0f, sampleRate, 0.5f)
            };
        }

        public void Render(float[] output, int count)
        {
            var dt = 1.0f / m_SampleRate;
            // The speed ramps across the buffer from the previous value, so a change between calls
            // does not jump.
            var from = m_Speed;
            var to = speed;
            m_Speed = to;

            var profiles = wooden ? s_WoodenRails : s_SteelRails;
            var bands = wooden ? m_WoodenBands : m_SteelBands;
            // For example, at 15 the steel contact cutoff is 15/0.015 = 1000 Hz and the wooden one
            // is 3000 Hz. The speed floor of 0.5 keeps the steel cutoff at about 33 Hz or above.
            var wheelTravel = wooden ? 5e-3f : 15e-3f;
            var direct = wooden ? 0.4f : 0.3f;
            var rolling = wooden ? k_WoodenRolling : k_SteelRolling;
            var axleCount = Mathf.Min(axles, MaxAxles);

            // How many cars are on the brakes.
            var braking = Mathf.Clamp(Mathf.RoundToInt(brakeShare * cars), 0, cars);

            // The load on the car bodies, from the vertical G and never negative.
            var targetLoad = Mathf.Max(verticalG, 0f) * 0.25f;

            var rollingGain = 0f;
            var rumbleGain = 0f;
            var buzzGain = 0f;
            var frictionGain = 0f;
            var whineGain = 0f;
            for (var i = 0; i < count; i++)
            {
                // The ramp reaches `to` exactly on the last sample. This local `speed` hides the
                // field of the same name.
                var velocity = Mathf.Lerp(from, to, (i + 1f) / count);
                var speed = Mathf.Abs(velocity);

                if (i % k_Block == 0)
                {
                    m_Contact.Set(Mathf.Max(speed, 0.5f) / wheelTravel, 0.707f, m_SampleRate);
                    m_FinContact.Set(Mathf.Max(speed, 0.3f) / 1e-2f, 0.707f, m_SampleRate);
                    // For example, a speed of 7.5 gives half the gain that 30 does, since √0.25 =
                    // 0.5.
                    rollingGain = Mathf.Sqrt(speed / 30f) * rollingLevel * rolling;

                    var blockTime = k_Block * dt;
                    // The load follows with a 0.1 s time constant, applied once per block.
                    m_Load = Mathf.Lerp(m_Load, targetLoad, 1f - Mathf.Exp(-blockTime / 0.1f));
                    // The body resonance drops as the load rises. At 1 G the load is 0.25, which
                    // puts it at 81.25 Hz.
                    m_Body.Set(90f - m_Load * 35f, 1.2f, m_SampleRate);
                    // A floor of 0.08 plus the load term is faded in linearly over speeds from 0
                    // to 8.
                    rumbleGain = (0.08f + Mathf.Pow(m_Load, 1.3f)) * Mathf.Clamp01(speed / 8f)
                              * rumbleLevel * k_Rumble;

                    // A clunk when the launch engages from rest.
                    var launching = launchShare > 0;
                    // The clunk starts only when the launch envelope has nearly died away and no
                    // clunk is sounding.
                    if (launching && m_Launch.value < 0.05f && m_Clunk < 0)
                        m_Clunk = 0;
                    m_Launch.Follow(launching ? 1f : 0f, 0.05f, 0.33f, blockTime);
                    if (launching)
                        m_LaunchProgress = Mathf.Clamp01(speed / Mathf.Max(launchSpeed, 1f));

                    m_Brakes.Follow(braking > 0 ? 1f : 0f, wooden ? 0.05f : 0.3f, wooden ? 0.1f : 0.8f, blockTime);

                    // For example, a speed of 30 gives 40 + 200 = 240 Hz.
                    var pitch = 40f + speed / 0.3f * 2f;
                    m_Buzz.Set(1200f + speed * 20f, 3f, m_SampleRate);

                    // The motor drive, for the launch and for the magnetic brakes, which
                    // a wooden coaster does not have.
                    var brakesAt = wooden ? 0f : 0.5f * (0.2f + 0.8f * Mathf.Clamp01(speed / 22f)) * m_Brakes.value;
                    // Once the launch has stopped, its releasing whine drops to 30%.
                    var launchAt = 0.5f * (0.2f + 0.8f * m_LaunchProgress)
                                   * (launching ? 1f : 0.3f) * m_Launch.value;
                    var launchFactor = launchLevel * k_Launch;
                    var brakesFactor = brakesLevel * k_MagneticBrakes;
                    whineGain = launchAt * launchFactor + brakesAt * brakesFactor;

                    // The buzz follows whatever is running.
                    buzzGain = m_Launch.value * launchFactor + (wooden ? 0f : m_Brakes.value * brakesFactor);
                    frictionGain = wooden ? m_Brakes.value * brakesLevel * k_Friction : 0f;
                    m_MotorPitch = pitch;
                }

                m_Position += velocity * dt;

                // Each wheel pair over both rails, the slope turned into a vertical
                // velocity by the speed of the train.
                var sample = 0f;
                // When the rolling gain is zero, the high-pass is still fed zeros so that its
                // state decays rather than holding a stale value.
                if (rollingGain > 0f)
                {
                    var drive = 0f;
                    for (var a = 0; a < axleCount; a++)
                    {
                        var at = m_Position - axleBehind[a];
                        // Both rails' slopes at each wheel pair are summed, weighted by that
                        // axle's gain.
                        drive += axleGain[a] * (profiles[0].SlopeAt(at) + profiles[1].SlopeAt(at));
                    }
                    // Slope times velocity gives a vertical velocity at the wheel, which is then
                    // limited by the contact filter.
                    drive = m_Contact.Low(drive * velocity);
                    var raw = Biquad.Resonate(bands, drive) + direct * drive;
                    sample += m_RollingHighPass.Process(raw) * rollingGain;
                }
                else
                {
                    m_RollingHighPass.Process(0f);
                }

                if (rumbleGain > 0f)
                {
                    var soft = m_Body.Band(m_Brown.Next()) * 2f;
                    var groan = Biquad.Resonate(m_Groan, m_GroanHighPass.Process(m_White.White())
                                                         * Mathf.Pow(m_Load, 1.5f)) * 0.6f;
                    sample += (soft + groan) * rumbleGain;
                }

                if (whineGain > 1e-4f || buzzGain > 1e-4f)
                {
                    m_MotorPhase += m_MotorPitch * dt;
                    // The phase is kept in [0, 1) in double precision, so it does not lose
                    // accuracy over long runs.
                    m_MotorPhase -= System.Math.Floor(m_MotorPhase);
                    var a = (float)(m_MotorPhase * 2.0 * System.Math.PI);

                    // A harmonic-rich whine at the motor pitch.
                    var square = 0.6f * Mathf.Sin(a) + 0.35f * Mathf.Sin(2 * a)
                                 + 0.5f * Mathf.Sin(3 * a) + 0.25f * Mathf.Sin(5 * a) + 0.12f * Mathf.Sin(7 * a);
                    square = m_WhineHighPass.Process(square);

                    var buzz = m_Buzz.Band(m_White.White()) * (0.9f + 0.1f * Mathf.Sin(a)) * 0.8f * 0.3f;

                    sample += square * whineGain + buzz * buzzGain;
                }

                if (m_Clunk >= 0)
                {
                    // This is 6 ms of noise burst, which is 288 samples at 48 kHz.
                    var length = Mathf.RoundToInt(6e-3f * m_SampleRate);
                    var hit = m_Clunk < length
                        ? Mathf.Exp(-6f * m_Clunk / length) * m_White.White()
                        : 0f;
                    sample += Biquad.Resonate(m_ClunkModes, hit) * 3f * launchLevel * k_Launch;
                    // The counter runs for one second before resetting to -1, so no new clunk can
                    // start within a second of the last one.
                    if (++m_Clunk > m_SampleRate)
                        m_Clunk = -1;
                }

                if (frictionGain > 1e-4f)
                {
                    var drive = 0f;
                    // One set of fins is read per braking car, each `carSpacing` further back,
                    // with two slope readings 0.6 m apart plus the fin edges.
                    for (var c = 0; c < braking; c++)
                    {
                        var at = m_Position - c * carSpacing;
                        drive += s_Fin.SlopeAt(at) + s_Fin.SlopeAt(at + 0.6)
                                 + FinEdges(at);
                    }
                    // The fin contact cutoff is speed over 1 cm, so a speed of 5 gives 500 Hz. The
                    // floor of 0.3 keeps it at 30 Hz or above.
                    drive = m_FinContact.Low(drive * velocity);
                    var raw = Biquad.Resonate(m_FrictionBands, drive) + 0.08f * drive;
                    sample += m_FrictionHighPass.Process(raw) * frictionGain;
                }

                output[i] = sample;
            }
        }

        /// <summary>
        /// The leading and trailing edge of each brake fin: two pulses of opposite sign,
        /// 0.6 m apart, repeating every 1.2 m.
        /// </summary>
        static float FinEdges(double position)
        {
            const float width = 0.03f;
            const float length = 1.2f;
            // The position wraps into [0, 1.2), with `Floor` keeping negative positions in range.
            var wrapped = (float)(position - System.Math.Floor(position / length) * length);
            // The raised cosine peaks at 2, so each edge peaks at 8/0.03, or about 267.
            return Pulse(wrapped, width) * 4f / width - Pulse(wrapped - 0.6f, width) * 4f / width;
        }

        /// <summary>A raised cosine over [0, width], zero at both ends.</summary>
        static float Pulse(float x, float width)
        {
            if (x < 0f || x > width)
                return 0f;
            return 1f - Mathf.Cos(2f * Mathf.PI * x / width);
        }
    }
}
