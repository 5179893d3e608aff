using System.Collections.Generic;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Draws the track itself along the frames of <see cref="TrackFrames"/>: the rails, and what
    /// holds them together in the chosen <see cref="TrackStyle"/>.
    ///
    /// Sizes are in meters, in the track's frame. The frame's origin is the rail plane: the rails'
    /// centres lie on it, railGauge apart across the frame's right.
    ///
    /// BM: two round rails, and a box spine spineDrop below the rail plane, tied to the rails.
    /// InvertedBM: the same with the spine above the rails, since the train hangs below them.
    /// Wooden: steel straps on wood rails, on ties woodTieLength long across the track, whose
    /// undersides are woodRailDepth below the rail plane.
    ///
    /// Everything is one mesh: steel in slot 0, wood in slot 1. Both slots are always there, so the
    /// renderer needs two materials: steel, wood.
    ///
    /// Each curve of the track is its own piece, so only the curves whose frames changed are
    /// remade; a change of style remakes them all.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer), typeof(TrackFrames))]
    public class TrackMeshBuilder : MonoBehaviour
    {
        [Tooltip("Look of the track. The supports and the selection sleeves are sized to fit these dimensions.")]
        public TrackStyle style = TrackStyle.BM;

        [Header("Rails (meters, in the track's frame)")]
        [Tooltip("Distance between the centres of the two rails.")]
        public float railGauge = 0.07f;
        [Tooltip("Diameter of a steel rail; on wooden track, the width of the steel strap on top of each rail.")]
        public float railSize = 0.008f;

        [Header("Steel spine")]
        [Tooltip("Distance from the rail plane to the spine's centre, on the side away from the riders. Below the wheels, so support arms can meet it.")]
        public float spineDrop = 0.044f;
        [Tooltip("Thickness of the spine along the track's up.")]
        public float spineHeight = 0.026f;
        [Tooltip("Width of the spine across the track.")]
        public float spineWidth = 0.024f;

        [Header("Wooden track")]
        [Tooltip("Length of the ties across the track. The posts of the bents stand under their ends.")]
        public float woodTieLength = 0.09f;
        [Tooltip("Distance from the rail plane down to the underside of the ties.")]
        public float woodRailDepth = 0.03f;

        private const int k_SteelSlot = 0;
        private const int k_WoodSlot = 1;
        /// <summary>Length of one section of rail: bends are drawn as straight pieces this long.</summary>
        private const float k_SectionLength = 0.02f;
        private const int k_TubeSides = 8;
        /// <summary>Two neighbouring faces closer than 60° share their normals and look round.</summary>
        private const float k_SmoothDot = 0.5f;
        private const float k_SteelTieSpacing = 0.04f;
        private const float k_SteelTieSize = 0.005f;
        private const float k_WoodTieSpacing = 0.025f;
        private const float k_WoodTieWidth = 0.008f;
        private const float k_WoodTieHeight = 0.006f;

        private readonly List<Piece> m_Pieces = new List<Piece>();
        private readonly List<TrackFrames.Frame> m_Rings = new List<TrackFrames.Frame>();
        private readonly MeshBuilder m_Combined = new MeshBuilder();

        private TrackFrames m_Frames;
        private Mesh m_Mesh;
        private TrackStyle m_BuiltStyle = (TrackStyle)(-1);
        private bool m_Dirty = true;

        /// <summary>One higher after every rebuild of the mesh.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// Asks for a rebuild in this object's LateUpdate, so several changes in one frame cost one
        /// rebuild. Changes to the spline alone are noticed without it.
        /// </summary>
        public void MarkDirty() => m_Dirty = true;

        private void OnEnable()
        {
            m_Frames = GetComponent<TrackFrames>();
            if (m_Mesh == null)
            {
                m_Mesh = new Mesh { name = "Track", hideFlags = HideFlags.DontSave };
                m_Mesh.MarkDynamic();
            }
            GetComponent<MeshFilter>().sharedMesh = m_Mesh;
            // Whatever was built before being disabled may no longer match the track.
            m_BuiltStyle = (TrackStyle)(-1);
        }

        private void OnDestroy()
        {
            if (m_Mesh == null) return;
            if (Application.isPlaying) Destroy(m_Mesh);
            else DestroyImmediate(m_Mesh);
        }

        private void LateUpdate()
        {
            if (m_Frames == null || m_Mesh == null) return;
            m_Frames.Sync();

            int curves = m_Frames.CurveCount;
            // A new style remakes every piece; new curves have no version yet, so they are made too.
            bool all = style != m_BuiltStyle;
            bool rebuild = m_Dirty || all || m_Pieces.Count > curves;
            while (m_Pieces.Count > curves) m_Pieces.RemoveAt(m_Pieces.Count - 1);
            while (m_Pieces.Count < curves) m_Pieces.Add(new Piece());

            // Dragging an arrow reaches this only through the curve versions, never MarkDirty.
            for (int c = 0; c < curves; c++)
            {
                Piece piece = m_Pieces[c];
                int version = m_Frames.CurveVersion(c);
                if (!all && piece.version == version) continue;
                piece.version = version;
                Build(c, piece.geometry);
                rebuild = true;
            }
            if (!rebuild) return;

            m_Dirty = false;
            m_BuiltStyle = style;
            m_Combined.Clear();
            // Selecting the wood slot first makes both submeshes exist even on steel track, so the
            // renderer's two materials keep their slots.
            m_Combined.Submesh = k_WoodSlot;
            m_Combined.Submesh = k_SteelSlot;
            foreach (Piece piece in m_Pieces)
                m_Combined.Append(piece.geometry);
            m_Combined.WriteTo(m_Mesh);
            Version++;
        }

        private void Build(int curve, MeshBuilder builder)
        {
            builder.Clear();
            builder.Submesh = k_WoodSlot;
            builder.Submesh = k_SteelSlot;

            // At least one section, so a zero-length curve still has both of its end rings.
            float length = m_Frames.CurveLength(curve);
            int sections = Mathf.Max(1, Mathf.CeilToInt(length / k_SectionLength));
            m_Rings.Clear();
            for (int i = 0; i <= sections; i++)
                m_Rings.Add(m_Frames.FrameOnCurve(curve, length * i / sections));

            float halfGauge = railGauge * 0.5f;
            if (style == TrackStyle.Wooden)
            {
                // Steel straps on top of wood rails that stand on the ties.
                float strapBottom = -railSize * 0.25f;
                float tieTop = -woodRailDepth + k_WoodTieHeight;
                float stackMiddle = (strapBottom + tieTop) * 0.5f, stackHalf = (strapBottom - tieTop) * 0.5f;
                for (int side = -1; side <= 1; side += 2)
                {
                    builder.Submesh = k_SteelSlot;
                    Sweep(builder, Rect(side * halfGauge, 0f, railSize * 0.5f, railSize * 0.25f));
                    builder.Submesh = k_WoodSlot;
                    Sweep(builder, Rect(side * halfGauge, stackMiddle, railSize * 0.75f, stackHalf));
                }

                int count = Mathf.Max(1, Mathf.RoundToInt(length / k_WoodTieSpacing));
                for (int i = 0; i < count; i++)
                {
                    TrackFrames.Frame frame = m_Frames.FrameOnCurve(curve, length * (i + 0.5f) / count);
                    AddBox(builder, frame.Offset(0f, -woodRailDepth + k_WoodTieHeight * 0.5f),
                        frame.right * (woodTieLength * 0.5f), frame.up * (k_WoodTieHeight * 0.5f),
                        frame.forward * (k_WoodTieWidth * 0.5f));
                }
                builder.Submesh = k_SteelSlot;
            }
            else
            {
                // The spine is on the side of the rails away from the riders: below normally, above
                // on inverted track, where the train hangs underneath.
                float back = style == TrackStyle.InvertedBM ? 1f : -1f;
                for (int side = -1; side <= 1; side += 2)
                    Sweep(builder, Tube(side * halfGauge, 0f, railSize * 0.5f, k_TubeSides));
                Sweep(builder, Rect(0f, back * spineDrop, spineWidth * 0.5f, spineHeight * 0.5f));

                // Ties run from each rail's centre to the near face of the spine.
                float faceY = back * (spineDrop - spineHeight * 0.5f);
                int count = Mathf.Max(1, Mathf.RoundToInt(length / k_SteelTieSpacing));
                for (int i = 0; i < count; i++)
                {
                    TrackFrames.Frame frame = m_Frames.FrameOnCurve(curve, length * (i + 0.5f) / count);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 rail = frame.Offset(side * halfGauge, 0f);
                        Vector3 spine = frame.Offset(side * spineWidth * 0.25f, faceY);
                        Vector3 along = (spine - rail) * 0.5f;
                        Vector3 across = Vector3.Cross(frame.forward, along).normalized;
                        AddBox(builder, rail + along, along, across * (k_SteelTieSize * 0.5f),
                            frame.forward * (k_SteelTieSize * 0.5f));
                    }
                }
            }
        }

        /// <summary>
        /// Sweeps a closed cross-section along the rings. The outline goes counterclockwise in the
        /// frame (x along right, y along up), so each face's outward normal is its edge turned
        /// clockwise.
        /// </summary>
        private void Sweep(MeshBuilder builder, Vector2[] outline)
        {
            int n = outline.Length;
            for (int k = 0; k < n; k++)
            {
                Vector2 a = outline[k], b = outline[(k + 1) % n];
                Vector2 face = FaceNormal(outline, k);
                Vector2 normalA = Smoothed(face, FaceNormal(outline, (k + n - 1) % n));
                Vector2 normalB = Smoothed(face, FaceNormal(outline, (k + 1) % n));

                // Each face has its own vertices, so hard edges stay hard.
                int first = builder.VertexCount;
                foreach (TrackFrames.Frame ring in m_Rings)
                {
                    builder.AddVertex(ring.Offset(a.x, a.y), ring.right * normalA.x + ring.up * normalA.y);
                    builder.AddVertex(ring.Offset(b.x, b.y), ring.right * normalB.x + ring.up * normalB.y);
                }
                for (int i = 0; i + 1 < m_Rings.Count; i++)
                {
                    int v = first + i * 2;
                    builder.AddQuad(v, v + 1, v + 3, v + 2, m_Rings[i].right * face.x + m_Rings[i].up * face.y);
                }
            }
        }

        private static Vector2 FaceNormal(Vector2[] outline, int k)
        {
            Vector2 edge = outline[(k + 1) % outline.Length] - outline[k];
            return Unit(new Vector2(edge.y, -edge.x));
        }

        private static Vector2 Smoothed(Vector2 face, Vector2 neighbour) =>
            face.x * neighbour.x + face.y * neighbour.y > k_SmoothDot ? Unit(face + neighbour) : face;

        private static Vector2 Unit(Vector2 v) => v.sqrMagnitude > 1e-12f ? v * (1f / v.magnitude) : v;

        private static Vector2[] Rect(float x, float y, float halfWidth, float halfHeight) => new[]
        {
            new Vector2(x - halfWidth, y - halfHeight),
            new Vector2(x + halfWidth, y - halfHeight),
            new Vector2(x + halfWidth, y + halfHeight),
            new Vector2(x - halfWidth, y + halfHeight),
        };

        private static Vector2[] Tube(float x, float y, float radius, int sides)
        {
            Vector2[] outline = new Vector2[sides];
            for (int s = 0; s < sides; s++)
            {
                float angle = Mathf.PI * 2f * s / sides;
                outline[s] = new Vector2(x + Mathf.Cos(angle) * radius, y + Mathf.Sin(angle) * radius);
            }
            return outline;
        }

        /// <summary>A closed box from its centre and three half-extent vectors.</summary>
        private static void AddBox(MeshBuilder builder, Vector3 c, Vector3 x, Vector3 y, Vector3 z)
        {
            Vector3 nx = x.normalized, ny = y.normalized, nz = z.normalized;
            builder.AddFlatQuad(c + x - y - z, c + x + y - z, c + x + y + z, c + x - y + z, nx);
            builder.AddFlatQuad(c - x - y - z, c - x + y - z, c - x + y + z, c - x - y + z, -nx);
            builder.AddFlatQuad(c - x + y - z, c + x + y - z, c + x + y + z, c - x + y + z, ny);
            builder.AddFlatQuad(c - x - y - z, c + x - y - z, c + x - y + z, c - x - y + z, -ny);
            builder.AddFlatQuad(c - x - y + z, c + x - y + z, c + x + y + z, c - x + y + z, nz);
            builder.AddFlatQuad(c - x - y - z, c + x - y - z, c + x + y - z, c - x + y - z, -nz);
        }

        private class Piece
        {
            public readonly MeshBuilder geometry = new MeshBuilder();
            /// <summary>The curve version this piece was built from; −1 until it is built.</summary>
            public int version = -1;
        }
    }
}
