// Stand-in for Unity's Mathematics package (Unity.Mathematics), from this program's calls only.
using System;

namespace Unity.Mathematics
{
    public struct float2 { public float x, y; public float2(float x, float y) { this.x = x; this.y = y; } }
    public struct float3 { public float x, y, z; public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; } }
    public struct float4 { public float x, y, z, w; public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; } }
    public struct uint2 { public uint x, y; public uint2(uint x, uint y) { this.x = x; this.y = y; } }
    public struct quaternion { public float4 value; public quaternion(float4 value) { this.value = value; } }
    public static class math { }
}
