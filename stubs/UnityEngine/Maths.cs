// Stand-in for Unity's maths types (not the Unity engine): real results, handed on to
// System.Numerics where it does the work. Matrix4x4 keeps Unity's column-vector convention.
using System;
using Num = System.Numerics;

namespace UnityEngine
{
  public struct Vector2
  {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero { get { return new Vector2(0, 0); } }
    public static Vector2 one { get { return new Vector2(1, 1); } }
    public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
    public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
    public static Vector2 operator *(float d, Vector2 a) { return new Vector2(a.x * d, a.y * d); }
    public static Vector2 operator *(Vector2 a, float d) { return d * a; }
    /// <summary>
    /// Components print with default float formatting, whereas Unity prints a fixed number of
    /// decimals.
    /// </summary>
    public override string ToString() { return "(" + x + ", " + y + ")"; }
  }

  public struct Vector3
  {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
    public static Vector3 one { get { return new Vector3(1, 1, 1); } }
    public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
    public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
    public void Scale(Vector3 s) { x *= s.x; y *= s.y; z *= s.z; }
    public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
    public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
    public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
    public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    public static Vector3 operator *(float d, Vector3 a) { return a * d; }
    public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
    public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0); }
    internal Num.Vector3 N { get { return new Num.Vector3(x, y, z); } }
    internal static Vector3 From(Num.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }
    public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
  }

  public struct Vector4
  {
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Vector4 one { get { return new Vector4(1, 1, 1, 1); } }
    public static Vector4 operator *(Vector4 a, float d) { return new Vector4(a.x * d, a.y * d, a.z * d, a.w * d); }
  }

  public struct Quaternion
  {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }
    /// <summary>Degrees; z first, then x, then y, as Unity rotates.</summary>
    public static Quaternion Euler(float x, float y, float z)
    {
      const float rad = (float)(Math.PI / 180.0);
      return From(Num.Quaternion.CreateFromYawPitchRoll(y * rad, x * rad, z * rad));
    }
    public static Quaternion operator *(Quaternion a, Quaternion b) { return From(a.N * b.N); }
    internal Num.Quaternion N { get { return new Num.Quaternion(x, y, z, w); } }
    internal static Quaternion From(Num.Quaternion q) { return new Quaternion(q.X, q.Y, q.Z, q.W); }
  }

  /// <summary>Unity's column-vector matrix, held as its System.Numerics (row-vector) transpose.</summary>
  public struct Matrix4x4
  {
    internal Num.Matrix4x4 n;
    Matrix4x4(Num.Matrix4x4 n) { this.n = n; }
    public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s)
    {
      return new Matrix4x4(Num.Matrix4x4.CreateScale(s.N) * Num.Matrix4x4.CreateFromQuaternion(Num.Quaternion.Normalize(r.N)) * Num.Matrix4x4.CreateTranslation(t.N));
    }
    public static Matrix4x4 Scale(Vector3 s) { return new Matrix4x4(Num.Matrix4x4.CreateScale(s.N)); }
    public Matrix4x4 inverse { get { Num.Matrix4x4 inv; Num.Matrix4x4.Invert(n, out inv); return new Matrix4x4(inv); } }
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) { return new Matrix4x4(b.n * a.n); }
    public static Vector4 operator *(Matrix4x4 m, Vector4 v)
    {
      var r = Num.Vector4.Transform(new Num.Vector4(v.x, v.y, v.z, v.w), m.n);
      return new Vector4(r.X, r.Y, r.Z, r.W);
    }
    /// <summary>
    /// There is no division by w, so projective matrices give other results than Unity's
    /// MultiplyPoint, which divides by w; this behaves like Unity's MultiplyPoint3x4.
    /// </summary>
    public Vector3 MultiplyPoint(Vector3 p) { return Vector3.From(Num.Vector3.Transform(p.N, n)); }
  }

  public static class Mathf
  {
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI / 180f;
    public static float Max(float a, float b) { return Math.Max(a, b); }
    public static int Max(int a, int b) { return Math.Max(a, b); }
    public static float Min(float a, float b) { return Math.Min(a, b); }
    public static float Floor(float f) { return (float)Math.Floor(f); }
    public static int FloorToInt(float f) { return (int)Math.Floor(f); }
    public static float Clamp01(float f) { return Math.Max(0f, Math.Min(1f, f)); }
    public static float Tan(float f) { return (float)Math.Tan(f); }
  }

  public struct Color
  {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color black { get { return new Color(0, 0, 0, 1); } }
    public static Color Lerp(Color x, Color y, float t)
    {
      // t is not clamped here, unlike Unity's Color.Lerp, which clamps it to 0..1.
      return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }
  }

  public struct Color32
  {
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  }

  /// <summary>An axis-aligned box: centre and extents (half the size).</summary>
  public struct Bounds
  {
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 min { get { return center - extents; } }
    public Vector3 max { get { return center + extents; } }
    public void Encapsulate(Vector3 p) { var lo = Vector3.Min(min, p); var hi = Vector3.Max(max, p); center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f; }
  }
}
