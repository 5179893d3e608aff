using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Grows and shrinks the track while it's being built.
    /// </summary>
    [DefaultExecutionOrder(-10)]
    public class TrackBuilder : MonoBehaviour
    {
        [Header("Pieces")]
        public TrackSplineConnector connector;
        /// <summary>The station root. It's always kept level and can't be removed.</summary>
        [Tooltip("The station root. It's always kept level and can't be removed.")]
        public Transform station;
        public Transform stationEntry;
        public Transform stationExit;
        /// <summary>Spawned for each new segment.</summary>
        [Tooltip("Spawned for each new segment.")]
        public GameObject anchorPrefab;
        public List<Transform> anchors = new List<Transform>();
        /// <summary>True when the last piece is connected back into the station.</summary>
        [Tooltip("True when the last piece is connected back into the station.")]
        public bool closed;
        /// <summary>The link button appears when the last piece is within this distance of the station entry, in meters.</summary>
        [Tooltip("The link button appears when the last piece is within this distance of the station entry, in meters.")]
        public float linkDistance = 0.6f;
        /// <summary>How high above the joint the link button floats, in meters.</summary>
        [Tooltip("How high above the joint the link button floats, in meters.")]
        public float linkHeight = 0.15f;

        /// <summary>How far past the last piece the buttons float, in meters.</summary>
        [Tooltip("How far past the last piece the buttons float, in meters.")]
        public float buttonDistance = 0.3f;
        /// <summary>Sideways gap between the add and remove buttons, in meters.</summary>
        [Tooltip("Sideways gap between the add and remove buttons, in meters.")]
        public float buttonSpacing = 0.18f;

        [Header("Buttons")]
        public TrackEndButton addButton;
        public TrackEndButton removeButton;
        public TrackEndButton linkButton;
        /// <summary>Type and settings given to the next segment added (or the one that closes the loop).</summary>
        [Tooltip("Type and settings given to the next segment added (or the one that closes the loop).")]
        public SegmentSettings nextSegment;
        /// <summary>Distance from the last piece to a newly added arrow, in meters.</summary>
        [Header("New segments")]
        [Tooltip("Distance from the last piece to a newly added arrow, in meters.")]
        public float segmentLength = 0.8f;
        /// <summary>New arrows are kept at least this high above the ground, unless
        /// the track is already lower.</summary>
        [Tooltip("New arrows are kept at least this high above the ground, unless the track is already lower.")]
        public float minHeight = 0.15f;
        /// <summary>Smooths the track's bends and banking across the arrows. Saved with each coaster; change it with SetSmoothing.</summary>
        [Tooltip("Smooths the track's bends and banking across the arrows. Saved with each coaster; change it with SetSmoothing.")]
        [SerializeField] bool m_Smoothing = true;
        public bool Smoothing => m_Smoothing;
        /// <summary>While this train is on a test run, the arrows and buttons are hidden.</summary>
        [Tooltip("While this train is on a test run, the arrows and buttons are hidden.")]
        public TrackTrain train;
        /// <summary>Raised after a segment is added, removed, or changed.</summary>
        public event System.Action SegmentsChanged;

        /// <summary>Kind of coaster. Change it with SetCoasterType, which checks the track fits first.</summary>
        [Tooltip("Kind of coaster. Change it with SetCoasterType, which checks the track fits first.")]
        public CoasterType coasterType;

        Camera m_Camera;
        TrackSupports m_Supports;
        XRGrabInteractable m_StationGrab;
        readonly List<Transform> m_Points = new List<Transform>();

        public Transform LastPiece => anchors.Count > 0 ? anchors[anchors.Count - 1] : stationExit;

        // Edits happen only outside a test run and in coaster edit mode.
        public bool Editing => (train == null || !train.IsRunning) && EditModes.Current == EditMode.Coaster && EditModes.CanEdit;

        void OnEnable()
        {
            // These match the unsubscribes in OnDisable, so enabling again never subscribes twice.
            if (addButton) addButton.Pressed += AddSegment;
            if (removeButton) removeButton.Pressed += RemoveSegment;
            if (linkButton) linkButton.Pressed += ToggleLink;
            ApplySmoothing();
            SyncConnector();
            ApplyCoasterType();
        }

        /// <summary>Apply the coaster type: pass its style on, and move the arrows
        /// along with the station exit when the station is flipped for an inverted coaster.</summary>
        void ApplyCoasterType()
        {
            TrackStyle style = CoasterTypes.Get(coasterType).style;

            if (connector &&
                connector.TryGetComponent<TrackMeshBuilder>(out TrackMeshBuilder meshBuilder))
            {
                meshBuilder.style = style;
                meshBuilder.MarkDirty();
            }

            if (train) train.SetCoasterType(coasterType);

            if (!station || !station.TryGetComponent<CoasterStation>(out CoasterStation coasterStation) ||
                !stationExit) return;

            // SetInverted can move the exit, so its height is read before and after to find how
            // far every arrow must follow. Saved starts shift too, or a later restore would put
            // the point back at the old height.
            float before = stationExit.position.y;
            coasterStation.SetInverted(style == TrackStyle.InvertedBM);
            float shift = stationExit.position.y - before;
            // A shift this small counts as none, which skips a rebuild when the station didn't
            // actually flip.
            if (Mathf.Abs(shift) <= 0.00001f) return;

            foreach (Transform anchor in anchors)
            {
                anchor.position += Vector3.up * shift;
                if (anchor.TryGetComponent<TrackPiece>(out TrackPiece piece) && piece.hasSavedStart)
                    piece.savedStart.position += Vector3.up * shift;
            }
            SyncConnector();
        }

        void OnDisable()
        {
            if (addButton) addButton.Pressed -= AddSegment;
            if (removeButton) removeButton.Pressed -= RemoveSegment;
            if (linkButton) linkButton.Pressed -= ToggleLink;
        }

        void LateUpdate()
        {
            // Keep the station level, no matter how it's grabbed or turned.
            if (station)
                station.rotation = LevelGrabTransformer.Flatten(station.rotation);

            Settle();
            ShowAnchors(Editing);
            PlaceButtons();

            // The grab component is found lazily, since the station may be assigned after
            // OnEnable.
            if (!m_StationGrab && station)
                station.TryGetComponent(out m_StationGrab);
            if (m_StationGrab)
            {
                // The station can only be picked up, moved or turned in coaster mode.
                // While it's being handled, finish the grab before switching it off.
                bool canGrab = EditModes.Current == EditMode.Coaster;
                // Switching the grab off while it's held would cut the grab; it waits until the
                // station is let go.
                if (m_StationGrab.enabled != canGrab && !m_StationGrab.isSelected)
                    m_StationGrab.enabled = canGrab;
            }

            if (m_Supports == null && connector)
                connector.TryGetComponent(out m_Supports);
            if (m_Supports)
                m_Supports.Hold = IsHeld(station) || anchors.Exists(IsHeld);
        }

        static bool IsHeld(Transform point)
        {
            return point != null && point.TryGetComponent(out XRGrabInteractable grab) && grab.isSelected;
        }

        /// <summary>Show or hide the arrows.</summary>
        void ShowAnchors(bool visible)
        {
            foreach (Transform anchor in anchors)
                if (anchor != null && anchor.gameObject.activeSelf != visible)
                    anchor.gameObject.SetActive(visible);
        }

        /// <summary>True when the last piece is close enough to the station to link back.</summary>
        public bool CanLink => !closed && anchors.Count > 0 && stationEntry &&
                               Vector3.Distance(LastPiece.position, stationEntry.position) <= linkDistance;

        public void ToggleLink()
        {
            if (closed)
            {
                // Unlinking puts the last arrow back where it was before the closing segment
                // reshaped it.
                RestoreStart(GetOrAddPiece(stationEntry));
                closed = false;
            }
            else if (CanLink)
            {
                // Set before SyncConnector so the connector and m_Points treat the entry as the
                // last segment's end; SaveStart then finds the last arrow through StartOf's
                // wraparound. hasSavedStart is cleared first so a stale pose from an earlier link
                // isn't kept.
                closed = true;

                // The entry piece carries the settings and pose of the next segment.
                TrackPiece entry = GetOrAddPiece(stationEntry);
                entry.segment = nextSegment;
                entry.hasSavedStart = false;
                SyncConnector();
                SaveStart(entry);
                // Settle runs only once the loop is registered, so the closing segment is pulled
                // within its rules right away.
                Settle();
            }
            else return;

            SyncConnector();
            NotifySegmentsChanged();
        }

        /// <summary>Extend the track by one segment along the last piece's direction.</summary>
        public void AddSegment()
        {
            if (anchorPrefab == null || closed) return;

            Transform previous = LastPiece;
            SegmentTypeInfo rule = CoasterTypes.Rule(coasterType, nextSegment.type);
            Pose previousPose = new Pose(previous.position, previous.rotation);

            // The previous pose is copied first, so when the new segment is constrained its saved
            // start is the last arrow's pose before the clamp. Removing that segment later
            // restores it. The station exit is never clamped or saved.
            if (rule.Constrained && anchors.Contains(previous))
                previous.rotation = SegmentConstraints.ClampAngles(previous.rotation, rule);

            Vector3 position = previous.position + previous.forward * segmentLength;

            // Keep the new piece above the ground.
            // Track already lower than that is left where it was.
            float ground = CoasterTerrain.GroundBelowOr(0f, position.x, previous.position.y, position.z) +
                           minHeight + CoasterTypes.Get(coasterType).hangDepth;
            // Example: the ground below is 0, minHeight 0.15 and hangDepth 0, so ground is 0.15.
            // With the previous piece at 1.0 and the new point aimed at 0.05, the point lifts to
            // 0.15. With the previous piece at 0.1, the floor is min(0.15, 0.1) = 0.1, so track
            // already low isn't pushed higher.
            position.y = Mathf.Max(position.y, Mathf.Min(ground, previous.position.y));

            Transform point = Object.Instantiate(
                anchorPrefab, position, previous.rotation, transform).transform;
            // Anchors are numbered from 1 in build order.
            point.name = "Anchor " + (anchors.Count + 1);

            TrackPiece piece = GetOrAddPiece(point);
            piece.segment = nextSegment;
            piece.hasSavedStart = false;

            if (rule.Constrained && anchors.Contains(previous))
            {
                piece.savedStart = previousPose;
                piece.hasSavedStart = true;
            }
            anchors.Add(point);

            SyncConnector();
            Settle();
            NotifySegmentsChanged();
        }

        /// <summary>Remove the last segment.</summary>
        public void RemoveSegment()
        {
            if (anchors.Count == 0 || closed) return;

            Transform last = anchors[anchors.Count - 1];
            // The start is restored before the arrow leaves the list, while StartOf can still find
            // the point before it.
            RestoreStart(last.GetComponent<TrackPiece>());
            anchors.RemoveAt(anchors.Count - 1);

            // The connector is rebuilt before Destroy, because Destroy only takes effect at the
            // end of the frame.
            SyncConnector();
            Object.Destroy(last.gameObject);
            NotifySegmentsChanged();
        }

        /// <summary>Replace a segment's type, keeping its place in the track.</summary>
        public void SetSegmentType(TrackPiece piece, SegmentType type)
        {
            if (piece == null || piece.segment.type == type) return;
            if (!CoasterTypes.Get(coasterType).Allows(type)) return;

            // The old type's reshape is undone first, so the new type is applied from the
            // unreshaped start.
            RestoreStart(piece);

            piece.segment = SegmentSettings.Default(type);
            SaveStart(piece);
            Settle();
            NotifySegmentsChanged();
        }

        /// <summary>Remember where this piece starts, before its path is reshaped.</summary>
        void SaveStart(TrackPiece piece)
        {
            Transform from = StartOf(piece.transform);
            // A start is saved once and never overwritten until RestoreStart clears it, so a later
            // reshape can't replace the first, unreshaped pose. Station points are skipped because
            // they aren't in anchors.
            if (piece.hasSavedStart || from == null || !anchors.Contains(from) || !Rule(piece).Constrained)
                return;

            piece.savedStart = new Pose(from.position, from.rotation);
            piece.hasSavedStart = true;
        }

        /// <summary>Put a segment's start back where it was before its path was reshaped.</summary>
        void RestoreStart(TrackPiece piece)
        {
            if (piece == null || !piece.hasSavedStart) return;
            // Cleared before moving the start, so a second call does nothing even when the start
            // point is gone.
            piece.hasSavedStart = false;

            Transform from = StartOf(piece.transform);
            if (from != null && anchors.Contains(from))
                from.SetPositionAndRotation(piece.savedStart.position, piece.savedStart.rotation);
        }

        /// <summary>The point a piece runs from. On a closed loop, the first piece runs back from the last one.</summary>
        Transform StartOf(Transform end)
        {
            // Index 0 is the station entry, so only a closed loop gives it a start, the last
            // arrow. Index 0 on an open track, or a point not in the list, gives null.
            int i = m_Points.IndexOf(end);
            if (i > 0) return m_Points[i - 1];
            if (i == 0 && closed && m_Points.Count > 1) return m_Points[m_Points.Count - 1];
            return null;
        }

        /// <summary>Replace one segment's settings.</summary>
        public void SetSegmentSettings(TrackPiece piece, SegmentSettings settings)
        {
            if (piece == null) return;
            // The type always stays the piece's own; only SetSegmentType changes it.
            settings.type = piece.segment.type;
            piece.segment = settings;
            NotifySegmentsChanged();
        }

        /// <summary>Change what the next added segment will be.</summary>
        public void SetNextSegmentType(SegmentType type)
        {
            if (nextSegment.type == type) return;
            if (!CoasterTypes.Get(coasterType).Allows(type)) return;

            nextSegment = SegmentSettings.Default(type);
            NotifySegmentsChanged();
        }

        /// <summary>
        /// Change the coaster type. Not every type can handle every track, so this checks the
        /// segments already built against the new type first, and reports the first
        /// problem instead of changing anything when they don't fit.
        /// </summary>
        public bool SetCoasterType(CoasterType type, out string reason, out TrackPiece offender)
        {
            CoasterTypeInfo info = CoasterTypes.Get(type);
            offender = null;

            if (type == coasterType)
            {
                reason = null;
                return true;
            }

            if (!info.available)
            {
                reason = $"{info.name} coasters are coming soon.";
                return false;
            }

            List<string> problems = FindProblems(info, out offender);
            if (problems.Count > 0)
            {
                reason = $"Can't switch to {info.name}: {problems[0]}";
                // Example: with 3 problems the reason ends in "(and 2 more problems)"; with 2 it
                // ends in "(and 1 more problem)".
                if (problems.Count > 1) reason += $" (and {problems.Count - 1} more " +
                                                  $"{(problems.Count == 2 ? "problem" : "problems")})";
                return false;
            }

            coasterType = type;
            // A next segment type the new coaster doesn't allow falls back to the default
            // settings.
            if (!info.Allows(nextSegment.type)) nextSegment = default;
            ApplyCoasterType();

            reason = null;
            // The track is settled under the new type's rules before listeners hear of the change.
            Settle();
            NotifySegmentsChanged();
            return true;
        }

        /// <summary>Every existing segment that this coaster type can't handle, in
        /// the order the track runs. <paramref name="first"/> is set to the first
        /// offending piece, without moving anything.</summary>
        List<string> FindProblems(CoasterTypeInfo info, out TrackPiece first)
        {
            bool limits = GameSettings.TrackLimits;
            var problems = new List<string>();
            first = null;

            int count = m_Points.Count;
            // Segment i runs from point i to point i+1; segment 0 (entry to exit) is the station
            // itself and is skipped. An open track stops one short, while a closed one wraps so
            // the last arrow runs into the station entry through the modulo.
            int last = closed ? count : count - 1;

            for (int i = 1; i < last; i++)
            {
                Transform from = m_Points[i];
                Transform to = m_Points[(i + 1) % count];

                if (!to.TryGetComponent<TrackPiece>(out TrackPiece piece)) continue;

                // Pieces are numbered from 1, starting with the segment out of the station exit.
                string where = "piece " + i;
                int before = problems.Count;

                if (!info.Allows(piece.segment.type))
                    problems.Add($"{where} is a {SegmentTypes.Get(piece.segment.type).name.ToLower()}, " +
                                 $"which {info.name.ToLower()} coasters don't have.");

                // Arrow angles are only checked on arrows; the station entry closing a loop is
                // skipped. Each limit gets half a degree of slack, so angles that only just round
                // past it are allowed.
                if (limits && anchors.Contains(to))
                {
                    SegmentConstraints.Decompose(to.rotation, out float pitch, out float yaw, out float roll);

                    // Only a coaster whose roll limit stops short of upside down can't invert.
                    if (info.maxRoll <= 90f && Mathf.Abs(roll) > 90.5f)
                        problems.Add($"{where} goes upside down. {info.name} coasters can't invert.");
                    else if (Mathf.Abs(roll) > info.maxRoll + 0.5f)
                        problems.Add($"{where} banks {Mathf.Abs(roll):0}°, more than the " +
                                     $"{info.maxRoll:0}° {info.name.ToLower()} limit.");
                    else if (Mathf.Abs(pitch) > info.maxPitch + 0.5f)
                        problems.Add($"{where} is {Mathf.Abs(pitch):0}° steep, more than the " +
                                     $"{info.maxPitch:0}° {info.name.ToLower()} limit.");
                }

                // The curve between two arrows can be steeper than either arrow,
                // so check its steepest slope too when nothing else is wrong with the piece.
                if (limits && problems.Count == before && info.maxPitch < 90f)
                {
                    float steepest = SegmentConstraints.SteepestSlope(
                        new Pose(to.position, to.rotation),
                        new Pose(from.position, from.rotation),
                        true, TangentScale);

                    if (steepest > info.maxPitch + 0.5f)
                        problems.Add($"{where} gets {steepest:0}° steep, more than the " +
                                     $"{info.maxPitch:0}° {info.name.ToLower()} limit.");
                }

                // The first problem piece is kept, even when later pieces also have problems.
                if (problems.Count > before && first == null) first = piece;
            }

            return problems;
        }

        /// <summary>Turn smoothing on or off for the whole track.</summary>
        public void SetSmoothing(bool on)
        {
            if (m_Smoothing == on) return;
            m_Smoothing = on;
            ApplySmoothing();
            SyncConnector();
            NotifySegmentsChanged();
        }

        /// <summary>Push the track-wide flag to the connector and the banking.</summary>
        void ApplySmoothing()
        {
            if (connector == null) return;
            connector.smooth = m_Smoothing;
            if (connector.TryGetComponent<TrackFrames>(out TrackFrames frames))
                frames.smoothRoll = m_Smoothing;
        }

        /// <summary>Rebuild the point list, and the pieces with it.</summary>
        public void SyncConnector()
        {
            // Arrows destroyed elsewhere are dropped here. A closed track with no arrows left
            // opens again.
            anchors.RemoveAll(a => a == null);
            if (anchors.Count == 0) closed = false;

            m_Points.Clear();
            // The list order is entry, exit, then arrows. ConstrainAnchor, StartOf and Settle all
            // rely on that order.
            if (stationEntry) m_Points.Add(stationEntry);
            if (stationExit) m_Points.Add(stationExit);
            m_Points.AddRange(anchors);

            // Every end point gets a TrackPiece so its segment settings can be read. The station
            // exit only starts segments, so it gets none.
            foreach (Transform anchor in anchors) GetOrAddPiece(anchor);
            if (stationEntry) GetOrAddPiece(stationEntry);

            if (connector == null) return;
            connector.anchors = m_Points.ToArray();
            connector.closed = closed;
            connector.Rebuild();
        }

        public void NotifySegmentsChanged()
        {
            if (connector != null && connector.TryGetComponent<TrackMeshBuilder>(out TrackMeshBuilder meshBuilder))
                meshBuilder.MarkDirty();
            SegmentsChanged?.Invoke();
        }

        float TangentScale => connector != null ? connector.tangentScale : 0.33f;

        static TrackPiece GetOrAddPiece(Transform point)
        {
            return point.TryGetComponent<TrackPiece>(out TrackPiece piece) ? piece : point.gameObject.AddComponent<TrackPiece>();
        }

        SegmentTypeInfo RuleEndingAt(Transform point)
        {
            if (point == null || !point.TryGetComponent<TrackPiece>(out TrackPiece piece)) return null;
            return Rule(piece);
        }

        SegmentTypeInfo Rule(TrackPiece piece)
        {
            return CoasterTypes.Rule(coasterType, piece.segment.type);
        }

        /// <summary>Constrain an arrow's pose to the rules of the segments on
        /// either side of it.</summary>
        public Pose ConstrainAnchor(Transform anchor, Pose pose)
        {
            int i = m_Points.IndexOf(anchor);
            // Indices 0 and 1 are the station entry and exit; they're moved only with the station.
            if (i < 2) return pose; // the station points

            int count = m_Points.Count;
            Transform previous = m_Points[i - 1];
            Transform next = i + 1 < count ? m_Points[i + 1]
                          : closed ? m_Points[0] : null;

            // The path will change now, so where this segment starts is decided again.
            if (next != null && next.TryGetComponent<TrackPiece>(out TrackPiece nextPiece))
                nextPiece.hasSavedStart = false;

            SegmentTypeInfo incomingRule = RuleEndingAt(anchor);   // the segment into this arrow
            SegmentTypeInfo outgoingRule = next != null ? RuleEndingAt(next) : null; // the segment out of it

            pose = SegmentConstraints.Constrain(
                pose,
                incomingRule,
                new Pose(previous.position, previous.rotation),
                outgoingRule,
                next != null ? new Pose(next.position, next.rotation) : default,
                TangentScale);

            // Hanging coasters are kept far enough above the ground.
            float hangDepth = CoasterTypes.Get(coasterType).hangDepth;
            if (hangDepth > 0f)
            {
                float ground = CoasterTerrain.GroundBelowOr(0f, pose.position.x, pose.position.y, pose.position.z);
                Vector3 position = pose.position;
                // Hanging track is lifted to hangDepth above the ground below it.
                position.y = Mathf.Max(position.y, ground + hangDepth);
                pose.position = position;
            }

            return pose;
        }

        /// <summary>Pull the points of every constrained segment back within its rules.</summary>
        void Settle()
        {
            int count = m_Points.Count;
            int last = closed ? count : count - 1;

            // Same walk as FindProblems: start at the exit, and wrap back to the entry only when
            // closed. With 2 points and an open track the loop doesn't run.
            for (int i = 1; i < last; i++)
            {
                Transform from = m_Points[i];
                Transform to = m_Points[(i + 1) % count];

                SegmentTypeInfo rule = RuleEndingAt(to);
                if (rule == null || !rule.Constrained) continue;

                // Held arrows and station points aren't free. When neither end of a segment is
                // free, it's left alone.
                bool fromFree = IsFree(from);
                bool toFree = IsFree(to);

                // Clamp the angles of both free ends to this segment's limits.
                if (fromFree) SetRotation(from, SegmentConstraints.ClampAngles(from.rotation, rule));
                if (toFree)   SetRotation(to,   SegmentConstraints.ClampAngles(to.rotation,   rule));

                // Move the end if it's free; otherwise move the start.
                if (toFree)
                    SetPose(to, SegmentConstraints.ConstrainTo(
                        new Pose(to.position, to.rotation),
                        new Pose(from.position, from.rotation),
                        rule, poseIsEnd: true, TangentScale));
                else if (fromFree)
                    SetPose(from, SegmentConstraints.ConstrainTo(
                        new Pose(from.position, from.rotation),
                        new Pose(to.position, to.rotation),
                        rule, poseIsEnd: false, TangentScale));
            }
        }

        /// <summary>True when a point can be moved implicitly: an arrow nobody is holding.</summary>
        bool IsFree(Transform point)
        {
            // A null point, or one not in anchors, counts as not free.
            if (point == stationEntry || point == stationExit || !anchors.Contains(point)) return false;
            return !IsHeld(point);
        }

        static void SetRotation(Transform point, Quaternion rotation)
        {
            // Changes under this threshold are ignored, so the transform isn't written every frame
            // for noise.
            if (Quaternion.Angle(point.rotation, rotation) <= 0.01f) return;
            point.rotation = rotation;
        }

        static void SetPose(Transform point, Pose pose)
        {
            // This is a squared length, so the threshold is a distance of 0.00001 m.
            if ((point.position - pose.position).sqrMagnitude > 0.0000000001f) point.position = pose.position;
            SetRotation(point, pose.rotation);
        }

        /// <summary>Float the buttons just past the last arrow and face the player.</summary>
        void PlaceButtons()
        {
            Transform last = LastPiece;
            if (last == null) return;

            // Sideways along the level, whatever the track's banking.
            Quaternion flat = LevelGrabTransformer.Flatten(last.rotation);
            Vector3 ahead = last.position + last.forward * buttonDistance;
            Vector3 sideways = flat * Vector3.right * (buttonSpacing * 0.5f);

            if (m_Camera == null) m_Camera = Camera.main;

            // Only while the track can be edited; the link button only once the
            // last piece is close enough to the station to join it back up.
            bool editing = Editing;
            bool canAdd  = editing && !closed;
            // The add button moves left only when the remove button shows beside it; otherwise
            // it's centered.
            bool canRemove = editing && !closed && anchors.Count > 0;
            bool canLink = editing && (closed || CanLink);

            // The link button sits over the joint, a little above the track.
            if (SetVisible(addButton, canAdd))
                PlaceButton(addButton.transform, canRemove ? ahead - sideways : ahead);
            if (SetVisible(removeButton, canRemove))
                PlaceButton(removeButton.transform, ahead + sideways);
            if (SetVisible(linkButton, canLink))
            {
                // Only reached when canLink is true. That means closed or CanLink, and closed
                // needs at least one arrow.
                Vector3 joint = (last.position + stationEntry.position) * 0.5f;
                PlaceButton(linkButton.transform, joint + Vector3.up * linkHeight);
            }
        }

        static bool SetVisible(TrackEndButton button, bool visible)
        {
            if (button == null) return false;
            if (button.gameObject.activeSelf != visible) button.gameObject.SetActive(visible);
            return visible;
        }

        void PlaceButton(Transform button, Vector3 position)
        {
            button.position = position;
            if (m_Camera == null) return;

            Vector3 toCamera = m_Camera.transform.position - position;
            toCamera.y = 0f;
            // The direction is flattened, so buttons stay upright. A camera straight above skips
            // the turn.
            if (toCamera.sqrMagnitude > 0.000001f)
                button.rotation = Quaternion.LookRotation(-toCamera, Vector3.up);
        }
    }
}
