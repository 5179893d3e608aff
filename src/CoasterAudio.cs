/*
 * Drives the train and wind synthesisers each frame from the builder's train and the scene's
 * `AudioListener`. `Start` creates one child `AudioSource` with a `SynthVoice` for each
 * synthesiser, positional for the train and non-positional for the wind, and plays each synth's
 * `Render` through its voice. `LateUpdate` then sets a gain for each axle from the distance
 * between its wheel points and the ear, and moves the train's source to the nearest point along
 * the line of cars. It also estimates the vertical G at the car nearest the ear and copies the
 * speed, launch state and brake state onto the synth's public fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The things a rider hears, synthesised rather than sampled.
    /// </summary>
    [DefaultExecutionOrder(230)]
    public class CoasterAudio : MonoBehaviour
    {
        /// <summary>
        /// This supplies the train and the coaster type. `LateUpdate` does nothing until both this
        /// and its `train` are set.
        /// </summary>
        public TrackBuilder builder;

        [Tooltip("For the wind, which only a rider hears.")]
        public FirstPersonRide ride;

        [Range(0f, 1f)]
        public float volume = 0.8f;
        [Range(0f, 1f)]
        public float windVolume = 0.7f;

        [Tooltip("How quickly G-forces are smoothed, in seconds.")]
        public float gSmoothing = 0.15f;

        /// <summary>
        /// These are created in `Start` at the output sample rate. `LateUpdate` checks `m_Train` to
        /// know whether `Start` has run yet.
        /// </summary>
        TrainSynth m_Train;
        WindSynth m_Wind;
        SynthVoice m_TrainVoice;
        SynthVoice m_WindVoice;

        public SynthVoice TrainVoice => m_TrainVoice;
        public SynthVoice WindVoice => m_WindVoice;

        void Start()
        {
            var rate = AudioSettings.outputSampleRate;
            m_Train = new TrainSynth(rate);
            m_Wind = new WindSynth(rate);
            
            m_TrainSource = CreateVoice("Train sound", true, out m_TrainVoice);
            m_WindSource = CreateVoice("Wind sound", false, out m_WindVoice);
            m_TrainVoice.Play(m_Train.Render);
            m_WindVoice.Play(m_Wind.Render);
        }

        /// <summary>
        /// A spatial blend of 1 places the train's sound in the world, while 0 keeps the wind at
        /// the listener. With Doppler at zero, any pitch change comes from the synth and not from
        /// `AudioSource` motion.
        /// </summary>
        AudioSource CreateVoice(string name, bool spatial, out SynthVoice voice)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            var source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = spatial ? 1f : 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            voice = child.AddComponent<SynthVoice>();
            return source;
        }

        AudioSource m_TrainSource;
        AudioSource m_WindSource;
        AudioListener m_Listener;
        readonly List<Vector3> m_CarVelocities = new List<Vector3>();
        readonly List<Vector3> m_CarAccelerations = new List<Vector3>();

        void LateUpdate()
        {
            if (m_Train == null || builder == null || builder.train == null)
            {
                return;
            }

            var train = builder.train;
            if (m_Listener == null)
                m_Listener = FindAnyObjectByType<AudioListener>();

            // While paused, whether through `FocusPause` or a zero time scale, the speed-driven
            // sound stops, the G holds at 1 and the launch and brake shares read as zero.
            var paused = FocusPause.IsPaused || Time.timeScale <= 0f;
            // The train's velocity is multiplied by `ModelScale` to give the speed the
            // synthesisers work with.
            var speed = paused || !train.IsRunning ? 0f : train.Velocity * SegmentTypes.ModelScale;
            var ear = m_Listener != null ? m_Listener.transform.position : Vector3.zero;
            // Distances are measured in the listener's own scale, so that a scaled rig
            // hears the train as it would at full size.
            var rigScale = m_Listener != null
                ? Mathf.Max(Mathf.Abs(m_Listener.transform.lossyScale.y), 1e-4f)
                : 1f;

            var cars = train.cars;
            // `UpdateAxles` must run before `VerticalG`, because it picks the car whose G is
            // reported.
            var focused = UpdateAxles(train, cars, ear, rigScale);
            PlaceTrainSound(cars, ear, rigScale);

            m_Train.wooden = builder.coasterType == CoasterType.Wooden;
            m_Train.speed = speed;
            m_Train.verticalG = paused || !train.IsRunning ? 1f : VerticalG(train, cars, focused);
            m_Train.launchShare = paused ? 0f : train.LaunchShare;
            m_Train.launchSpeed = train.LaunchSpeed;
            m_Train.brakeShare = paused ? 0f : train.BrakeShare;
            m_TrainSource.volume = volume;

            // The wind speed is zero unless a ride is assigned and reports that it is riding.
            var riding = ride != null && ride.IsRiding;
            m_Wind.speed = riding ? speed : 0f;
            m_WindSource.volume = windVolume;
        }

        /// <summary>Each car contributes two wheel points either side of its centre.</summary>
        int UpdateAxles(TrackTrain train, List<Transform> cars, Vector3 ear, float rigScale)
        {
            // Car and bogie spacing at the scale the synthesiser works in.
            var spacing = train.carSpacing * SegmentTypes.ModelScale;
            var bogie = train.bogieSpacing * SegmentTypes.ModelScale;
            var count = 0;
            var nearest = 0;
            var nearestDistance = float.MaxValue;
            var total = 0f;

            // The loop stops before `count` can pass `MaxAxles`, so with 32 axles at most 16 cars
            // are heard. A null car is skipped but still keeps its index `c`, and so its spacing.
            for (var c = 0; c < cars.Count && count + 2 <= TrainSynth.MaxAxles; c++)
            {
                if (cars[c] == null)
                    continue;
                for (var end = 0; end < 2; end++)
                {
                    // The two wheel points sit half a bogie spacing ahead of and behind the car's
                    // centre along its forward axis, in world units.
                    var wheel = cars[c].position
                                + cars[c].forward * (train.bogieSpacing * (end == 0 ? 0.5f : -0.5f));
                    // For example, with a listener scale of 0.1, a wheel 0.3 m away in the world
                    // counts as 3 m. The gain is then 1/(1 + 3/1.5) = 0.33, and a wheel at the ear
                    // gets a gain of 1.
                    var distance = Vector3.Distance(wheel, ear) / rigScale;
                    var gain = 1f / (1f + distance / 1.5f);

                    // This is the offset behind the train's synth position at which this wheel
                    // pair reads the rails. End 0 of car `c` sits at `c·spacing`, and end 1 sits
                    // one bogie spacing further back.
                    m_Train.axleBehind[count] = c * spacing + end * bogie;
                    m_Train.axleGain[count] = gain;
                    total += gain * gain;
                    count++;

                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        // The car with the wheel nearest the ear becomes the one whose G is heard.
                        // It stays 0 if no car is present.
                        nearest = c;
                    }
                }
            }

            // Constant power whether one wheel pair is carrying the train or twenty.
            var normalise = total > 0f ? 1f / Mathf.Sqrt(total) : 0f;
            // For example, two wheels with gain 0.5 each give a total of 0.5 and a factor of √2,
            // which makes each gain 0.707. The squares then sum to 1.
            for (var i = 0; i < count; i++)
                m_Train.axleGain[i] *= normalise;

            m_Train.axles = count;
            // The car count is at least 1, so the synth's brake share always has cars to scale.
            m_Train.cars = Mathf.Max(1, cars.Count);
            m_Train.carSpacing = spacing;
            return nearest;
        }

        /// <summary>
        /// Puts the train's voice at the point of the train nearest the ear, found on
        /// the line from each car to the next.
        /// </summary>
        void PlaceTrainSound(List<Transform> cars, Vector3 ear, float rigScale)
        {
            // This object's own position is used if no car is present.
            var spot = transform.position;
            var best = float.MaxValue;
            for (var c = 0; c < cars.Count; c++)
            {
                if (cars[c] == null)
                    continue;
                var here = cars[c].position;
                // The last car has no next car, so its segment has zero length and it is tested as
                // a single point.
                var next = c + 1 < cars.Count && cars[c + 1] != null ? cars[c + 1].position : here;
                var segment = next - here;
                // The projection of the ear onto the segment is clamped to [0, 1]. An ear beyond
                // the next car gives 1, which is the next car's position.
                var param = segment.sqrMagnitude > 1e-8f
                    ? Mathf.Clamp01(Vector3.Dot(ear - here, segment) / segment.sqrMagnitude)
                    : 0f;
                var closest = here + segment * param;
                var sqrDistance = (closest - ear).sqrMagnitude;
                if (sqrDistance < best)
                {
                    best = sqrDistance;
                    spot = closest;
                }
            }

            m_TrainSource.transform.position = spot;
            // The falloff distances scale with the rig, so a scaled listener hears the same
            // falloff relative to its own size.
            m_TrainSource.minDistance = 2f * rigScale;
            m_TrainSource.maxDistance = 300f * rigScale;
        }

        float VerticalG(TrackTrain train, List<Transform> cars, int index)
        {
            // This uses scaled time. When `dt` is zero, no car's stored velocity or acceleration
            // changes.
            var dt = Time.deltaTime;
            // The history lists only grow, one entry per car index ever seen.
            while (m_CarVelocities.Count < cars.Count)
            {
                m_CarVelocities.Add(Vector3.zero);
                m_CarAccelerations.Add(Vector3.zero);
            }

            for (var c = 0; c < cars.Count; c++)
            {
                if (cars[c] == null || dt <= 0f)
                    continue;
                // Each car's velocity is its forward axis times the shared train speed. The
                // frame-to-frame difference therefore also includes turning, which is what a loop
                // or a crest adds.
                var velocity = cars[c].forward * train.Velocity;
                var acceleration = (velocity - m_CarVelocities[c]) / dt;
                m_CarVelocities[c] = velocity;
                // This smooths the acceleration exponentially with a time constant of
                // `gSmoothing`. For example, at 90 fps and 0.15 s, each frame moves about 7% of
                // the way to the new value.
                m_CarAccelerations[c] = Vector3.Lerp(
                    m_CarAccelerations[c], acceleration, 1f - Mathf.Exp(-dt / gSmoothing));
            }

            // `index` comes from `UpdateAxles` and is the car nearest the ear.
            if (index >= cars.Count || cars[index] == null)
                return 1f;
            // Gravity is not part of the track physics, and adding it back is what makes
            // a hill or a loop read as the G it puts on a rider.
            return Vector3.Dot(m_CarAccelerations[index] + Vector3.up * train.gravity,
                               cars[index].up) / train.gravity;
        }
    }
}
