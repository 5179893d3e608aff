/*
 * Moves a chain of cars along a spline each LateUpdate and poses every car from the track's
 * frames. In play mode while a run is active, Simulate splits the frame into sub-steps, adds
 * gravity along the cars' average slope, rolling resistance and air drag, then lets per-curve
 * segment settings and the station phase adjust the velocity before advancing the lead car's
 * distance. In any other case the lead car is held at its parking distance. Car i trails the lead
 * car by i × carSpacing and is posed between two points bogieSpacing apart. On closed tracks the
 * station phases loop the train; on open tracks the run stops at the track's end or on rolling
 * back into the station.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Drives a chain of cars along a spline track - a simple physics model rather than
    /// animation: gravity along the track, rolling resistance and air drag, plus per-segment
    /// speed controls (chain lift, brakes, friction wheels, launch).
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(200)]
    public class TrackTrain : MonoBehaviour
    {
        /// <summary>
        /// Must carry a TrackFrames component, or SyncFrames fails and nothing moves; a
        /// TrackSplineConnector on it, if present, supplies per-curve segment settings.
        /// </summary>
        public SplineContainer track;

        [Tooltip("Sets the entry and exit speeds and where the train parks.")]
        public CoasterStation station;
        [Header("Station (full-size)")]
        [Tooltip("How hard the station's tires speed the train up or slow it down, in m/s².")]
        public float stationForce = 3.0f;
        [Tooltip("How gently the train comes to a stop at its parking spot, in m/s².")]
        public float stoppingForce = 1.2f;
        [Tooltip("How long the train waits in the station before going round again, in seconds.")]
        public float dwellTime = 3.0f;

        [Header("Physics")]
        [Tooltip("Gravity in m/s². The track is roughly a 1:16 model, so 9.81 / 16 makes the motion look full-size.")]
        public float gravity = 9.81f / SegmentTypes.ModelScale;
        [Tooltip("Rolling resistance coefficient (fraction of the train's weight). Real coasters are around 0.01 to 0.03.")]
        [Range(0.0f, 0.2f)]
        public float rollingResistance = 0.015f;
        [Tooltip("Air drag: deceleration = drag × speed², per meter.")]
        [Min(0.0f)]
        public float airDrag = 0.003f;
        [Tooltip("Largest physics step, in seconds. Frames longer than this are split into smaller steps.")]
        [Min(0.001f)]
        public float maxStep = 1.0f / 120.0f;

        [Tooltip("Offset along the track's up direction, in meters.")]
        public float heightOffset;

        [Tooltip("Number of cars. A changed count is rebuilt when Play starts.")]
        [Min(1)]
        public int carCount = 4;
        [Tooltip("Distance between neighbouring car centers, in meters. Must match the models' couplers.")]
        public float carSpacing = 0.17f;
        [Tooltip("Distance between a car's front and rear wheel assemblies, in meters.")]
        public float bogieSpacing = 0.12f;
        [Tooltip("How far the lead car's nose reaches ahead of its center, in meters.")]
        public float noseLength = 0.11f;
        [Tooltip("How far each car reaches behind its center (rear coupler included), in meters.")]
        public float tailLength = 0.088f;
        [Header("Cars")]
        [Tooltip("Model for the front car (with the nose).")]
        public GameObject leadCarPrefab;
        [Tooltip("Model for every car after the first.")]
        public GameObject carPrefab;
        [Tooltip("Car models for each coaster type. Types without an entry keep whatever cars the train has.")]
        public List<CarModels> models = new List<CarModels>();

        [System.Serializable]
        public class CarModels
        {
            public CoasterType coasterType;
            public GameObject leadCarPrefab;
            public GameObject carPrefab;
            [Tooltip("Where a seated rider's eyes are, in a car's space: front row first, left to right.")]
            public Vector3[] seats;
            [Tooltip("These cars' spacing, bogie spacing, nose and tail lengths, in meters " +
                     "(see the train's own). Zero keeps the train's current value.")]
            public float carSpacing;
            public float bogieSpacing;
            public float noseLength;
            public float tailLength;
        }

        /// <summary>
        /// Cycle: Leaving pushes the train out until its tail clears the station, Away runs until
        /// it re-enters on a closed track, Arriving brakes to StartDistance, and Waiting dwells
        /// before Leaving again.
        /// </summary>
        enum StationPhase
        {
            Leaving,
            Away,
            Arriving,
            Waiting,
        }

        /// <summary>
        /// Null until SetCoasterType finds a usable entry.
        /// </summary>
        CarModels m_Models;

        public Vector3[] Seats
        {
            get
            {
                if (m_Models == null || m_Models.seats == null || m_Models.seats.Length == 0)
                    return new[] { new Vector3(0.0f, 0.095f, 0.0f) };
                return m_Models.seats;
            }
        }

        /// <summary>
        /// Signed sum of the distance moved since StartRun, never wrapped; the Away phase uses it
        /// so the train's departure doesn't count as an arrival.
        /// </summary>
        float m_Traveled;
        public float Traveled => m_Traveled;

        /// <summary>
        /// Raised only when m_Running actually changes, with its new value.
        /// </summary>
        public event System.Action<bool> RunningChanged;
        public bool IsRunning => m_Running;

        /// <summary>
        /// Index 0 is the lead car; entries can become null if destroyed externally, which
        /// CarsNeedRebuild detects.
        /// </summary>
        public List<Transform> cars = new List<Transform>();

        float m_Distance = -1.0f;           // unscaled; negative means not initialized
        float m_Velocity;                   // unscaled, along the spline
        bool m_Running;
        StationPhase m_Phase;
        float m_DwellTimer;
        public float Distance => m_Distance;
        public float Velocity => m_Velocity;

        // Distance for the lead car so the whole train waits inside the station.
        public float StartDistance => Mathf.Max((carCount - 1) * carSpacing + tailLength,
                                                station != null ? station.ParkDistance : 0.0f);

        /// <summary>
        /// True while the train is parked between laps, not when the run is stopped.
        /// </summary>
        public bool BackInStation => m_Running && m_Phase == StationPhase.Waiting;
        public event System.Action ArrivedInStation;

        /// <summary>
        /// Without a station, the station is taken to end at the lead car's nose at its parking
        /// spot.
        /// </summary>
        float StationLength => station != null ? station.Length : StartDistance + noseLength;

        // Per-curve settings, cached each step. Curve i covers
        // [m_CurveEnds[i-1], m_CurveEnds[i]) on the unscaled spline.
        TrackSplineConnector m_Connector;
        TrackFrames m_Frames;
        /// <summary>
        /// Parallel with m_CurveSettings and rebuilt on every Simulate call from the current
        /// frames.
        /// </summary>
        readonly List<float> m_CurveEnds = new List<float>();
        readonly List<SegmentSettings> m_CurveSettings = new List<SegmentSettings>();

        /// <summary>
        /// Sum of 1/car-count for each car on an active launch; for example, 2 of 4 cars gives 0.5.
        /// </summary>
        public float LaunchShare { get; private set; }   // cars currently in a launch segment
        /// <summary>
        /// Holds the raw segment speed (not divided by ModelScale) of the last launching car, and
        /// is not cleared when launching stops.
        /// </summary>
        public float LaunchSpeed { get; private set; }   // its target speed
        public float BrakeShare { get; private set; }    // cars currently in a brake segment

        void Start()
        {
            // Only in play mode, so the edit-mode LateUpdate just poses whatever cars already
            // exist.
            if (Application.isPlaying && CarsNeedRebuild())
                RebuildCars();
        }

        // True when the car list doesn't match carCount or has lost a car.
        bool CarsNeedRebuild()
        {
            if (cars.Count != carCount)
                return true;
            foreach (var car in cars)
                if (car == null)
                    return true;
            return false;
        }

        // Destroys any existing cars and instantiates carCount of them (the first with
        // leadCarPrefab) under the train, ready for SetCoasterType/placement.
        public void RebuildCars()
        {
            foreach (var car in cars)
                if (car != null)
                {
                    // Destroy is deferred and used in play mode; DestroyImmediate covers edit
                    // mode.
                    if (Application.isPlaying) Destroy(car.gameObject);
                    else DestroyImmediate(car.gameObject);
                }
            cars.Clear();

            for (int i = 0; i < carCount; i++)
            {
                // Uses the lead prefab for car 0, and for every car when carPrefab is null.
                var prefab = i == 0 || carPrefab == null ? leadCarPrefab : carPrefab;
                // Stops early, leaving fewer cars than carCount, so CarsNeedRebuild keeps
                // reporting true.
                if (prefab == null)
                    break;

                var newCar = Instantiate(prefab, transform).transform;
                newCar.name = $"Car {i + 1}";
                cars.Add(newCar);
            }
        }

        // Picks the car models for a coaster type and rebuilds the train when they 
        // changed (new prefabs, or the car count no longer matches). Types without
        // their own models keep the current cars.
        public void SetCoasterType(CoasterType type)
        {
            var found = models.Find(m => m.coasterType == type);
            if (found == null || found.leadCarPrefab == null)
                return;

            m_Models = found;
            // Dimensions are applied even when the prefabs are unchanged and no rebuild happens.
            if (found.carSpacing > 0.0f)
                carSpacing = found.carSpacing;
            if (found.bogieSpacing > 0.0f)
                bogieSpacing = found.bogieSpacing;
            if (found.noseLength > 0.0f)
                noseLength = found.noseLength;
            if (found.tailLength > 0.0f)
                tailLength = found.tailLength;
            // Skips the rebuild only when both prefabs match and every car still exists in the
            // right number.
            if (found.leadCarPrefab == leadCarPrefab && found.carPrefab == carPrefab && !CarsNeedRebuild())
                return;

            leadCarPrefab = found.leadCarPrefab;
            carPrefab = found.carPrefab;
            RebuildCars();
        }

        public void StartRun()
        {
            if (m_Running)
                return;
            // Parks the lead car first; m_Traveled is then zeroed so the Away check only counts
            // distance from this run.
            ResetToStart();
            m_Velocity = 0.0f;
            // Starts in Leaving so the station tires push the train out from rest.
            m_Phase = StationPhase.Leaving;
            m_Traveled = 0.0f;
            m_Running = true;
            RunningChanged?.Invoke(true);
        }

        public void StopRun()
        {
            // Runs even when already stopped, so calling StopRun always re-parks the train.
            ResetToStart();             // also snaps distance back inside the station
            m_Velocity = 0.0f;
            if (!m_Running)
                return;
            m_Running = false;
            RunningChanged?.Invoke(false);
        }

        public void ToggleRun()
        {
            if (m_Running) StopRun();
            else StartRun();
        }

        void LateUpdate()
        {
            if (track == null || cars.Count == 0)
                return;
            var spline = track.Spline;
            if (spline == null || spline.Count < 2)
                return;
            // Bails out when there is no TrackFrames component or it has no curves.
            if (!SyncFrames())
                return;

            float length = m_Frames.Length;
            if (length <= 1e-4f)
                return;

            // In edit mode, when stopped, or before a distance is set, the train is held at its
            // parking spot with no velocity or shares.
            if (!Application.isPlaying || !m_Running || m_Distance < 0.0f)
            {
                ResetToStart();
                m_Velocity = 0.0f;
                LaunchShare = BrakeShare = 0.0f;
            }
            else
            {
                Simulate(spline, length, Time.deltaTime);
            }

            // Cars are posed after the simulation, so they show the state at the end of this
            // frame's last step.
            for (int i = 0; i < cars.Count; i++)
            {
                if (cars[i] != null)
                    PlaceCar(cars[i], m_Distance - i * carSpacing, spline, length);
            }
        }

        void Simulate(Spline spline, float length, float deltaTime)
        {
            CacheSegments(spline);

            // At least one step, even for a zero deltaTime.
            int steps = Mathf.Max(1, Mathf.CeilToInt(deltaTime / maxStep));
            float step = deltaTime / steps;

            // The loop ends early once StopRun clears m_Running partway through a frame.
            for (int i = 0; i < steps && m_Running; i++)
            {
                // Standing in the station: hold still until the dwell timer sends it off again.
                if (m_Phase == StationPhase.Waiting)
                {
                    m_Velocity = 0.0f;
                    LaunchShare = BrakeShare = 0.0f;
                    m_DwellTimer += step;
                    if (m_DwellTimer >= dwellTime)
                        m_Phase = StationPhase.Leaving;
                    continue;
                }
                // Average slope over the train's cars.
                float slope = 0.0f;
                for (int j = 0; j < cars.Count; j++)
                {
                    Evaluate(spline, m_Distance - j * carSpacing, length, out _, out _,
                             out Vector3 tangent);
                    slope += tangent.y;
                }
                slope /= cars.Count;

                // Gravity along the track; rolling resistance scales with the normal force.
                float gravityAccel = -gravity * slope;
                // sqrt(1 − slope²) is the cosine of the pitch when the tangent is unit length, so
                // rolling resistance falls to zero on a vertical section.
                float rollingAccel = rollingResistance * gravity *
                    Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - slope * slope));

                // A train at rest stays put as long as gravity doesn't overcome the friction.
                if (Mathf.Abs(m_Velocity) < 1e-3f && Mathf.Abs(gravityAccel) <= rollingAccel)
                {
                    m_Velocity = 0.0f;
                }
                else
                {
                    // At rest, friction opposes the direction gravity is about to pull; once
                    // moving, it opposes the motion.
                    float sign = Mathf.Abs(m_Velocity) < 1e-3f
                        ? Mathf.Sign(gravityAccel)
                        : Mathf.Sign(m_Velocity);
                    float accel = gravityAccel - sign * rollingAccel - airDrag * m_Velocity * Mathf.Abs(m_Velocity);

                    m_Velocity += accel * step;
                }

                // Segments act after the physics and the station acts last, so the station tires
                // have the final say on speed.
                m_Velocity = ApplySegments(length, m_Velocity, step);
                m_Velocity = ApplyStation(spline.Closed, m_Velocity, step);
                m_Distance += m_Velocity * step;
                m_Traveled += m_Velocity * step;

                if (spline.Closed)
                {
                    // Wraps the lead car round a closed loop; m_Traveled keeps growing.
                    m_Distance = Mathf.Repeat(m_Distance, length);
                }
                else if (m_Distance + noseLength >= length)
                {
                    StopRun();                              // reached the end of the track
                }
                else if (m_Distance <= StartDistance && m_Velocity < 0.0f)
                {
                    StopRun();                              // rolled back into the station
                }
            }
        }

        /// <summary>
        /// Turns curve lengths into cumulative end distances; for example, curves of 2 and 3 give
        /// ends [2, 5]. Without a connector, each curve gets default settings.
        /// </summary>
        void CacheSegments(Spline spline)
        {
            // Curve i spans [m_CurveEnds[i-1], m_CurveEnds[i]) on the unscaled spline.
            if (m_Connector == null)
                m_Connector = track.GetComponent<TrackSplineConnector>();
            int curveCount = m_Frames.CurveCount;
            m_CurveEnds.Clear();
            m_CurveSettings.Clear();
            float accum = 0.0f;
            for (int i = 0; i < curveCount; i++)
            {
                accum += m_Frames.CurveLength(i);
                m_CurveEnds.Add(accum);
                m_CurveSettings.Add(m_Connector != null
                    ? m_Connector.GetCurveSettings(i)
                    : default(SegmentSettings));
            }
        }

        /// <summary>
        /// Linear scan for the first curve end past the distance; with ends [2, 5], a distance of
        /// 3.1 maps to curve 1. Distances at or past the last end use the last curve, and no curves
        /// give default settings.
        /// </summary>
        SegmentSettings SegmentAt(float distance, float length)
        {
            distance = track.Spline.Closed ? Mathf.Repeat(distance, length) : Mathf.Clamp(distance, 0.0f, length);
            for (int i = 0; i < m_CurveEnds.Count; i++)
                if (distance < m_CurveEnds[i])
                    return m_CurveSettings[i];
            return m_CurveSettings.Count > 0
                ? m_CurveSettings[m_CurveSettings.Count - 1]
                : default;
        }

        /// <summary>
        /// Each car samples its own segment and contributes 1/car-count of that segment's force.
        /// Velocity is passed from car to car, so effects compound; for example, with 2 of 4 cars
        /// on brakes, the braking rate is about half the segment's force.
        /// </summary>
        float ApplySegments(float length, float velocity, float deltaTime)
        {
            float weight = 1.0f / cars.Count;
            // Starts at −∞ so that, with no car on a lift, the final Max leaves the velocity
            // unchanged.
            float liftKickoff = float.NegativeInfinity;     // lowest speed a chain lift holds the train at
            float launch = 0.0f;                            // cars currently kicked by a launch segment
            float brake = 0.0f;                             // cars currently slowed by a brake segment

            for (int i = 0; i < cars.Count; i++)
            {
                var segment = SegmentAt(m_Distance - i * carSpacing, length);
                float targetSpeed = segment.speed / SegmentTypes.ModelScale;
                float offset = segment.force / SegmentTypes.ModelScale * deltaTime * weight;

                switch (segment.type)
                {
                    // Chain lift: the train moves at least at the chain's speed.
                    case SegmentType.ChainLift:
                        // The lift is applied as a floor after the loop, so it also drags a
                        // backward-rolling train forward at the chain speed.
                        liftKickoff = Mathf.Max(liftKickoff, targetSpeed);
                        break;

                    // One-sided launch: only speeds the train up, towards its target speed.
                    case SegmentType.Launch:
                        if (velocity < targetSpeed)
                        {
                            velocity = Mathf.Min(velocity + offset, targetSpeed);
                            launch += weight;
                            LaunchSpeed = segment.speed;
                        }
                        break;

                    // Two-sided: squeezes towards its rated speed from either side.
                    case SegmentType.FrictionWheels:
                        velocity = Mathf.MoveTowards(velocity, targetSpeed, offset);
                        break;

                    case SegmentType.Brakes:
                        // Acts on the magnitude of either direction of travel, never slowing below
                        // the target speed; a target of 0 can stop the train.
                        if (Mathf.Abs(velocity) > targetSpeed)
                        {
                            velocity = Mathf.Sign(velocity) *
                                       Mathf.Max(Mathf.Abs(velocity) - offset, targetSpeed);
                            brake += weight;
                        }
                        break;
                }
            }

            LaunchShare = launch;
            BrakeShare = brake;
            return Mathf.Max(velocity, liftKickoff);
        }

        // The station's tires: push the train out, then on its return slow it to a stop
        // at the parking spot, where it waits between runs.
        float ApplyStation(bool closed, float velocity, float deltaTime)
        {
            const float scale = SegmentTypes.ModelScale;
            float progress = stationForce / scale * deltaTime;
            float stationLength = StationLength;
            switch (m_Phase)
            {
                case StationPhase.Leaving:
                    float leaveSpeed = (station != null ? station.exitSpeed : CoasterStation.ExitSpeedRange.defaultValue) / scale;
                    velocity = Mathf.MoveTowards(velocity, leaveSpeed, progress);
                    // Leaves the station once the last car's tail is past the station's length.
                    if (m_Distance - (cars.Count - 1) * carSpacing - tailLength >= stationLength)
                        m_Phase = StationPhase.Away;
                    break;

                case StationPhase.Away:
                    // Arrival needs a closed track, the lead car back within the station moving
                    // forward, and more than a station length traveled in total, so the departure
                    // itself doesn't trigger it.
                    if (closed && m_Distance >= 0.0f && m_Distance < stationLength &&
                        velocity > 0.0f && m_Traveled > stationLength)
                        m_Phase = StationPhase.Arriving;
                    break;

                case StationPhase.Arriving:
                    float entrySpeed = (station != null ? station.entrySpeed : CoasterStation.EntrySpeedRange.defaultValue) / scale;
                    float remaining = StartDistance - m_Distance;
                    // Braking curve: the highest speed that can still stop in the remaining
                    // distance; for example, a deceleration of 0.075 with 0.6 m left gives
                    // sqrt(0.09) = 0.3 m/s. If the train has overshot, remaining is negative and
                    // the target becomes 0.
                    float stopSpeed = Mathf.Sqrt(2.0f * stoppingForce / scale * Mathf.Max(0.0f, remaining));
                    float target = Mathf.Min(entrySpeed, stopSpeed);
                    // v² / (2d) is the deceleration needed to stop within d; taking the larger of
                    // that and the tire rate keeps a fast train from overshooting. The 1e-3 floor
                    // avoids dividing by zero.
                    float maximumProgress = velocity > target
                        ? Mathf.Max(progress, velocity * velocity / (2.0f * Mathf.Max(remaining, 1e-3f)) * deltaTime)
                        : progress;
                    velocity = Mathf.MoveTowards(velocity, target, maximumProgress);

                    // Snaps onto the exact spot when it is close enough or has crept to a stop
                    // just short of it.
                    if (remaining <= 5e-4f || (remaining < 1e-2f && velocity < 1e-3f))
                    {
                        m_Distance = StartDistance;
                        velocity = 0.0f;
                        m_Phase = StationPhase.Waiting;
                        m_DwellTimer = 0.0f;
                        ArrivedInStation?.Invoke();
                    }
                    break;
            }
            return velocity;
        }

        // Parks the lead car at StartDistance, kept short of the track's end. StopRun
        // calls this, so do not call StopRun from here.
        public void ResetToStart()
        {
            float length = SyncFrames() ? m_Frames.Length : 0.0f;
            // For example, on a 0.5 m track with a 0.11 nose the lead car parks at no more than
            // 0.389. Without frames the length is 0, so it parks at 0.
            m_Distance = Mathf.Min(StartDistance, Mathf.Max(0.0f, length - noseLength - 1e-3f));
        }

        bool SyncFrames()
        {
            if (track == null)
                return false;
            if (m_Frames == null)
                m_Frames = track.GetComponent<TrackFrames>();
            if (m_Frames == null)
                return false;
            // Syncs on every call, including once per LateUpdate and on each ResetToStart.
            m_Frames.Sync();
            return m_Frames.CurveCount > 0;
        }

        void PlaceCar(Transform car, float distance, Spline spline, float length)
        {
            float halfBogie = bogieSpacing * 0.5f;

            Evaluate(spline, distance + halfBogie, length, out var front, out var frontUp, out var tangent);
            Evaluate(spline, distance - halfBogie, length, out var rear, out var rearUp, out _);

            Vector3 direction = front - rear;
            // Falls back to the front point's tangent when the two sample points coincide.
            direction = direction.sqrMagnitude > 1e-8f ? direction.normalized : tangent;

            Vector3 up = frontUp + rearUp;
            // Averaging the two up vectors rolls the car smoothly through changes in banking.
            up = (up.sqrMagnitude > 1e-8f ? up.normalized : Vector3.up);

            Vector3 position = (front + rear) * 0.5f + up * heightOffset;
            var rotation = Quaternion.LookRotation(direction, up);
            car.SetPositionAndRotation(position, rotation);
        }

        void Evaluate(Spline spline, float distance, float length,
                      out Vector3 position, out Vector3 up, out Vector3 tangent)
        {
            // Frames are in the track's local space; the track transform turns them into world
            // position and directions.
            TrackFrames.Frame frame = m_Frames.FrameAt(distance);
            var tr = track.transform;
            position = tr.TransformPoint(frame.position);
            up = tr.TransformDirection(frame.up);
            tangent = tr.TransformDirection(frame.forward);
        }
    }
}
