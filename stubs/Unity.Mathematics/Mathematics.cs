// Stand-in for Unity's Unity.Mathematics package (com.unity.mathematics): float3, float4, quaternion and the math functions the game calls.
#pragma warning disable CS8981 // lower-case type names (quaternion, math) are the package's own
using System;
using System.Globalization;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static readonly float3 zero = default;
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float s) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator *(float s, float3 a) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator /(float3 a, float s) => new float3(a.x / s, a.y / s, a.z / s);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 v && Equals(v);
        /// <summary>
        /// This hash differs from the package's, which hashes the components with math.hash, so
        /// hash values here do not match the real ones.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float3({0}f, {1}f, {2}f)", x, y, z);
    }

    [Serializable]
    public struct float4 : IEquatable<float4>
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        /// <summary>
        /// xyz can only be read in this stub; in the package the swizzle can also be assigned.
        /// </summary>
        public float3 xyz => new float3(x, y, z);
        public bool Equals(float4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is float4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float4({0}f, {1}f, {2}f, {3}f)", x, y, z, w);
    }

    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);
        // The axis is expected to be unit length (not normalised here); the angle is in radians.
        public static quaternion AxisAngle(float3 axis, float angle)
        {
            float s = (float)Math.Sin(0.5f * angle), c = (float)Math.Cos(0.5f * angle);
            return new quaternion(new float4(axis * s, c));
        }
        /// <summary>
        /// Only this direction of the conversion exists in this stub; the package also converts a
        /// quaternion back to a UnityEngine.Quaternion implicitly.
        /// </summary>
        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public bool Equals(quaternion o) => value.Equals(o.value);
        public override bool Equals(object o) => o is quaternion q && Equals(q);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "quaternion({0}f, {1}f, {2}f, {3}f)", value.x, value.y, value.z, value.w);
    }

    public static class math
    {
        const float FLT_MIN_NORMAL = 1.175494351e-38f;
        public static float3 up() => new float3(0f, 1f, 0f);
        public static float3 forward() => new float3(0f, 0f, 1f);
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float3 normalize(float3 v) => v * (1f / (float)Math.Sqrt(dot(v, v)));
        public static float3 normalizesafe(float3 v, float3 defaultvalue = default)
        {
            float len = dot(v, v);
            return len > FLT_MIN_NORMAL ? v * (1f / (float)Math.Sqrt(len)) : defaultvalue;
        }
        public static float3 lerp(float3 a, float3 b, float t) => a + t * (b - a);
        public static float clamp(float v, float a, float b) => Math.Max(a, Math.Min(b, v));
        public static float acos(float v) => (float)Math.Acos(v);
        // v + 2w(u x v) + 2 u x (u x v), u = q.xyz.
        public static float3 rotate(quaternion q, float3 v)
        {
            float3 u = q.value.xyz;
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }
    }
}
