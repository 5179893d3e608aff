using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// A <see cref="SplineContainer"/> that drives its own shape from an ordered list of anchor transforms.
    /// Every anchor is a spline knot, bent smoothly through all of them. As you move the anchors the whole
    /// spline updates, giving you a live preview of the track layout.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(SplineContainer))]
    public class TrackSplineConnector : MonoBehaviour
    {
        [Tooltip("Anchors the spline passes through, in order.")]
        public Transform[] anchors = new Transform[0];

        [Tooltip("Tangent length as a fraction of the distance to the neighbouring anchor. ~0.33 gives smooth curves.")]
        [Range(0f, 1f)]
        public float tangentScale = 0.33f;

        [Tooltip("Balance each knot's tangent lengths so the curve bends equally on both sides of it.")]
        public bool smooth = true;

        [Tooltip("Connect the last anchor back to the first, making a loop.")]
        public bool closed;

        // Smoothing never shortens a tangent below this fraction of its base length, and is repeated
        // this many times over all knots.
        private const float k_MinSmoothedLength = 0.4f;
        private const int k_SmoothPasses = 4;

        private SplineContainer m_Container;
        private Matrix4x4[] m_LastPoses = new Matrix4x4[0];
        private bool m_LastClosed;
        private bool m_LastSmooth;
        private float m_LastTangentScale;
        private Matrix4x4 m_LastContainerPose;

        private readonly List<Transform> m_Knots = new List<Transform>();
        private float[] m_In = new float[0];
        private float[] m_Out = new float[0];

        private void OnEnable()
        {
            m_Container = GetComponent<SplineContainer>();
            m_LastPoses = new Matrix4x4[0];
            Rebuild();
        }

        private void LateUpdate()
        {
            if (AnchorsMoved())
                Rebuild();
        }

        private bool AnchorsMoved()
        {
            // A changed anchor count or setting, or a moved container, forces a rebuild even when
            // no anchor moved.
            if (m_LastPoses.Length != anchors.Length || m_LastClosed != closed || m_LastSmooth != smooth
                || m_LastTangentScale != tangentScale || m_LastContainerPose != transform.localToWorldMatrix)
                return true;

            // A slot left empty keeps a zero pose, so an anchor cleared or destroyed since counts
            // as moved.
            for (var a = 0; a < anchors.Length; a++)
                if ((anchors[a] != null ? anchors[a].localToWorldMatrix : default) != m_LastPoses[a])
                    return true;

            return false;
        }

        /// <summary>
        /// Rebuilds the spline from the current anchor transforms.
        /// </summary>
        public void Rebuild()
        {
            if (m_Container == null)
                return;

            var spline = m_Container.Spline;
            var worldToLocal = transform.worldToLocalMatrix;
            // Tangents are along local z, so the knot rotation must be relative to the container
            // for them to point along the anchor's forward.
            var localOrientation = Quaternion.Inverse(transform.rotation);

            // Every assigned anchor becomes a spline knot.
            m_Knots.Clear();
            // Poses are indexed by anchor slot, not knot index, so null slots keep the two aligned
            // with the anchors array for the comparison in AnchorsMoved.
            m_LastPoses = new Matrix4x4[anchors.Length];
            for (var a = 0; a < anchors.Length; a++)
            {
                if (anchors[a] == null)
                    continue;

                m_Knots.Add(anchors[a]);
                m_LastPoses[a] = anchors[a].localToWorldMatrix;
            }

            var count = m_Knots.Count;
            // The knots are only recreated when the count changes; otherwise existing knots are
            // updated in place to avoid needless spline change events.
            if (spline.Count != count)
            {
                spline.Clear();
                for (var k = 0; k < count; k++)
                    spline.Add(new BezierKnot(float3.zero), TangentMode.Continuous);
            }

            if (spline.Closed != closed)
                spline.Closed = closed;

            m_LastClosed = closed;
            m_LastSmooth = smooth;
            m_LastTangentScale = tangentScale;
            m_LastContainerPose = transform.localToWorldMatrix;

            ComputeTangentLengths();

            for (var k = 0; k < count; k++)
            {
                var anchor = m_Knots[k];

                var localPos = (float3)worldToLocal.MultiplyPoint3x4(anchor.position);
                // Keep the anchor's own rotation, re-expressed relative to this container, so a banked
                // anchor produces a banked spline at that knot.
                quaternion localRot = localOrientation * anchor.rotation;

                if (spline.GetTangentMode(k) != TangentMode.Continuous)
                    spline.SetTangentMode(k, TangentMode.Continuous);

                var knot = new BezierKnot(
                    localPos,
                    new float3(0, 0, -m_In[k]),
                    new float3(0, 0, m_Out[k]),
                    localRot);

                // Writing only changed knots avoids marking the spline dirty every frame.
                if (!spline[k].Equals(knot))
                    spline.SetKnot(k, knot);
            }
        }

        private void ComputeTangentLengths()
        {
            var count = m_Knots.Count;
            if (m_In.Length != count)
            {
                m_In = new float[count];
                m_Out = new float[count];
            }

            if (!smooth)
            {
                for (var k = 0; k < count; k++)
                    m_In[k] = m_Out[k] = tangentScale * NeighbourDistance(k);

                return;
            }

            for (var k = 0; k < count; k++)
            {
                m_In[k] = BaseLength(k, -1);
                m_Out[k] = BaseLength(k, 1);
            }

            for (var pass = 0; pass < k_SmoothPasses; pass++)
            {
                // Balance each knot's tangent lengths so the curve yields equally on both sides of it.
                for (var knot = 0; knot < count; knot++)
                {
                    var prev = Neighbour(knot, -1);
                    var next = Neighbour(knot, 1);
                    // End knots of an open spline keep their base lengths, since they have only
                    // one neighbour.
                    if (prev < 0 || next < 0)
                        continue;

                    var pos = m_Knots[knot].position;
                    var fwd = m_Knots[knot].forward;
                    var lengthIn = BaseLength(knot, -1);
                    var lengthOut = BaseLength(knot, 1);

                    // Reads the neighbours' lengths from the current pass, so later knots see
                    // earlier knots' updated values; repeating the passes lets the lengths settle.
                    var prevEnd = m_Knots[prev].position + m_Knots[prev].forward * m_Out[prev];
                    var nextEnd = m_Knots[next].position - m_Knots[next].forward * m_In[next];

                    // Directions to the neighbours' tangent ends, projected onto the plane across this knot.
                    var toPrev = Vector3.ProjectOnPlane(prevEnd - pos, fwd);
                    var toNext = Vector3.ProjectOnPlane(nextEnd - pos, fwd);

                    var distPrev = toPrev.magnitude;
                    var distNext = toNext.magnitude;

                    // A near-zero projection or neighbours on the same side of the knot would make
                    // the ratio divide by zero or flip the bend, so the base lengths are restored.
                    if (distPrev < 1e-5f || distNext < 1e-5f || Vector3.Dot(toPrev, toNext) <= 0f)
                    {
                        // There is no meaningful ratio. Keep the base lengths.
                        m_In[knot] = lengthIn;
                        m_Out[knot] = lengthOut;
                        continue;
                    }

                    // The ratio is square-rooted so the shift is split between the two sides.
                    // Example: distNext 4, distPrev 1 gives yield 2, so out may grow to twice in,
                    // and in is then out / 2.
                    var yield = Mathf.Sqrt(distNext / distPrev);

                    // Out never exceeds its base length; in is derived from the same shrunk value,
                    // so out / in stays equal to yield unless a floor below lifts one of them.
                    var shrunk = Mathf.Min(lengthOut, yield * lengthIn);
                    m_Out[knot] = Mathf.Max(shrunk, lengthOut * k_MinSmoothedLength);
                    m_In[knot] = Mathf.Max(shrunk / yield, lengthIn * k_MinSmoothedLength);
                }
            }
        }

        /// <summary>
        /// The base tangent length of a knot on one side - scaled by its neighbour on that side,
        /// falling back to the other side at the ends of an open spline.
        /// </summary>
        private float BaseLength(int knot, int side)
        {
            var neighbour = Neighbour(knot, side);
            if (neighbour < 0)
                neighbour = Neighbour(knot, -side);

            return neighbour < 0
                ? 0f
                : tangentScale * Vector3.Distance(m_Knots[knot].position, m_Knots[neighbour].position);
        }

        /// <summary>
        /// The index of a knot's neighbour, or -1 at the end of an open spline.
        /// </summary>
        private int Neighbour(int knot, int side)
        {
            var count = m_Knots.Count;
            var index = knot + side;

            if (closed)
                return count <= 1 ? -1 : (index + count) % count;

            return index < 0 || index >= count ? -1 : index;
        }

        /// <summary>
        /// Settings for a segment of this spline curve, taken from the TrackPiece on the anchor that
        /// ends that segment. Segment i runs from anchor i to anchor i + 1 (wrapping on a closed loop).
        /// </summary>
        public SegmentSettings GetCurveSettings(int curve)
        {
            if (anchors.Length == 0)
                return default;

            // Indexes raw anchor slots, so a null anchor yields default settings and segment
            // numbers shift relative to knots when nulls are present. Curve must be non-negative.
            var end = anchors[(curve + 1) % anchors.Length];
            return end != null && end.TryGetComponent(out TrackPiece piece) ? piece.segment : default;
        }

        private float NeighbourDistance(int knot)
        {
            var prev = Neighbour(knot, -1);
            var next = Neighbour(knot, 1);
            var pos = m_Knots[knot].position;

            if (prev >= 0 && next >= 0)
                return Mathf.Min(Vector3.Distance(pos, m_Knots[prev].position), Vector3.Distance(pos, m_Knots[next].position));
            if (next >= 0)
                return Vector3.Distance(pos, m_Knots[next].position);
            if (prev >= 0)
                return Vector3.Distance(pos, m_Knots[prev].position);

            return 0f;
        }
    }
}
