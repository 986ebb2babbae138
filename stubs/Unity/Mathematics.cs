// Stand-in for the Unity engine (Unity.Mathematics): the vector and matrix types and the math functions the SDK calls, computed for real.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float3(float v)
        {
            x = v;
            y = v;
            z = v;
        }

        public static readonly float3 zero = default;

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);

        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is float3 o && Equals(o);
        /// <summary>
        /// Hash values come from HashCode.Combine, which is seeded per process, so they change
        /// between runs; Unity.Mathematics derives them from math.hash, which gives the same value
        /// on every run.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    [Serializable]
    public struct float4 : IEquatable<float4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float3 xyz
        {
            get => new float3(x, y, z);
            set
            {
                x = value.x;
                y = value.y;
                z = value.z;
            }
        }

        public float4 wxyz => new float4(w, x, y, z);
        public float4 xwyz => new float4(x, w, y, z);
        public float4 xywz => new float4(x, y, w, z);

        public static float4 operator -(float4 a, float b) => new float4(a.x - b, a.y - b, a.z - b, a.w - b);
        public static float4 operator /(float4 a, float b) => new float4(a.x / b, a.y / b, a.z / b, a.w / b);
        public static float4 operator /(float4 a, float4 b) => new float4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);

        public bool Equals(float4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object obj) => obj is float4 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }

    [Serializable]
    public struct float3x3
    {
        public float3 c0;
        public float3 c1;
        public float3 c2;
    }

    /// <summary>Column-major 4x4 matrix (columns c0..c3).</summary>
    [Serializable]
    public struct float4x4
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4 c3;

        public static implicit operator float4x4(UnityEngine.Matrix4x4 m)
        {
            return new float4x4 { c0 = Column(m, 0), c1 = Column(m, 1), c2 = Column(m, 2), c3 = Column(m, 3) };
        }

        private static float4 Column(UnityEngine.Matrix4x4 m, int i)
        {
            UnityEngine.Vector4 c = m.GetColumn(i);
            return new float4(c.x, c.y, c.z, c.w);
        }
    }

    [Serializable]
    public struct int2 : IEquatable<int2>
    {
        public int x;
        public int y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(int2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is int2 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
    }

    [Serializable]
    public struct int3
    {
        public int x;
        public int y;
        public int z;
    }

    [Serializable]
    public struct int4
    {
        public int x;
        public int y;
        public int z;
        public int w;
    }

    [Serializable]
    public struct double3
    {
        public double x;
        public double y;
        public double z;

        /// <summary>
        /// This constructor is internal in this stub. In Unity.Mathematics it is public.
        /// </summary>
        internal double3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator double3(double v) => new double3(v, v, v);
        public static explicit operator double3(float3 v) => new double3(v.x, v.y, v.z);
    }

    [Serializable]
    public struct bool2
    {
        public bool x;
        public bool y;
    }

    [Serializable]
    public struct quaternion
    {
        public float4 value;
    }

    public static class math
    {
        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float3 s) => x + s * (y - x);

        public static float min(float x, float y) => x < y ? x : y;
        public static float3 min(float3 x, float3 y) => new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));

        public static float max(float x, float y) => x > y ? x : y;
        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));
        public static double3 max(double3 x, double3 y) => new double3(Math.Max(x.x, y.x), Math.Max(x.y, y.y), Math.Max(x.z, y.z));

        public static float abs(float x) => MathF.Abs(x);
        public static float4 abs(float4 x) => new float4(MathF.Abs(x.x), MathF.Abs(x.y), MathF.Abs(x.z), MathF.Abs(x.w));

        public static float ceil(float x) => MathF.Ceiling(x);
        public static float round(float x) => MathF.Round(x, MidpointRounding.ToEven);
        public static float log(float x) => MathF.Log(x);
        public static float3 log(float3 x) => new float3(MathF.Log(x.x), MathF.Log(x.y), MathF.Log(x.z));
        public static double sqrt(double x) => Math.Sqrt(x);
        public static double saturate(double x) => x < 0d ? 0d : x > 1d ? 1d : x;

        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;

        public static float length(float3 x) => MathF.Sqrt(dot(x, x));
        public static double length(double3 x) => Math.Sqrt(x.x * x.x + x.y * x.y + x.z * x.z);

        public static float4 mul(float4x4 a, float4 b)
        {
            return new float4(
                a.c0.x * b.x + a.c1.x * b.y + a.c2.x * b.z + a.c3.x * b.w,
                a.c0.y * b.x + a.c1.y * b.y + a.c2.y * b.z + a.c3.y * b.w,
                a.c0.z * b.x + a.c1.z * b.y + a.c2.z * b.z + a.c3.z * b.w,
                a.c0.w * b.x + a.c1.w * b.y + a.c2.w * b.z + a.c3.w * b.w);
        }
    }
}
