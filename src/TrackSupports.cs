using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Splines;
using Debug = UnityEngine.Debug;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Generates structures that hold the track up: steel columns, or, for wooden track, bents of
    /// posts with ledgers, knee braces and girts.
    ///
    /// Every piece is tested against the space the train sweeps around the sampled track before it
    /// is placed. A column that cannot stand under the track tries either side of it, up to five
    /// placements, and a brace that is in the way is left out.
    ///
    /// Everything is one mesh: columns in slot 0, concrete footings in slot 1, wood in slot 2.
    ///
    /// The editor rebuilds every frame, so whatever changes shows at once. In play, rebuilds are
    /// throttled, and while the session holds the supports, changed curves are hidden instead.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(120)]
    [RequireComponent(typeof(SplineContainer), typeof(TrackFrames))]
    public class TrackSupports : MonoBehaviour
    {
        /// <summary>
        /// While the track keeps changing (an arrow being dragged), rebuild at most this often, in
        /// seconds. Fitting a structure around its neighbours makes a rebuild the most expensive step
        /// of editing, so the first change rebuilds immediately and the rest wait a moment;
        /// generation is deterministic, so nothing changes once the edit settles.
        /// </summary>
        [Tooltip("While the track keeps changing (an arrow being dragged), rebuild at most this often, in seconds.")]
        [Min(0f)] public float minRebuildInterval = 0.1f;

        [Header("Clearance (meters, in the track's frame)")]
        [Tooltip("Half the width of the space the train sweeps through.")]
        public float envelopeHalfWidth = 0.075f;
        [Tooltip("How far below the rails the train reaches (wheels). The spine is below this, so arms can meet it.")]
        public float envelopeBelow = 0.028f;
        [Tooltip("How far above the rails the train reaches (riders' heads).")]
        public float envelopeAbove = 0.14f;

        [Header("Clearance on inverted track (the train hangs below the rails)")]
        public float invertedEnvelopeHalfWidth = 0.09f;
        [Tooltip("How far below the rails the hanging train reaches (riders' feet).")]
        public float invertedEnvelopeBelow = 0.17f;
        [Tooltip("How far above the rails the hanging train reaches (wheels). The spine is above this, so arms can meet it.")]
        public float invertedEnvelopeAbove = 0.018f;

        /// <summary>Distance between track samples used for clearance checks.</summary>
        [Tooltip("Distance between track samples used for clearance checks.")]
        [Min(0.005f)] public float sampleSpacing = 0.03f;

        [Header("Steel columns")]
        [Tooltip("Target distance between columns along the track.")]
        [Min(0.05f)] public float columnSpacing = 0.36f;
        public float columnRadius = 0.009f;
        [Tooltip("Extra column radius per meter of height, so tall columns are thicker.")]
        public float columnRadiusPerMeter = 0.006f;
        public float maxColumnRadius = 0.016f;
        [Range(6, 24)] public int columnSides = 10;
        [Tooltip("How far a column moves out to the side when the track above or below is in the way.")]
        public float sideOffset = 0.13f;
        /// <summary>Track closer to the ground than this gets no column.</summary>
        [Tooltip("Track closer to the ground than this gets no column.")]
        public float minColumnHeight = 0.015f;

        [Header("Wooden bents")]
        [Tooltip("Target distance between bents along the track (about 9 ft at full size).")]
        [Min(0.03f)] public float bentSpacing = 0.17f;
        [Tooltip("Thickness of the posts.")]
        public float postSize = 0.008f;
        [Tooltip("Thickness of girts and braces.")]
        public float braceSize = 0.0045f;
        [Tooltip("Height of the ledger under the ties.")]
        public float ledgerSize = 0.007f;
        [Tooltip("How far the ledgers reach past the posts.")]
        public float ledgerOverhang = 0.012f;
        [Tooltip("Vertical distance between girts (about 9 ft at full size).")]
        [Min(0.03f)] public float girtSpacing = 0.15f;
        [Tooltip("How much the posts lean outward, per meter of height.")]
        public float batter = 0.06f;

        [Tooltip("Track mesh this structure belongs to: its style picks the support style, and its dimensions are used for fitting.")]
        public TrackMeshBuilder trackMesh;
        [Tooltip("Renderer for the supports. Needs three materials: steel, concrete, wood.")]
        public MeshFilter output;
        [Tooltip("World height of the ground the supports stand on.")]
        public float groundHeight;

        private const int k_SteelSlot = 0;
        private const int k_ConcreteSlot = 1;
        private const int k_WoodSlot = 2;
        private const float k_Cell = 0.1f;
        // The later side tries reach this many side offsets out.
        private const float k_FarSideReach = 1.8f;

        private readonly List<CurveData> m_Curves = new List<CurveData>();
        private readonly List<Sample> m_Samples = new List<Sample>();
        private readonly Dictionary<long, List<int>> m_Grid = new Dictionary<long, List<int>>();
        private readonly List<Bounds> m_NewTrackBounds = new List<Bounds>();
        private readonly MeshBuilder m_Combined = new MeshBuilder();

        private SplineContainer m_Container;
        private TrackFrames m_Frames;
        private Mesh m_Mesh;
        private SupportStyle m_BuiltStyle = (SupportStyle)(-1);
        private bool m_BuiltInverted;
        private float m_LastBuildTime = float.NegativeInfinity;
        private int m_BuiltTerrainVersion = -1;
        private float m_GroundY;

        /// <summary>Terrain version folded into the build key; 0 while there is no terrain.</summary>
        private static int TerrainVersion => CoasterTerrain.Active == null ? 0 : CoasterTerrain.Active.Version;

        /// <summary>Ground below a point given relative to this object, falling back to the flat groundHeight.</summary>
        private float GroundAt(Vector3 point)
        {
            Vector3 world = transform.position + point;
            return CoasterTerrain.GroundBelowOr(groundHeight, world.x, world.y, world.z) - transform.position.y;
        }

        /// <summary>
        /// What stands under this track, derived from its trackMesh: wooden track gets a frame of
        /// bents, steel track gets columns, anything else gets none. Derived rather than stored so
        /// the two are always consistent.
        /// </summary>
        public SupportStyle Style =>
            trackMesh == null ? SupportStyle.None
                : trackMesh.style == TrackStyle.Wooden ? SupportStyle.WoodenBents
                : SupportStyle.SteelColumns;

        /// <summary>
        /// True once the session has built these supports itself, so this script can sit until the
        /// track changes instead of rebuilding around its fixed position every frame.
        /// </summary>
        public bool Hold { get; set; }

        /// <summary>Changes whenever the structure mesh is rebuilt.</summary>
        public int Version { get; private set; }
        /// <summary>Triangle count of the last build.</summary>
        public int TriangleCount { get; private set; }
        /// <summary>How long the last build took, in milliseconds.</summary>
        public float LastBuildMilliseconds { get; private set; }
        /// <summary>How many curves were regenerated by the last build.</summary>
        public int LastRebuiltCurves { get; private set; }
        /// <summary>How many pieces found no clear way to stand.</summary>
        public int BlockedPieces { get; private set; }

        private void OnEnable()
        {
            m_Container = GetComponent<SplineContainer>();
            m_Frames = GetComponent<TrackFrames>();
            if (m_Mesh == null)
            {
                m_Mesh = new Mesh { name = "Track Supports", hideFlags = HideFlags.DontSave };
                m_Mesh.MarkDynamic();
            }
            if (output != null)
            {
                output.sharedMesh = m_Mesh;
                if (output.TryGetComponent(out MeshRenderer r)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Everything the last run stood on is about to be rebuilt from scratch.
            m_BuiltStyle = (SupportStyle)(-1);
        }

        private void OnDestroy()
        {
            if (m_Mesh == null) return;
            if (Application.isPlaying) Destroy(m_Mesh);
            else DestroyImmediate(m_Mesh);
        }

        private void LateUpdate() => Refresh(false);

        /// <summary>Rebuild everything regardless of version checks (the editor "(re)build" action).</summary>
        public void RebuildAll()
        {
            m_BuiltStyle = (SupportStyle)(-1);
            Refresh(true);
        }

        /// <summary>
        /// Rebuild now, but only the curves whose version changed, and any neighbours a pillar's
        /// fitting could have reached.
        /// </summary>
        public void RebuildChanged() => Refresh(true);

        private void Refresh(bool force)
        {
            if (m_Frames == null || m_Mesh == null) return;
            m_Frames.Sync();

            int curves = m_Frames.CurveCount;
            SupportStyle style = Style;
            // A change of style, inversion, curve count or terrain invalidates every curve, since
            // each one either changes the clearance envelope or moves the ground under every
            // column.
            bool all = style != m_BuiltStyle || Inverted != m_BuiltInverted || curves != m_Curves.Count || TerrainVersion != m_BuiltTerrainVersion;
            List<int> changed = new List<int>();
            for (int c = 0; c < curves; c++)
                if (all || c >= m_Curves.Count || m_Curves[c].version != m_Frames.CurveVersion(c)) changed.Add(c);
            if (changed.Count == 0) return;

            // Dragging one arrow changes several curves in quick succession, and each rebuild
            // re-fits every neighbouring structure. Any edit big enough to invalidate every curve
            // (switching style, selecting another coaster) always builds at once, and so do
            // editor rebuilds. While the session holds the supports, changed curves are hidden
            // instead of rebuilt.
            if (Hold && !all && !force && Application.isPlaying)
            {
                HideWhileHeld(changed);
                return;
            }

            // The throttle skips the build without recording anything, so the curves stay changed
            // and the next frame after the interval picks them up.
            if (!force && Application.isPlaying && Time.unscaledTime - m_LastBuildTime < minRebuildInterval)
                return;

            Build(curves, style, changed, all);
        }

        /// <summary>
        /// While the supports are held, curves whose track changed lose their structure instead of
        /// being fitted again.
        /// </summary>
        private void HideWhileHeld(List<int> changed)
        {
            // Only curves not already hidden count, so repeated edits while held do not re-combine
            // the mesh every frame.
            bool removed = false;
            foreach (int curve in changed)
            {
                CurveData data = m_Curves[curve];
                if (data.hidden) continue;
                data.hidden = true;
                data.geometry.Clear();
                data.blocked = 0;
                removed = true;
            }
            if (removed) Combine();
        }

        private void Build(int curves, SupportStyle style, List<int> changed, bool all)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Stamped at the start, so the throttle interval is measured between build starts.
            m_LastBuildTime = Time.unscaledTime;
            // Flat ground in this object's space. Girt levels count from it, so they line up
            // across bents even where the terrain varies.
            m_GroundY = groundHeight - transform.position.y;
            if (all) m_BuiltTerrainVersion = TerrainVersion;

            // Old bounds, so structures near where a changed curve used to be are redone as well.
            Dictionary<int, Bounds> oldTrackBounds = new Dictionary<int, Bounds>();
            // A version below zero means the curve was never built, so there is no old position
            // worth clearing around.
            foreach (int curve in changed)
                if (curve < m_Curves.Count && m_Curves[curve].version >= 0)
                    oldTrackBounds[curve] = m_Curves[curve].track;

            while (m_Curves.Count > curves) m_Curves.RemoveAt(m_Curves.Count - 1);
            while (m_Curves.Count < curves) m_Curves.Add(new CurveData());

            // Sample every curve's path and bin the samples into a grid, so a pillar can ask "what
            // stands here" without comparing itself against the whole track.
            BuildSamples(curves);

            HashSet<int> rebuild = new HashSet<int>(changed);
            if (!all)
            {
                // A structure can sit as far from its track as the farthest side try plus the
                // envelope, so a footprint within this reach of a changed curve's old or new bounds
                // may now intersect it. Half a cell is added as a margin.
                float reach = Mathf.Max(EnvelopeAbove, EnvelopeBelow) + sideOffset * k_FarSideReach + k_Cell * 0.5f;
                foreach (int curve in changed)
                {
                    Bounds local = m_NewTrackBounds[curve];
                    if (oldTrackBounds.TryGetValue(curve, out Bounds old)) local.Encapsulate(old);
                    // The vertical expansion is huge because footprints are flat and tall, so only
                    // the XZ overlap decides.
                    local.Expand(new Vector3(reach * 2f, 1000f, reach * 2f));
                    for (int other = 0; other < curves; other++)
                        if (m_Curves[other].hasFootprint && m_Curves[other].footprint.Intersects(local))
                            rebuild.Add(other);
                }
            }

            // Regenerate every affected curve against the freshly sampled track.
            foreach (int curve in rebuild)
            {
                CurveData data = m_Curves[curve];
                data.version = m_Frames.CurveVersion(curve);
                data.hidden = false;
                data.track = m_NewTrackBounds[curve];
                Generate(curve, style, data);
            }
            m_BuiltStyle = style;
            m_BuiltInverted = Inverted;
            Combine();
            LastRebuiltCurves = rebuild.Count;
            LastBuildMilliseconds = (float)watch.Elapsed.TotalMilliseconds;
        }

        private void Combine()
        {
            m_Combined.Clear();
            // Selecting slot 2 and then slot 0 appears to ensure all three submeshes exist, even
            // when no wood is present, so the renderer's three materials keep their slots.
            m_Combined.Submesh = k_WoodSlot;
            m_Combined.Submesh = k_SteelSlot;
            int blocked = 0;
            foreach (CurveData c in m_Curves)
            {
                m_Combined.Append(c.geometry);
                blocked += c.blocked;
            }
            m_Combined.WriteTo(m_Mesh);
            Version++;
            TriangleCount = m_Combined.TriangleCount;
            BlockedPieces = blocked;
        }

        /// <summary>Bin sampled points of the track into a grid keyed by XZ position.</summary>
        private void BuildSamples(int curves)
        {
            m_Samples.Clear();
            m_NewTrackBounds.Clear();
            // Cells are emptied rather than removed, so their lists are reused from build to
            // build; empty cells stay in the dictionary and cost only a lookup.
            foreach (List<int> cell in m_Grid.Values) cell.Clear();

            for (int curve = 0; curve < curves; curve++)
            {
                float length = m_Frames.CurveLength(curve);
                // At least one interval, so a zero-length curve still gets samples at both ends.
                int count = Mathf.Max(1, Mathf.CeilToInt(length / sampleSpacing));
                Bounds bounds = default;
                // Inclusive bound: count + 1 samples, so both ends of every curve are sampled.
                for (int i = 0; i <= count; i++)
                {
                    TrackFrames.Frame frame = m_Frames.FrameOnCurve(curve, length * i / count);
                    Sample sample = new Sample
                    {
                        position = frame.position,
                        forward = frame.forward,
                        right = frame.right,
                        up = frame.up,
                    };
                    int index = m_Samples.Count;
                    m_Samples.Add(sample);
                    long key = CellKey(frame.position.x, frame.position.z);
                    if (!m_Grid.TryGetValue(key, out List<int> cell))
                    {
                        cell = new List<int>();
                        m_Grid[key] = cell;
                    }
                    cell.Add(index);

                    // Bounds start at the first sample rather than at the default bounds, which
                    // would pull in the origin.
                    if (i == 0) bounds = new Bounds(frame.position, Vector3.zero);
                    else bounds.Encapsulate(frame.position);
                }
                m_NewTrackBounds.Add(bounds);
            }
        }

        private static long CellKey(float x, float z)
        {
            long cx = Mathf.FloorToInt(x / k_Cell);
            long cz = Mathf.FloorToInt(z / k_Cell);
            // Packs the two signed cell indices into one key: x in the high 32 bits, z masked to
            // its low 32 bits so a negative z cannot smear sign bits over x. For x = 0.25 and z =
            // -0.05 the cells are 2 and -1, giving key (2 << 32) | 0xFFFFFFFF.
            return (cx << 32) ^ (cz & 0xFFFFFFFFL);
        }

        /// <summary>
        /// Does the segment, thickened by radius, stay out of the space the train sweeps around
        /// every nearby track sample?
        /// </summary>
        private bool IsClear(Vector3 a, Vector3 b, float radius)
        {
            float clearance = Mathf.Max(EnvelopeAbove, EnvelopeBelow);
            // Search radius: the envelope's corner distance, the piece's own radius, and one
            // sample spacing, so a sample binned in a cell beyond the segment's box still gets
            // tested. With the defaults, sqrt(0.075² + 0.14²) + r + 0.03 ≈ 0.189 + r.
            float reach = Mathf.Sqrt(EnvelopeHalfWidth * EnvelopeHalfWidth + clearance * clearance) + radius + sampleSpacing;
            int minX = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - reach) / k_Cell);
            int maxX = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + reach) / k_Cell);
            int minZ = Mathf.FloorToInt((Mathf.Min(a.z, b.z) - reach) / k_Cell);
            int maxZ = Mathf.FloorToInt((Mathf.Max(a.z, b.z) + reach) / k_Cell);
            // Each sample owns a slice of track half a spacing long in each direction, so
            // neighbouring boxes meet with no gaps along the track.
            float alongLimit = sampleSpacing * 0.5f + radius;
            float sideLimit = EnvelopeHalfWidth + radius;
            float belowLimit = EnvelopeBelow + radius;
            float aboveLimit = EnvelopeAbove + radius;

            for (int cx = minX; cx <= maxX; cx++)
            {
                for (int cz = minZ; cz <= maxZ; cz++)
                {
                    // Must build keys exactly as CellKey does, or lookups miss the cells that
                    // BuildSamples filled.
                    long key = ((long)cx << 32) ^ (cz & 0xFFFFFFFFL);
                    if (!m_Grid.TryGetValue(key, out List<int> cell)) continue;
                    foreach (int s in cell)
                    {
                        Sample sample = m_Samples[s];
                        Vector3 from = a - sample.position;
                        Vector3 to = b - sample.position;
                        // Moves the segment into the sample's frame as (right, up, forward),
                        // matching the box's (side, below/above, along) axes.
                        Vector3 f0 = new Vector3(Vector3.Dot(from, sample.right), Vector3.Dot(from, sample.up), Vector3.Dot(from, sample.forward));
                        Vector3 f1 = new Vector3(Vector3.Dot(to, sample.right), Vector3.Dot(to, sample.up), Vector3.Dot(to, sample.forward));
                        if (SegmentHitsBox(f0, f1, new Vector3(-sideLimit, -belowLimit, -alongLimit),
                                new Vector3(sideLimit, aboveLimit, alongLimit)))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Does the segment pass through the box? Slab method per axis.</summary>
        private static bool SegmentHitsBox(Vector3 a, Vector3 b, Vector3 min, Vector3 max)
        {
            // The segment is the parameter range 0..1 from a to b, so hits past either end are not
            // counted.
            float enter = 0f, leave = 1f;
            Vector3 d = b - a;
            for (int axis = 0; axis < 3; axis++)
            {
                // A segment parallel to this slab can only hit the box if it already lies between
                // the slab's faces; dividing by a near-zero delta here would give infinities.
                if (Mathf.Abs(d[axis]) < 1e-9f)
                {
                    if (a[axis] < min[axis] || a[axis] > max[axis]) return false;
                    continue;
                }
                float t0 = (min[axis] - a[axis]) / d[axis], t1 = (max[axis] - a[axis]) / d[axis];
                if (t0 > t1) { (t0, t1) = (t1, t0); }
                enter = Mathf.Max(enter, t0);
                leave = Mathf.Min(leave, t1);
                if (enter > leave) return false;
            }
            return true;
        }

        private void Generate(int curve, SupportStyle style, CurveData data)
        {
            m_Current = data;
            data.geometry.Clear();
            // Same slot setup as Combine, so each curve's builder carries the same submesh layout
            // when appended.
            data.geometry.Submesh = k_WoodSlot;
            data.geometry.Submesh = k_SteelSlot;
            data.hasFootprint = false;
            data.blocked = 0;

            // Curve 0 never gets supports. Curves shorter than 2 cm are skipped as well.
            if (curve == 0 || style == SupportStyle.None || trackMesh == null) return;
            float start = m_Frames.CurveStart(curve);
            float length = m_Frames.CurveLength(curve);
            if (length < 0.02f) return;

            if (style == SupportStyle.SteelColumns) GenerateColumns(start, length, data.geometry);
            else GenerateBents(start, length, data.geometry);
        }

        private void AddFootprint(Vector3 point)
        {
            Vector3 flat = new Vector3(point.x, 0f, point.z);
            if (!m_Current.hasFootprint)
            {
                // Footprints are flattened to y = 0 and given 2000 m of height, so intersection
                // tests against them depend only on XZ.
                m_Current.footprint = new Bounds(flat, new Vector3(0.05f, 2000f, 0.05f));
                m_Current.hasFootprint = true;
            }
            else m_Current.footprint.Encapsulate(flat);
        }

        private void GenerateColumns(float start, float length, MeshBuilder builder)
        {
            // Rounding instead of truncating keeps the spacing close to columnSpacing; each column
            // stands at the middle of its stretch. For a length of 1.0 and spacing of 0.36, count
            // is 3 and step is about 0.333.
            int count = Mathf.Max(1, Mathf.RoundToInt(length / columnSpacing));
            float step = length / count;
            float spineDrop = trackMesh.spineDrop;
            float spineHalfHeight = trackMesh.spineHeight * 0.5f;
            float spineHalfWidth = trackMesh.spineWidth * 0.5f;
            bool inverted = Inverted;

            for (int i = 0; i < count; i++)
            {
                TrackFrames.Frame frame = m_Frames.FrameAt(start + (i + 0.5f) * step);
                // The spine hangs off the side of the rails facing away from the riders: below
                // normally, above on inverted track.
                Vector3 back = inverted ? frame.up : -frame.up;
                Vector3 spine = frame.position + back * spineDrop;
                // The underside faces down enough to stand a column straight under it only when
                // back points more than 0.25 downward.
                bool onBottom = back.y < -0.25f;
                // The first side try goes to whichever side of the track is lower.
                float outward = frame.right.y <= 0f ? 1f : -1f;

                bool placed = false;
                // Stand under the track when its underside faces down, then out to either side,
                // reaching farther on the later tries.
                for (int attempt = onBottom ? 0 : 1; attempt < 5 && !placed; attempt++)
                {
                    if (attempt == 0)
                    {
                        placed = TryColumnUnder(frame, spine, back, spineHalfHeight, builder);
                    }
                    else
                    {
                        float side = attempt % 2 == 1 ? outward : -outward;
                        float reach = attempt <= 2 ? sideOffset : sideOffset * k_FarSideReach;
                        placed = inverted
                            ? TryColumnOver(frame, spine, back, spineHalfWidth, spineHalfHeight, side, reach, builder)
                            : TryColumnBeside(frame, spine, spineHalfWidth, side, reach, builder);
                    }
                    // Counted as blocked once, when the first try fails; later tries may still
                    // place the column.
                    if (!placed && attempt == (onBottom ? 0 : 1)) m_Current.blocked++;
                }
            }
        }

        private float RadiusFor(float height) =>
            Mathf.Min(maxColumnRadius, columnRadius + Mathf.Max(0f, height) * columnRadiusPerMeter);

        private bool TryColumnUnder(TrackFrames.Frame frame, Vector3 spine, Vector3 back,
            float spineHalfHeight, MeshBuilder builder)
        {
            // The top is a plate just past the spine's back face; the column starts 4 mm beyond
            // it.
            Vector3 top = spine + back * (spineHalfHeight + 0.004f), lift = back * 0.004f;
            Vector3 bottom = top + lift;
            float ground = GroundAt(bottom);
            float height = bottom.y - ground;
            // Counted as placed so no side column is tried: track this close to the ground needs
            // none.
            if (height < minColumnHeight) return true;      // on the ground already
            float radius = RadiusFor(height);
            Vector3 foot = new Vector3(bottom.x, ground, bottom.z);
            // The clearance test stops 1 cm above the ground, so track samples resting on the
            // ground do not block their own footing.
            if (!IsClear(bottom, foot + Vector3.up * 0.01f, radius)) return false;
            builder.Submesh = k_SteelSlot;
            AddBox(builder, top, frame.right, frame.up, frame.forward,
                new Vector3(0.017f, 0.004f, 0.013f));
            AddColumn(builder, foot, bottom, radius);
            return true;
        }

        private bool TryColumnBeside(TrackFrames.Frame frame, Vector3 spine, float spineHalfWidth, float side,
            float reach, MeshBuilder builder)
        {
            Vector3 arm = frame.right * side;
            Vector3 flat = new Vector3(arm.x, 0f, arm.z);       // along the floor, off to the side
            // When the right axis is nearly vertical (less than 0.2 horizontal), the side
            // direction has no useful floor component.
            if (flat.sqrMagnitude < 0.04f) return false;        // the track is banked on its side
            flat.Normalize();
            Vector3 outer = spine + arm * (spineHalfWidth + 0.004f);
            Vector3 top = outer + flat * reach;
            float ground = GroundAt(top);
            float height = top.y - ground;
            if (height < minColumnHeight) return false;
            float radius = RadiusFor(height);
            Vector3 foot = new Vector3(top.x, ground, top.z);
            // The arm is tested with a fixed 7 mm radius starting 1 cm out from the spine, so the
            // track it leaves does not block it.
            if (!IsClear(outer + flat * 0.01f, top, 0.007f)
                || !IsClear(top, foot + Vector3.up * 0.01f, radius)) return false;

            builder.Submesh = k_SteelSlot;
            AddBox(builder, outer, frame.up, arm, frame.forward, new Vector3(0.016f, 0.004f, 0.012f));
            AddBeam(builder, outer, top + flat * radius * 0.5f, 0.012f, 0.012f, Vector3.up);
            AddColumn(builder, foot, top + Vector3.up * 0.006f, radius);
            return true;
        }

        /// <summary>
        /// Column for inverted track: an arm from the back of the spine out to the side, with the
        /// column standing under its end.
        /// </summary>
        private bool TryColumnOver(TrackFrames.Frame frame, Vector3 spine, Vector3 back, float spineHalfWidth,
            float spineHalfHeight, float side, float reach, MeshBuilder builder)
        {
            Vector3 arm = frame.right * side;
            Vector3 flat = new Vector3(arm.x, 0f, arm.z);
            if (flat.sqrMagnitude < 0.04f)
            {
                // Track banked on its side: reach out along the spine's back instead, on one side only.
                flat = new Vector3(back.x, 0f, back.z);
                // On banked track only side = 1 tries this, so the back direction is not tried
                // twice.
                if (side != 1f || flat.sqrMagnitude < 0.04f) return false;
            }
            flat.Normalize();
            Vector3 outer = spine + back * (spineHalfHeight + 0.004f);
            Vector3 lifted = outer + back * 0.01f;
            Vector3 top = lifted + flat * reach;
            float ground = GroundAt(top);
            float height = top.y - ground;
            if (height < minColumnHeight) return false;
            float radius = RadiusFor(height);
            Vector3 foot = new Vector3(top.x, ground, top.z);
            if (!IsClear(lifted, top, 0.007f)
                || !IsClear(top, foot + Vector3.up * 0.01f, radius)) return false;

            // Shortens how far the arm reaches back across the spine when the arm runs along the
            // back direction instead of across it.
            float across = 1f - Mathf.Abs(Vector3.Dot(flat, back));
            builder.Submesh = k_SteelSlot;
            AddBox(builder, outer, frame.right, back, frame.forward, new Vector3(0.017f, 0.004f, 0.013f));
            AddBeam(builder, lifted - flat * (spineHalfWidth * across), top + flat * radius * 0.5f,
                0.012f, 0.012f, Vector3.up);
            AddColumn(builder, foot, top + Vector3.up * 0.006f, radius);
            return true;
        }

        private void AddColumn(MeshBuilder builder, Vector3 bottom, Vector3 top, float radius)
        {
            builder.Submesh = k_SteelSlot;
            AddCylinder(builder, bottom, top, radius, columnSides, true);
            // A collar just above the base, wider than the column.
            AddCylinder(builder, bottom + Vector3.up * 0.008f, bottom + Vector3.up * 0.011f, radius * 1.45f, columnSides, true);

            builder.Submesh = k_ConcreteSlot;
            // The footing sinks 2 mm below ground so there is no visible seam on sloped terrain.
            AddCylinder(builder, bottom - Vector3.up * 0.002f, bottom + Vector3.up * 0.008f,
                radius * 1.9f, columnSides, true);
            AddFootprint(bottom);
        }

        // ================================================================= wooden bents

        private void GenerateBents(float start, float length, MeshBuilder builder)
        {
            int count = Mathf.Max(1, Mathf.RoundToInt(length / bentSpacing));
            float step = length / count;
            float halfTie = trackMesh.woodTieLength * 0.5f;
            // Ledgers hang below the rail depth, with an 8 mm gap.
            float drop = trackMesh.woodRailDepth + 0.008f;

            // Each bent is a ledger under the ties with a post below each tie end.
            Bent prev = null;
            for (int i = 0; i < count; i++)
            {
                TrackFrames.Frame frame = m_Frames.FrameAt(start + (i + 0.5f) * step);
                // Horizontal sideways direction, so posts splay level with the ground even on
                // banked track. The track's right axis is the fallback on vertical track.
                Vector3 flatSide = Vector3.Cross(Vector3.up, frame.forward);
                flatSide = flatSide.sqrMagnitude > 1e-6f ? flatSide.normalized : frame.right;

                Bent bent = new Bent();
                Vector3 ledgerCenter = frame.position - frame.up * (drop + ledgerSize * 0.5f);
                Vector3 ledgerEnd = frame.right * (halfTie + ledgerOverhang);
                // Below 12 mm of height no bent is built, and the chain of braces between bents is
                // broken.
                if (ledgerCenter.y - GroundAt(ledgerCenter) < 0.012f)
                {
                    prev = null;    // the rail has dipped into the ground; nothing stands here
                    continue;
                }

                builder.Submesh = k_WoodSlot;
                AddBeam(builder, ledgerCenter - ledgerEnd, ledgerCenter + ledgerEnd, postSize, ledgerSize, frame.up);

                // Posts stand under the tie ends and splay outward toward the ground.
                Vector3 ledgerBottom = ledgerCenter - frame.up * (ledgerSize * 0.5f);
                bent.leftTop = ledgerBottom - frame.right * halfTie;
                bent.rightTop = ledgerBottom + frame.right * halfTie;
                bent.hasLeft = TryPost(bent.leftTop, -flatSide, out bent.leftBottom);
                bent.hasRight = TryPost(bent.rightTop, flatSide, out bent.rightBottom);
                if (bent.hasLeft) AddPost(builder, bent.leftTop, bent.leftBottom, frame.forward);
                if (bent.hasRight) AddPost(builder, bent.rightTop, bent.rightBottom, frame.forward);

                // Girts hang horizontally between the posts at a fixed spacing from the ground.
                float girtTop = Mathf.Min(bent.leftTop.y, bent.rightTop.y) - 0.03f;
                // Girts start above the higher post foot, so every girt level meets both posts.
                float bentBase = Mathf.Max(bent.hasLeft ? bent.leftBottom.y : float.MinValue,
                    bent.hasRight ? bent.rightBottom.y : float.MinValue);
                if (bent.hasLeft || bent.hasRight)
                {
                    // Levels are counted from the ground height rather than from each bent's own
                    // base, so the girts of neighbouring bents line up.
                    float firstLevel = m_GroundY + girtSpacing * 0.6f;
                    // The first girt sits at least 0.3 spacing above the bent base, rounded up to
                    // the shared grid of groundY + 0.6·spacing + k·spacing. The small epsilon
                    // keeps a base exactly on the grid from dropping a level. With ground 0,
                    // spacing 0.15 and base 0.02, the grid starts at 0.09, and (0.065 − 0.09)/0.15
                    // rounds up to 0, so the first level is 0.09.
                    float level = firstLevel + Mathf.Ceil((bentBase + girtSpacing * 0.3f - firstLevel) / girtSpacing - 0.0001f) * girtSpacing;
                    while (level < girtTop)
                    {
                        bent.levels.Add(level);
                        level += girtSpacing;
                    }
                }

                if (bent.hasLeft && bent.hasRight) BraceBent(builder, bent, frame.forward);
                if (prev != null) BraceBetween(builder, prev, bent);
                prev = bent;
            }
        }

        /// <summary>Where a post's foot stands, leaned outward by the batter; false if it is too short or blocked.</summary>
        private bool TryPost(Vector3 top, Vector3 outward, out Vector3 bottom)
        {
            float ground = GroundAt(top);
            float height = top.y - ground;
            // The foot leans outward by height × batter. At a height of 0.5 and a batter of 0.06
            // it moves 3 cm.
            bottom = new Vector3(top.x, ground, top.z) + outward * (height * batter);
            if (height < 0.01f) return false;
            // Re-read the ground at the leaned foot.
            bottom.y = GroundAt(bottom);
            if (top.y - bottom.y < 0.01f) return false;
            if (IsClear(top, bottom + Vector3.up * 0.01f, postSize * 0.5f)) return true;
            m_Current.blocked++;
            return false;
        }

        private void AddPost(MeshBuilder builder, Vector3 top, Vector3 bottom, Vector3 forward)
        {
            builder.Submesh = k_WoodSlot;
            AddBeam(builder, bottom, top, postSize, postSize, forward);
            builder.Submesh = k_ConcreteSlot;
            Vector3 flat = new Vector3(forward.x, 0f, forward.z);
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
            AddBox(builder, bottom + Vector3.up * 0.002f, Vector3.Cross(Vector3.up, flat), Vector3.up,
                flat, new Vector3(postSize * 1.1f, 0.004f, postSize * 1.1f));
            AddFootprint(bottom);
        }

        private static Vector3 PostAt(Vector3 top, Vector3 bottom, float y)
        {
            // InverseLerp clamps, so a level outside the post's span lands on its nearest end.
            float t = Mathf.InverseLerp(bottom.y, top.y, y);
            return Vector3.Lerp(bottom, top, t);
        }

        /// <summary>Girts across the bent at each level, crossed knee braces between consecutive girts.</summary>
        private void BraceBent(MeshBuilder builder, Bent bent, Vector3 forward)
        {
            builder.Submesh = k_WoodSlot;
            Vector3 prevLeft = Vector3.zero, prevRight = Vector3.zero;
            for (int i = 0; i < bent.levels.Count; i++)
            {
                Vector3 left = PostAt(bent.leftTop, bent.leftBottom, bent.levels[i]);
                Vector3 right = PostAt(bent.rightTop, bent.rightBottom, bent.levels[i]);
                TryBeam(builder, left, right, forward);
                if (i > 0)
                {
                    TryBeam(builder, prevLeft, right, forward);
                    TryBeam(builder, prevRight, left, forward);
                }
                prevLeft = left;
                prevRight = right;
            }
            if (bent.levels.Count > 0)
            {
                // Top knee braces run from the highest girt up to the opposite post top.
                TryBeam(builder, prevLeft, bent.rightTop, forward);
                TryBeam(builder, prevRight, bent.leftTop, forward);
            }
        }

        /// <summary>Crossed braces joining the girts of two consecutive bents.</summary>
        private void BraceBetween(MeshBuilder builder, Bent a, Bent b)
        {
            builder.Submesh = k_WoodSlot;
            // Levels share one pitch, so matching girts pair off at a whole-number offset.
            int offset = 0;
            // Bents share the girt grid, so the difference between their first levels is a whole
            // number of spacings. Rounding absorbs float error.
            if (a.levels.Count > 0 && b.levels.Count > 0) offset = Mathf.RoundToInt((a.levels[0] - b.levels[0]) / girtSpacing);
            int start = Mathf.Max(0, -offset);
            // Covers only the levels that both bents have. A negative end means the loop does not
            // run at all.
            int end = Mathf.Min(a.levels.Count - start, b.levels.Count - (start + offset));

            for (int side = 0; side < 2; side++)
            {
                bool aHas = side == 0 ? a.hasLeft : a.hasRight;
                bool bHas = side == 0 ? b.hasLeft : b.hasRight;
                if (!aHas || !bHas) continue;
                Vector3 aTop = side == 0 ? a.leftTop : a.rightTop, aBottom = side == 0 ? a.leftBottom : a.rightBottom;
                Vector3 bTop = side == 0 ? b.leftTop : b.rightTop, bBottom = side == 0 ? b.leftBottom : b.rightBottom;
                // A level brace at each matching girt pair, and a diagonal on alternating levels.
                for (int step = 0; step < end; step++)
                {
                    int i = start + step, j = i + offset;
                    Vector3 a0 = PostAt(aTop, aBottom, a.levels[i]);
                    Vector3 b0 = PostAt(bTop, bBottom, b.levels[j]);
                    TryBeam(builder, a0, b0, Vector3.up);
                    // Diagonals alternate by level parity and side, so the two sides of the track
                    // lean opposite ways, as in an X pattern.
                    if (step + 1 < end && (i % 2) == side)
                        TryBeam(builder, a0, PostAt(bTop, bBottom, b.levels[j + 1]), Vector3.up);
                }
            }
        }

        /// <summary>Brace that quietly does nothing if something is in its way.</summary>
        private void TryBeam(MeshBuilder builder, Vector3 a, Vector3 b, Vector3 upHint)
        {
            if (IsClear(a, b, braceSize * 0.5f))
                AddBeam(builder, a, b, braceSize, braceSize, upHint);
            else m_Current.blocked++;
        }

        // ---------------------------------------------------------------------- mesh shapes

        private static void AddBox(MeshBuilder builder, Vector3 center, Vector3 xAxis,
            Vector3 yAxis, Vector3 zAxis, Vector3 half)
        {
            Vector3 x = xAxis.normalized * half.x, y = yAxis.normalized * half.y, z = zAxis.normalized * half.z;
            Vector3 c = center;
            builder.AddFlatQuad(c + x - y - z, c + x + y - z, c + x + y + z, c + x - y + z, x);
            builder.AddFlatQuad(c - x - y - z, c - x + y - z, c - x + y + z, c - x - y + z, -x);
            builder.AddFlatQuad(c - x + y - z, c + x + y - z, c + x + y + z, c - x + y + z, y);
            builder.AddFlatQuad(c - x - y - z, c + x - y - z, c + x - y + z, c - x - y + z, -y);
            builder.AddFlatQuad(c - x - y + z, c + x - y + z, c + x + y + z, c - x + y + z, z);
            builder.AddFlatQuad(c - x - y - z, c + x - y - z, c + x + y - z, c - x + y - z, -z);
        }

        private static void AddBeam(MeshBuilder builder, Vector3 a, Vector3 b, float width, float height,
            Vector3 upHint)
        {
            Vector3 axis = b - a;
            // Zero-length beams are skipped; normalizing them would give no axis.
            if (axis.sqrMagnitude < 1e-10f) return;
            axis.Normalize();
            Vector3 across = Vector3.Cross(upHint, axis);
            // When the up hint is parallel to the beam, world right is used to build the cross
            // section instead.
            if (across.sqrMagnitude < 1e-6f) across = Vector3.Cross(Vector3.right, axis);
            across = across.normalized * (width * 0.5f);
            Vector3 up = Vector3.Cross(axis, across).normalized * (height * 0.5f);
            // The ends are left open.
            builder.AddFlatQuad(a + across - up, a + across + up, b + across + up, b + across - up, across);
            builder.AddFlatQuad(a - across - up, a - across + up, b - across + up, b - across - up, -across);
            builder.AddFlatQuad(a - across + up, a + across + up, b + across + up, b - across + up, up);
            builder.AddFlatQuad(a - across - up, a + across - up, b + across - up, b - across - up, -up);
        }

        private static void AddCylinder(MeshBuilder builder, Vector3 bottom, Vector3 top, float radius,
            int sides, bool capTop)
        {
            Vector3 axis = (top - bottom).normalized;
            // The helper axis is up, or right when the column is nearly vertical, so the cross
            // product never degenerates.
            Vector3 basisA = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 basisB = Vector3.Cross(axis, basisA);

            int first = -1;
            for (int s = 0; s < sides; s++)
            {
                float angle = Mathf.PI * 2f * s / sides;
                Vector3 n = basisA * Mathf.Cos(angle) + basisB * Mathf.Sin(angle);
                int low = builder.AddVertex(bottom + n * radius, n);
                builder.AddVertex(top + n * radius, n);
                if (first < 0) first = low;
            }
            for (int s = 0; s < sides; s++)
            {
                int a = first + s * 2, b = first + ((s + 1) % sides) * 2;
                // The quad's normal is the sum of its two edge vertices' normals, which points
                // outward from the side face.
                builder.AddQuad(a, b, b + 1, a + 1, builder.GetNormal(a) + builder.GetNormal(b));
            }
            if (!capTop) return;
            int center = builder.AddVertex(top, axis);
            int firstCap = -1, prev = -1;
            for (int s = 0; s < sides; s++)
            {
                float angle = Mathf.PI * 2f * s / sides;
                // Cap ring vertices are separate from the side vertices, so the cap has a flat
                // normal along the axis while the sides stay smooth.
                int ring = builder.AddVertex(top + (basisA * Mathf.Cos(angle) + basisB * Mathf.Sin(angle)) * radius, axis);
                if (prev >= 0) builder.AddTriangle(center, prev, ring, axis);
                else firstCap = ring;
                prev = ring;
            }
            builder.AddTriangle(center, prev, firstCap, axis);
        }

        // ---------------------------------------------------------------------- internals

        private class CurveData
        {
            public readonly MeshBuilder geometry = new MeshBuilder();
            public Bounds track;
            public Bounds footprint;
            public bool hasFootprint;
            public bool hidden;
            /// <summary>
            /// −1 means never built. It will not equal a real curve version, and it excludes the
            /// curve from the old-bounds pass.
            /// </summary>
            public int version = -1;
            public int blocked;
        }

        /// <summary>One bent: its posts and the girt levels between them.</summary>
        private class Bent
        {
            public bool hasLeft, hasRight;
            public Vector3 leftTop, leftBottom, rightTop, rightBottom;
            public readonly List<float> levels = new List<float>();
        }

        private struct Sample
        {
            public Vector3 position, forward, right, up;
        }

        /// <summary>
        /// The curve being generated. AddFootprint, TryPost and TryBeam record into it, so it has
        /// to be set before any of them run.
        /// </summary>
        private CurveData m_Current;
        private bool Inverted => trackMesh != null && trackMesh.style == TrackStyle.InvertedBM;
        private float EnvelopeHalfWidth => Inverted ? invertedEnvelopeHalfWidth : envelopeHalfWidth;
        private float EnvelopeBelow => Inverted ? invertedEnvelopeBelow : envelopeBelow;
        private float EnvelopeAbove => Inverted ? invertedEnvelopeAbove : envelopeAbove;
    }
}
