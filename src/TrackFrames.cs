using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;
using Unity.Mathematics;

namespace BrameNix.CoasterCreator
{
    // Reads the roll the spline's knots ask for, and twists each curve so it
    // is obeyed.
    [ExecuteAlways]
    [RequireComponent(typeof(SplineContainer))]
    public class TrackFrames : MonoBehaviour
    {
        const int k_LengthResolution = 30;
        const int k_Normals = 16;

        // Per-curve data, versioned so everything built on it can tell when a
        // curve changed.
        class Curve
        {
            public BezierKnot start, end;
            public bool valid;
            public BezierCurve bezier;
            public float length;
            public float twist;
            public int version;
            public readonly DistanceToInterpolation[] lengths = new DistanceToInterpolation[k_LengthResolution];
            public readonly float3[] untwisted = new float3[k_Normals];
            public readonly float3[] tangents = new float3[k_Normals];
            public readonly float3[] normals = new float3[k_Normals];
        }

        readonly List<Curve> m_Curves = new List<Curve>();
        readonly List<float> m_Starts = new List<float>();
        SplineContainer m_Container;
        float m_Length;
        bool m_Closed;
        int m_Version;

        [Tooltip("Ease the banking in and out across the arrows, instead of rolling at a steady rate between each pair.")]
        public bool smoothRoll = true;
        readonly float3[] m_Scratch = new float3[k_Normals];
        bool m_LastSmoothRoll;

        public int CurveCount => m_Curves.Count;
        public float Length => m_Length;
        public bool Closed => m_Closed;
        public int Version => m_Version;
        public float CurveStart(int curve) => m_Starts[curve];
        public float CurveLength(int curve) => m_Curves[curve].length;
        public int CurveVersion(int curve) => m_Curves[curve].version;

        void OnEnable()
        {
            m_Container = GetComponent<SplineContainer>();
        }

        // Rebuilds the arc-length tables and twist solve for any curve whose
        // knots changed.
        public void Sync()
        {
            if (m_Container == null)
                m_Container = GetComponent<SplineContainer>();

            var spline = m_Container.Spline;
            // An open spline with n knots has n-1 curves and a closed one has n, because the last
            // knot joins back to the first. Fewer than two knots gives no curves.
            int desired = spline.Count < 2 ? 0 : spline.Closed ? spline.Count : spline.Count - 1;
            bool changed = desired != m_Curves.Count || spline.Closed != m_Closed || smoothRoll != m_LastSmoothRoll;
            m_Closed = spline.Closed;
            m_LastSmoothRoll = smoothRoll;

            while (m_Curves.Count > desired)
                m_Curves.RemoveAt(m_Curves.Count - 1);
            while (m_Curves.Count < desired)
                m_Curves.Add(new Curve());

            for (int i = 0; i < desired; i++)
            {
                var data = m_Curves[i];
                var a = spline[i];
                var b = spline[(i + 1) % spline.Count];

                // Only curves whose end knots changed are re-measured and re-framed. The twist
                // pass below still runs for every curve, because a knot's roll rate depends on
                // both neighbouring curves.
                if (!data.valid || !data.start.Equals(a) || !data.end.Equals(b))
                {
                    data.start = a;
                    data.end = b;
                    data.valid = true;
                    data.bezier = spline.GetCurve(i);
                    CurveUtility.CalculateCurveLengths(data.bezier, data.lengths);
                    data.length = data.lengths[k_LengthResolution - 1].Distance;
                    ComputeUntwisted(data);
                    data.version++;
                    changed = true;
                }
            }

            if (!changed)
                return;

            // Rates come from every curve's twist, so this pass has to wait until all curves are
            // recomputed above.
            for (int i = 0; i < desired; i++)
            {
                var data = m_Curves[i];
                float startRate = RollRateAt(i);
                float endRate = RollRateAt(i + 1);
                ApplyTwist(data, startRate, endRate, m_Scratch);
                // A curve's version is bumped only when its normals really moved, so work built on
                // one curve can skip rebuilding when only a neighbour changed.
                if (!SameNormals(data.normals, m_Scratch))
                {
                    System.Array.Copy(m_Scratch, data.normals, k_Normals);
                    data.version++;
                }
            }

            m_Version++;
            // Starts are cumulative. For curve lengths 3, 5 and 2 they are 0, 3 and 8, and the
            // total length is 10.
            m_Starts.Clear();
            m_Length = 0f;
            foreach (var data in m_Curves)
            {
                m_Starts.Add(m_Length);
                m_Length += data.length;
            }
        }

        // The roll rate at a knot, from the curves on either side of it.
        // Where their rates disagree in sign, or either has none, the track
        // doesn't roll at that knot at all.
        float RollRateAt(int knot)
        {
            int curveCount = m_Curves.Count;
            int before = knot - 1;
            int after = knot;
            // On a closed circuit, knot 0 sits between the last curve and the first. On an open
            // one, the end knots get a rate of 0.
            if (m_Closed)
            {
                before = (before + curveCount) % curveCount;
                after %= curveCount;
            }
            else if (before < 0 || after >= curveCount)
                return 0f;

            float leaving = Rate(m_Curves[before]);
            float entering = Rate(m_Curves[after]);

            if (leaving == 0f || entering == 0f || Mathf.Sign(leaving) != Mathf.Sign(entering))
                return 0f;

            // The harmonic mean. Equal rates give that rate back.
            return 2f / (1f / leaving + 1f / entering);
        }

        // A curve's rate is its twist over its own length. A curve with no
        // twist of its own offers none.
        static float Rate(Curve curve)
        {
            // Thresholds keep a near-zero length or twist from producing a huge or noisy rate.
            if (curve.length < 1e-6f || Mathf.Abs(curve.twist) < 1e-4f)
                return 0f;
            return curve.twist / curve.length;
        }

        // Spreads a curve's twist along its normals: either at a steady rate,
        // or eased in and out so the rate at each end matches its knot.
        void ApplyTwist(Curve data, float startRate, float endRate, float3[] normals)
        {
            normals[0] = data.untwisted[0];
            for (int n = 1; n < k_Normals; n++)
            {
                float t = n / (float)(k_Normals - 1);
                float angle;
                if (smoothRoll)
                {
                    // Hermite in the rates, scaled by the length: the basis
                    // runs over [0,1], but one unit of t is a whole curve's
                    // worth of rate.
                    float t2 = t * t, t3 = t2 * t;
                    // At t=0 the angle is 0 and at t=1 it is exactly the twist, so both ends stay
                    // on the knot ups. The two rate terms only set the slope at each end.
                    angle = (-2f * t3 + 3f * t2) * data.twist
                        + (t3 - 2f * t2 + t) * startRate * data.length
                        + (t3 - t2) * endRate * data.length;
                }
                else
                    angle = data.twist * t;
                // Skipping the rotation when the angle is zero keeps the normals exactly
                // untwisted, so SameNormals can match them.
                normals[n] = angle == 0f
                    ? data.untwisted[n]
                    : math.rotate(quaternion.AxisAngle(data.tangents[n], angle), data.untwisted[n]);
            }
        }

        // Carries the start knot's up along the curve without twisting, and
        // records the twist still needed to reach the end knot's up.
        static void ComputeUntwisted(Curve data)
        {
            var curve = data.bezier;
            float3 entry = math.rotate(data.start.Rotation, math.up());
            float3 exit = math.rotate(data.end.Rotation, math.up());

            // A knot without tangents leaves a degenerate control point; put
            // each missing one a third of the chord from its knot.
            {
                float3 chord = curve.P3 - curve.P0;
                // A zero-length first or last control leg gives a zero tangent at that end, and
                // the frame cross product below would then have no direction.
                if (math.lengthsq(curve.P1 - curve.P0) < 1e-12f)
                    curve.P1 = curve.P0 + chord / 3f;
                if (math.lengthsq(curve.P2 - curve.P3) < 1e-12f)
                    curve.P2 = curve.P3 - chord / 3f;
            }

            float3 position = curve.P0;
            float3 tangent = curve.P1 - curve.P0;
            float3 normal = entry;
            // Zero when the first tangent is parallel to the entry up, which the branch below
            // handles.
            float3 binormal = math.cross(tangent, normal);
            data.twist = 0f;

            if (math.lengthsq(binormal) < 1e-12f)
            {
                // The curve starts straight along the entry up, so there is
                // no frame to carry; blend between the two knots' ups instead.
                for (int n = 0; n < k_Normals; n++)
                {
                    float t = n / (float)(k_Normals - 1);
                    data.untwisted[n] = math.normalize(math.lerp(entry, exit, t));
                    data.tangents[n] = math.normalizesafe(CurveUtility.EvaluateTangent(curve, t), math.forward());
                }
                return;
            }
            binormal = math.normalize(binormal);

            data.untwisted[0] = normal;
            data.tangents[0] = math.normalize(tangent);

            for (int n = 1; n < k_Normals; n++)
            {
                float t = n / (float)(k_Normals - 1);

                // Double reflection: reflect the frame across the chord, then
                // across the difference of the tangents.
                float3 nextPosition = CurveUtility.EvaluatePosition(curve, t);
                float3 nextTangent = CurveUtility.EvaluateTangent(curve, t);
                float3 chord = nextPosition - position;
                float chordSq = math.dot(chord, chord);
                // The chord is nonzero because the control points are spread apart. The step is
                // 1/15 of the curve with 16 normals.
                float3 reflectedBinormal = binormal - chord * (2f / chordSq) * math.dot(chord, binormal);
                float3 reflectedTangent = tangent - chord * (2f / chordSq) * math.dot(chord, tangent);
                float3 reflectedNext = nextTangent - reflectedTangent;
                float reflectedSq = math.dot(reflectedNext, reflectedNext);
                // Zero where the reflected tangent already matches, so the
                // reflected binormal is kept as it is.
                binormal = reflectedSq > 1e-12f
                    ? math.normalize(reflectedBinormal - reflectedNext * (2f / reflectedSq) * math.dot(reflectedNext, reflectedBinormal))
                    : math.normalize(reflectedBinormal);

                normal = math.normalize(math.cross(binormal, nextTangent));
                position = nextPosition;
                tangent = nextTangent;

                data.untwisted[n] = normal;
                data.tangents[n] = math.normalize(nextTangent);
            }

            // Pick the sense of turn that carries the last normal onto the
            // end knot's up.
            float3 final = data.untwisted[k_Normals - 1];
            // The acos gives only the size of the angle. The two trial rotations below find its
            // sign around the end tangent, and the result lies within ±π.
            float primary = math.acos(math.clamp(math.dot(final, exit), -1f, 1f));
            if (primary == 0f)
                return;

            float3 axis = data.tangents[k_Normals - 1];
            float alternateA = math.acos(math.clamp(math.dot(math.rotate(quaternion.AxisAngle(axis, primary), final), exit), -1f, 1f));
            float alternateB = math.acos(math.clamp(math.dot(math.rotate(quaternion.AxisAngle(axis, -primary), final), exit), -1f, 1f));
            data.twist = alternateA <= alternateB ? primary : -primary;
        }

        public struct Frame
        {
            public Vector3 position, forward, right, up;

            public Vector3 Offset(float x, float y) => position + right * x + up * y;
        }

        // The frame at a distance along the circuit, wrapping when closed.
        // Arc-length parameterized, so rider speed is uniform regardless of
        // segment lengths.
        public Frame FrameAt(float distance)
        {
            int curve = CurveAt(distance, out float curveDistance);
            if (curve < 0)
                return new Frame { forward = Vector3.forward, right = Vector3.right, up = Vector3.up };
            return FrameOnCurve(curve, curveDistance);
        }

        // Which curve a distance along the circuit falls in, and how far into
        // it. Closed circuits wrap.
        public int CurveAt(float distance, out float curveDistance)
        {
            int curveCount = m_Curves.Count;
            if (curveCount == 0)
            {
                curveDistance = 0f;
                return -1;
            }

            // On a closed circuit a distance of m_Length+2 wraps to 2. On an open one, distances
            // past either end clamp to that end.
            distance = m_Closed
                ? Mathf.Repeat(distance, m_Length)
                : Mathf.Clamp(distance, 0f, m_Length);

            // Binary search for the curve containing this distance.
            int lo = 0, hi = curveCount - 1;
            while (lo < hi)
            {
                // Rounding mid upward keeps lo = mid from looping forever. The search finds the
                // last curve whose start is at or below the distance.
                int mid = (lo + hi + 1) / 2;
                if (m_Starts[mid] <= distance) lo = mid;
                else hi = mid - 1;
            }
            curveDistance = distance - m_Starts[lo];
            return lo;
        }

        // The frame at a distance along one curve. Arc-length parameterized,
        // so the rider's speed along the distance is constant on the curve.
        public Frame FrameOnCurve(int curve, float curveDistance)
        {
            var data = m_Curves[curve];
            var lengths = data.lengths;

            // The tables hold 30 samples, so the t they give is approximate between samples.
            float t = CurveUtility.GetDistanceToInterpolation(lengths, Mathf.Clamp(curveDistance, 0f, data.length));
            Vector3 position = CurveUtility.EvaluatePosition(data.bezier, t);
            float3 tangent = CurveUtility.EvaluateTangent(data.bezier, t);
            Vector3 forward = math.lengthsq(tangent) > 1e-10f ? (Vector3)math.normalize(tangent) : Vector3.forward;

            Vector3 up = UpAt(data, t);
            // Forward and up are rebuilt into an orthonormal set, since the slerped up need not be
            // exactly perpendicular to forward.
            Vector3 right = Vector3.Cross(up, forward);
            if (right.sqrMagnitude <= 1e-8f)
            {
                // The up runs along the track here, so the cross product
                // gives no direction; fall back to world up.
                right = Vector3.Cross(Vector3.up, forward).normalized;
            }
            else
                right = right.normalized;

            return new Frame
            {
                position = position,
                forward = forward,
                right = right,
                up = Vector3.Cross(forward, right)
            };
        }

        static Vector3 UpAt(Curve data, float t)
        {
            float samples = Mathf.Clamp01(t) * (k_Normals - 1);
            // The index is capped at 14 so that t=1 uses the last pair with a weight of 1 and
            // never reads past the array.
            int i = Mathf.Min(Mathf.FloorToInt(samples), k_Normals - 2);
            return Vector3.Slerp(data.normals[i], data.normals[i + 1], samples - i);
        }

        static bool SameNormals(float3[] a, float3[] b)
        {
            for (int i = 0; i < k_Normals; i++)
            {
                if (math.lengthsq(a[i] - b[i]) > 1e-12f)
                    return false;
            }
            return true;
        }
    }
}
