// Stand-in for Unity's Mathematics package (Unity.Mathematics), written from this program's calls only; real maths.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct bool2 { public bool x, y; public bool2(bool x, bool y) { this.x = x; this.y = y; } }

    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = y = v; }
        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator +(float2 a, float b) => new float2(a.x + b, a.y + b);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);
        public static float2 operator *(float b, float2 a) => new float2(a.x * b, a.y * b);
        public static float2 operator /(float2 a, float b) => new float2(a.x / b, a.y / b);
        public static implicit operator float2(Vector2 v) => new float2(v.x, v.y);
        public static implicit operator Vector2(float2 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = y = z = v; }
        public float2 xy => new float2(x, y);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        // Resolves float3 - Vector3, which both types' operators would otherwise accept (FaceFirstPersonAvatarSystem).
        public static float3 operator -(float3 a, Vector3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float b, float3 a) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float2 xy, float z, float w) : this(xy.x, xy.y, z, w) { }
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator -(float4 a) => new float4(-a.x, -a.y, -a.z, -a.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static implicit operator float4(Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator Vector4(float4 v) => new Vector4(v.x, v.y, v.z, v.w);
    }

    public struct uint2 : IEquatable<uint2>
    {
        public uint x, y;
        public uint2(uint x, uint y) { this.x = x; this.y = y; }
        public static explicit operator uint2(float2 v) => new uint2((uint)v.x, (uint)v.y);
        public static bool2 operator ==(uint2 a, uint2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator !=(uint2 a, uint2 b) => new bool2(a.x != b.x, a.y != b.y);
        public bool Equals(uint2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is uint2 u && Equals(u);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public struct quaternion
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }
        public static readonly quaternion identity = new quaternion(0, 0, 0, 1);
        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        /// <summary>Rotation whose forward is along <paramref name="forward"/> and up near <paramref name="up"/>; identity when they are degenerate or parallel.</summary>
        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float fl = math.length(forward), ul = math.length(up);
            if (fl < 1e-35f || ul < 1e-35f) return identity;
            var f = forward / fl;
            var r = math.cross(up / ul, f);
            var rl = math.length(r);
            // Near-parallel inputs are rejected here once the cross product is shorter than 1e-6,
            // a much wider cut than Unity, which tests squared lengths against 1e-35 and so
            // returns identity in fewer near-parallel cases.
            if (rl < 1e-6f) return identity;
            r /= rl;
            var u = math.cross(f, r);
            // Rotation matrix with columns r, u, f to quaternion.
            float m00 = r.x, m11 = u.y, m22 = f.z, tr = m00 + m11 + m22;
            float4 q;
            if (tr > 0) { float s = MathF.Sqrt(tr + 1) * 2; q = new float4((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1 + m00 - m11 - m22) * 2; q = new float4(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s); }
            else if (m11 > m22) { float s = MathF.Sqrt(1 + m11 - m00 - m22) * 2; q = new float4((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s); }
            else { float s = MathF.Sqrt(1 + m22 - m00 - m11) * 2; q = new float4((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s); }
            return new quaternion(math.normalize(q));
        }
    }

    public static class math
    {
        public const double PI = Math.PI;
        public static float2 float2(float x, float y) => new float2(x, y);
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);
        public static float4 float4(float2 xy, float z, float w) => new float4(xy, z, w);
        public static float abs(float x) => MathF.Abs(x);
        public static float acos(float x) => MathF.Acos(x);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float degrees(float x) => x * (180f / MathF.PI);
        public static float min(float a, float b) => MathF.Min(a, b);
        public static float max(float a, float b) => MathF.Max(a, b);
        public static float clamp(float x, float a, float b) => MathF.Max(a, MathF.Min(b, x));
        public static bool any(bool2 b) => b.x || b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));
        public static float distance(float2 a, float2 b) { var d = a - b; return MathF.Sqrt(d.x * d.x + d.y * d.y); }
        public static float distance(float3 a, float3 b) => length(a - b);
        public static float3 normalize(float3 v) => v * (1f / length(v));
        public static float4 normalize(float4 v) => v * (1f / MathF.Sqrt(dot(v, v)));
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
        public static quaternion nlerp(quaternion q1, quaternion q2, float t)
        {
            var b = dot(q1.value, q2.value) < 0 ? -q2.value : q2.value;
            return new quaternion(normalize(q1.value + (b - q1.value) * t));
        }
    }
}
