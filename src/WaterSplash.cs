/*
 * Makes spray and splash sound for the cars of a running train that pass through the active
 * terrain's water. Awake builds two particle systems, one for droplets and one for mist, and Start
 * builds the synth and its 3D audio source. Each LateUpdate samples every car against the water
 * and keeps a per-car flag of whether it splashed last frame. A car that newly enters fast enough
 * gets a droplet burst, a puff of mist and a synth hit, while a car that stays in gets steady
 * spray whose fractional droplets carry over between frames. The sound source follows whichever
 * splashing car is nearest the listener.
 */
using System;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Spray and splash sound from a train's cars running through water: a burst
    /// of droplets and mist when a car enters the water fast enough, and steady
    /// spray while it stays in.
    /// </summary>
    public class WaterSplash : MonoBehaviour
    {
        public TrackTrain train;
        public Material material;
        [Range(0f, 1f)]
        public float volume = 0.8f;
        [Tooltip("How far below a car's origin its bottom is, in meters on the model.")]
        public float carBottom = 0.013f;
        [Tooltip("Half the width of a car, in meters on the model.")]
        public float carHalfWidth = 0.06f;
        [Tooltip("Slowest a car can hit the water and still splash, in m/s at full size.")]
        public float minSpeed = 1f;
        [Tooltip("Droplets in the splash a car makes hitting the water at 10 m/s full size.")]
        public int burst = 45;
        [Tooltip("Droplets per second per car in the water, at 10 m/s full size.")]
        public float spray = 90f;
        public int maxParticles = 2000;

        ParticleSystem m_Particles;
        ParticleSystem m_Mist;
        SplashSynth m_Synth;
        AudioSource m_Source;
        AudioListener m_Listener;
        /// <summary>
        /// Both arrays are indexed by car and resized together in LateUpdate, which drops any
        /// carried fractions when the car count changes.
        /// </summary>
        bool[] m_InWater = new bool[0];
        float[] m_Carry = new float[0];
        Color m_Tint = Color.white;

        /// <summary>
        /// Converts between model units and full size: speeds are multiplied by it to get full-size
        /// m/s, and Emit divides by it to turn full-size velocities and sizes back into model
        /// units.
        /// </summary>
        static float Scale => SegmentTypes.ModelScale;

        static Color Tint(WaterType type)
        {
            switch (type)
            {
                case WaterType.Tropical:
                    return new Color(0.88f, 1f, 0.98f);
                case WaterType.Dirty:
                    return new Color(0.72f, 0.62f, 0.45f);
                default:
                    return Color.white;
            }
        }

        void Awake()
        {
            // Two systems, because droplets and mist do not settle alike: the
            // droplets fall back to the water, while the mist has no gravity and
            // slows more.
            m_Particles = CreateSystem("Water Splash", 1f / Scale, maxParticles, 0.6f);
            // The mist system gets a quarter of the particle budget, 500 with the default of 2000.
            m_Mist = CreateSystem("Water Mist", 0f, maxParticles / 4, 1.5f);
        }

        void Start()
        {
            m_Synth = new SplashSynth(AudioSettings.outputSampleRate);
            var made = new GameObject("Splash sound");
            made.transform.SetParent(transform, false);
            m_Source = made.AddComponent<AudioSource>();
            // Fully 3D, so the sound comes from the nearest splashing car.
            m_Source.playOnAwake = false;
            m_Source.spatialBlend = 1f;
            m_Source.rolloffMode = AudioRolloffMode.Logarithmic;
            m_Source.dopplerLevel = 0f;
            made.AddComponent<SynthVoice>().Play(m_Synth.Render);
        }

        ParticleSystem CreateSystem(string name, float gravity, int max, float slowing)
        {
            var holder = new GameObject(name);
            holder.layer = gameObject.layer;
            holder.transform.SetParent(transform, false);
            var system = holder.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared while it is set up, and is played again only
            // once setup is done.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            // World space keeps the droplets where they were emitted instead of letting them ride
            // along with the train.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Particles are emitted from script, per car.
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;
            var fade = system.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Opacity stays full at birth, drops to 0.8 at 60% of the lifetime, then fades to
            // nothing at the end.
            gradient.SetKeys(new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            }, new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0.8f, 0.6f),
                new GradientAlphaKey(0f, 1f),
            });
            fade.color = gradient;
            // Only the drag slows the particles; the speed limit itself never applies.
            var drag = system.limitVelocityOverLifetime;
            drag.enabled = true;
            drag.limit = float.MaxValue;
            drag.drag = slowing;
            drag.multiplyDragByParticleSize = false;
            drag.multiplyDragByParticleVelocity = false;
            var swell = system.sizeOverLifetime;
            swell.enabled = true;
            // Each particle grows from 0.7 to 1.4 times its start size over its life.
            swell.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.4f));
            var draw = holder.GetComponent<ParticleSystemRenderer>();
            draw.sharedMaterial = material;
            draw.renderMode = ParticleSystemRenderMode.Billboard;
            draw.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            draw.receiveShadows = false;
            draw.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            draw.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            system.Play();
            return system;
        }

        void LateUpdate()
        {
            CoasterTerrain terrain = CoasterTerrain.Active;
            if (m_Synth != null)
            {
                // Spray is reset every frame, so on the early return below, or when no car
                // splashes, the steady spray sound stops.
                m_Synth.spray = 0f;
                m_Source.volume = volume;
            }
            if (train == null || terrain == null || !terrain.HasWater || !train.IsRunning
                || FocusPause.IsPaused || Time.timeScale <= 0f)
            {
                // Clearing the flags means that after a pause or a stop, a car still in the water
                // is treated as newly entering and splashes again.
                Array.Clear(m_InWater, 0, m_InWater.Length);
                return;
            }

            int cars = train.cars.Count;
            if (m_InWater.Length != cars)
            {
                m_InWater = new bool[cars];
                m_Carry = new float[cars];
            }

            if (m_Listener == null)
            {
                m_Listener = FindAnyObjectByType<AudioListener>();
            }
            Vector3 ear = m_Listener != null ? m_Listener.transform.position : Vector3.zero;
            // Falls back to 1e-4 so a zero-scaled listener cannot collapse the ranges. For
            // example, a listener scale of 0.1 gives distances of 0.2 to 30.
            float earScale = m_Listener != null ? Mathf.Max(Mathf.Abs(m_Listener.transform.lossyScale.y), 1e-4f) : 1f;
            float nearest = float.MaxValue;
            float loudest = 0f;
            float worldSpeed = Mathf.Abs(train.Velocity) * Scale;
            // When the train runs backwards, the direction flips, so spray is flung the way the
            // car actually travels.
            float direction = train.Velocity >= 0f ? 1f : -1f;
            for (int c = 0; c < cars; c++)
            {
                Transform car = train.cars[c];
                if (car == null)
                {
                    continue;
                }
                Vector3 p = car.position;
                // The water is sampled at the bottom of the car rather than at its origin, so a
                // car counts as in the water as soon as its underside dips in.
                bool inWater = terrain.TryGetWater(p - Vector3.up * carBottom,
                    out float level, out WaterType type);
                // The tint is set before this car's Emit, so its droplets take the colour of the
                // water it is in.
                m_Tint = Tint(type);
                // Only a car in the water and moving fast enough splashes.
                if (inWater && worldSpeed >= minSpeed)
                {
                    Vector3 ahead = car.forward * direction;
                    // At 10 m/s the ratio is 1 and a hit emits the full burst of 45. At 40 m/s the
                    // ratio is clamped to 3, giving 135. At 1 m/s it is clamped to 0.3, and 13.5
                    // rounds to 14.
                    float ratio = worldSpeed / 10f;
                    // Gain reaches 1 at 15 m/s and is held between 0.15 and 1.5, which it hits at
                    // 22.5 m/s.
                    float gain = Mathf.Clamp(worldSpeed / 15f, 0.15f, 1.5f);
                    if (!m_InWater[c])
                    {
                        Emit(p, level, ahead, car.right, worldSpeed, Mathf.RoundToInt(burst * Mathf.Clamp(ratio, 0.3f, 3f)), true);
                        m_Synth?.Hit(gain);
                    }
                    else
                    {
                        // With the defaults at 10 m/s and a frame of 1/144 s, each frame adds
                        // 0.625 droplets. The integer part is emitted and the remainder is kept,
                        // so frames alternate between 0 and 1 droplets.
                        m_Carry[c] += spray * Mathf.Min(ratio, 3f) * Time.deltaTime;
                        int count = (int)m_Carry[c];
                        m_Carry[c] -= count;
                        Emit(p, level, ahead, car.right, worldSpeed, count, false);
                    }
                    loudest = Mathf.Max(loudest, gain);
                    // Comparing squared distances picks the nearest car without taking a square
                    // root.
                    float gap = (p - ear).sqrMagnitude;
                    if (gap < nearest && m_Source != null)
                    {
                        nearest = gap;
                        m_Source.transform.position = new Vector3(p.x, level, p.z);
                    }
                }
                // A car in the water but below minSpeed counts as out, so when it speeds up again
                // it makes a fresh burst.
                m_InWater[c] = inWater && worldSpeed >= minSpeed;
            }
            // The sound's ranges scale with the listener's size.
            if (m_Synth != null)
            {
                m_Synth.spray = loudest;
                // Both ranges scale with the listener's size.
                m_Source.minDistance = 2f * earScale;
                m_Source.maxDistance = 300f * earScale;
            }
        }

        /// <summary>
        /// <paramref name="count"/> droplets from one car, flung up, forward and
        /// off to either side, plus, when the car has just hit the water, a puff
        /// of mist spread across the water.
        /// </summary>
        void Emit(Vector3 car, float level, Vector3 forward, Vector3 right, float speed, int count, bool hit)
        {
            // A count of zero also skips the mist, so a hit whose rounded burst is zero makes no
            // puff.
            if (count <= 0)
            {
                return;
            }
            // Both axes are flattened to the horizontal, and each falls back to a world axis when
            // the car points nearly straight up or down.
            forward.y = 0f;
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
            right.y = 0f;
            right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            float toModel = 1f / Scale;
            var drop = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                // Droplets start at 0.6 to 1.1 half-widths out to one side, and from one
                // half-width behind to 1.5 ahead. carHalfWidth is already in model units, so the
                // offset is not rescaled.
                var origin = new Vector3(car.x, level, car.z)
                    + right * (side * carHalfWidth * UnityEngine.Random.Range(0.6f, 1.1f))
                    + forward * (carHalfWidth * UnityEngine.Random.Range(-1f, 1.5f));
                // At 10 m/s this gives 3 to 6.5 m/s upward at full size, plus 1 to 3.5 sideways
                // and 1 to 5 ahead.
                float up = UnityEngine.Random.Range(0.25f, 0.5f) * speed + UnityEngine.Random.Range(0.5f, 1.5f);
                float outward = UnityEngine.Random.Range(0.1f, 0.35f) * speed;
                float ahead = UnityEngine.Random.Range(0.1f, 0.5f) * speed;
                drop.position = origin;
                drop.velocity = (Vector3.up * up + right * (side * outward) + forward * ahead) * toModel;
                drop.startSize = UnityEngine.Random.Range(0.12f, 0.35f) * toModel;
                drop.startLifetime = UnityEngine.Random.Range(0.7f, 1.3f);
                drop.startColor = new Color(m_Tint.r, m_Tint.g, m_Tint.b, UnityEngine.Random.Range(0.6f, 0.95f));
                m_Particles.Emit(drop, 1);
            }
            if (!hit)
            {
                return;
            }
            // A burst of 45 gives a puff of 11. Small bursts still get at least 3 and large ones
            // at most 30.
            int puff = Mathf.Clamp(count / 4, 3, 30);
            for (int i = 0; i < puff; i++)
            {
                // Mist spawns within one car width of the car and is pushed outward along its
                // offset. An offset at the exact centre normalizes to zero and gets no outward
                // push.
                var spot = UnityEngine.Random.insideUnitCircle * carHalfWidth * 2f;
                drop.position = new Vector3(car.x + spot.x, level + carHalfWidth * 0.5f, car.z + spot.y);
                drop.velocity = (Vector3.up * UnityEngine.Random.Range(0.5f, 1.5f) + forward * (speed * 0.15f)
                    + new Vector3(spot.x, 0f, spot.y).normalized * UnityEngine.Random.Range(0.5f, 2f)) * toModel;
                // Mist size grows with speed, held between 0.6 and 2 times the base size of 0.8 to
                // 1.8 m.
                drop.startSize = UnityEngine.Random.Range(0.8f, 1.8f) * Mathf.Clamp(speed / 10f, 0.6f, 2f) * toModel;
                drop.startLifetime = UnityEngine.Random.Range(1.2f, 2f);
                drop.startColor = new Color(m_Tint.r, m_Tint.g, m_Tint.b, UnityEngine.Random.Range(0.2f, 0.35f));
                m_Mist.Emit(drop, 1);
            }
        }
    }
}
