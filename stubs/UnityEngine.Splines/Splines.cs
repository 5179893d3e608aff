// Stand-in for Unity's UnityEngine.Splines package (com.unity.splines): only the members the game calls.
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public enum TangentMode { Continuous = 3 }

    // A component holding one spline (a new container already has an empty one).
    public class SplineContainer : MonoBehaviour
    {
        [SerializeField] Spline m_Spline = new Spline();
        public Spline Spline { get => m_Spline; set => m_Spline = value; }
    }

    [Serializable]
    public struct BezierKnot : IEquatable<BezierKnot>
    {
        public float3 Position, TangentIn, TangentOut;
        public quaternion Rotation;
        public BezierKnot(float3 position) : this(position, float3.zero, float3.zero, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation)
        {
            Position = position; TangentIn = tangentIn; TangentOut = tangentOut; Rotation = rotation;
        }
        public bool Equals(BezierKnot o) => Position.Equals(o.Position) && TangentIn.Equals(o.TangentIn) && TangentOut.Equals(o.TangentOut) && Rotation.Equals(o.Rotation);
        public override bool Equals(object o) => o is BezierKnot k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(Position, TangentIn, TangentOut, Rotation);
        public override string ToString() => "{" + Position + ", " + Rotation + "}";
    }

    [Serializable]
    public struct BezierCurve : IEquatable<BezierCurve>
    {
        public float3 P0, P1, P2, P3;
        public BezierCurve(float3 p0, float3 p1, float3 p2, float3 p3) { P0 = p0; P1 = p1; P2 = p2; P3 = p3; }
        public bool Equals(BezierCurve o) => P0.Equals(o.P0) && P1.Equals(o.P1) && P2.Equals(o.P2) && P3.Equals(o.P3);
        public override bool Equals(object o) => o is BezierCurve c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(P0, P1, P2, P3);
    }

    [Serializable]
    public struct DistanceToInterpolation
    {
        public float Distance;
        public float T;
    }

    // Knots with per-knot tangent modes. Tangents are stored as given (the game always writes collinear ones).
    [Serializable]
    public class Spline
    {
        [SerializeField] List<BezierKnot> m_Knots = new List<BezierKnot>();
        [SerializeField] List<TangentMode> m_Modes = new List<TangentMode>();
        [SerializeField] bool m_Closed;

        public int Count => m_Knots.Count;
        public bool Closed { get => m_Closed; set => m_Closed = value; }
        public BezierKnot this[int index] => m_Knots[index];
        public void Clear() { m_Knots.Clear(); m_Modes.Clear(); }
        public void Add(BezierKnot knot, TangentMode mode) { m_Knots.Add(knot); m_Modes.Add(mode); }
        public TangentMode GetTangentMode(int index) => m_Modes[index];
        public void SetTangentMode(int index, TangentMode mode) => m_Modes[index] = mode;
        public void SetKnot(int index, BezierKnot knot) => m_Knots[index] = knot;

        // Curve i runs from knot i to knot i+1 (knot 0 after the last one on a closed spline);
        // the tangents are in knot space and turned by each knot's rotation.
        public BezierCurve GetCurve(int index)
        {
            BezierKnot a = m_Knots[index], b = m_Knots[(index + 1) % m_Knots.Count];
            return new BezierCurve(a.Position, a.Position + math.rotate(a.Rotation, a.TangentOut),
                b.Position + math.rotate(b.Rotation, b.TangentIn), b.Position);
        }
    }

    public static class CurveUtility
    {
        public static float3 EvaluatePosition(BezierCurve c, float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t, b0 = u * u * u, b1 = 3f * u * u * t, b2 = 3f * u * t * t, b3 = t * t * t;
            return c.P0 * b0 + c.P1 * b1 + c.P2 * b2 + c.P3 * b3;
        }

        // The (un-normalised) derivative dB/dt.
        public static float3 EvaluateTangent(BezierCurve c, float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            return (c.P1 - c.P0) * (3f * u * u) + (c.P2 - c.P1) * (6f * u * t) + (c.P3 - c.P2) * (3f * t * t);
        }

        // Fills every entry i with the arc length from t=0 to t=i/(n-1) (5-point Gauss-Legendre per entry).
        public static void CalculateCurveLengths(BezierCurve curve, DistanceToInterpolation[] lookupTable)
        {
            int n = lookupTable.Length;
            if (n == 0) return;
            lookupTable[0] = new DistanceToInterpolation { Distance = 0f, T = 0f };
            double total = 0;
            for (int i = 1; i < n; i++)
            {
                double t0 = (i - 1) / (double)(n - 1), t1 = i / (double)(n - 1);
                total += SpeedIntegral(curve, t0, t1);
                lookupTable[i] = new DistanceToInterpolation { Distance = (float)total, T = (float)t1 };
            }
        }

        static readonly double[] s_Nodes = { 0.0, -0.5384693101056831, 0.5384693101056831, -0.9061798459386640, 0.9061798459386640 };
        static readonly double[] s_Weights = { 0.5688888888888889, 0.4786286704993665, 0.4786286704993665, 0.2369268850561891, 0.2369268850561891 };

        static double SpeedIntegral(BezierCurve c, double t0, double t1)
        {
            double half = 0.5 * (t1 - t0), mid = 0.5 * (t0 + t1), sum = 0;
            for (int k = 0; k < 5; k++)
            {
                double t = mid + half * s_Nodes[k], u = 1 - t, a = 3 * u * u, b = 6 * u * t, d = 3 * t * t;
                double x = (c.P1.x - c.P0.x) * a + (c.P2.x - c.P1.x) * b + (c.P3.x - c.P2.x) * d;
                double y = (c.P1.y - c.P0.y) * a + (c.P2.y - c.P1.y) * b + (c.P3.y - c.P2.y) * d;
                double z = (c.P1.z - c.P0.z) * a + (c.P2.z - c.P1.z) * b + (c.P3.z - c.P2.z) * d;
                sum += s_Weights[k] * Math.Sqrt(x * x + y * y + z * z);
            }
            return sum * half;
        }

        // Inverts a table from CalculateCurveLengths: distance (clamped to the curve) to t, linear between entries.
        public static float GetDistanceToInterpolation(DistanceToInterpolation[] lookupTable, float distance)
        {
            if (lookupTable == null || lookupTable.Length < 1 || distance <= 0f) return 0f;
            int last = lookupTable.Length - 1;
            if (distance >= lookupTable[last].Distance) return 1f;
            for (int i = 1; i <= last; i++)
            {
                DistanceToInterpolation a = lookupTable[i - 1], b = lookupTable[i];
                if (distance < b.Distance)
                {
                    float span = b.Distance - a.Distance;
                    return span <= 0f ? a.T : a.T + (b.T - a.T) * ((distance - a.Distance) / span);
                }
            }
            return 1f;
        }
    }
}
