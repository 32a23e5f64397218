/*
 * Holds the plain value types that Choreo and the tests use: settings, per-shape poses, a vector
 * and a quaternion with interpolation, and a closed spline. None of them touches GL.
 */
using System;

namespace SynthSaver
{
    internal class Settings
    {
        public float DensityScale = 1f;     // above 1, fewer shapes
        public float SceneSeconds = 20f;    // long enough for the quilt scene's whole 19 s swoop cycle
    }

    /// <summary>
    /// Renderer reads P as position, R as rotation, S as size, A as a y stretch, and Tint and Glow
    /// for colour.
    /// </summary>
    internal struct Pose { public V3 P; public Q R; public float S, Glow, Calm, A, Tint; }

    internal struct V3
    {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(V3 a, float k) => new V3(a.X * k, a.Y * k, a.Z * k);
        public static V3 Cross(V3 a, V3 b) => new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static V3 Lerp(V3 a, V3 b, float k) => a + (b - a) * k;
        public float Len => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>
        /// A zero-length vector gives NaN components.
        /// </summary>
        public V3 Norm => this * (1f / Len);
    }

    // Unit quaternion; a * b turns by b first, then by a (see Choreo.Rot).
    internal struct Q
    {
        public float X, Y, Z, W;
        Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static readonly Q Id = new Q(0f, 0f, 0f, 1f);
        /// <summary>
        /// The axis is normalised first, so its length doesn't matter. The half-angle sine and
        /// cosine then make a unit quaternion.
        /// </summary>
        public static Q Axis(V3 axis, float angle) { V3 n = axis.Norm * (float)Math.Sin(angle / 2f); return new Q(n.X, n.Y, n.Z, (float)Math.Cos(angle / 2f)); }
        public static Q operator *(Q a, Q b) => new Q(
            a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
            a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
            a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

        public static Q Slerp(Q a, Q b, float k)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W, s = 1f;
            if (d < 0f) { d = -d; s = -1f; }                       // the shorter way round
            float wa = 1f - k, wb = k;
            // Nearly equal rotations, with a dot of 0.9995 or more, keep the linear weights to
            // avoid dividing by a sine near zero. The renormalisation below restores unit length
            // in that case too.
            if (d < 0.9995f) { double th = Math.Acos(d); wa = (float)(Math.Sin((1f - k) * th) / Math.Sin(th)); wb = (float)(Math.Sin(k * th) / Math.Sin(th)); }
            wb *= s;
            var q = new Q(wa * a.X + wb * b.X, wa * a.Y + wb * b.Y, wa * a.Z + wb * b.Z, wa * a.W + wb * b.W);
            float l = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            return new Q(q.X / l, q.Y / l, q.Z / l, q.W / l);
        }
    }

    // Closed Catmull-Rom curve through the x,y pairs, scaled by `scale` and laid in the plane z = `z`;
    // At(u) goes once round as u goes from 0 to 1.
    internal class Curve
    {
        readonly V3[] p;
        public Curve(float[] xy, float scale, float z)
        {
            p = new V3[xy.Length / 2];
            for (int i = 0; i < p.Length; i++) p[i] = new V3(xy[2 * i] * scale, xy[2 * i + 1] * scale, z);
        }

        public V3 At(float u)
        {
            int n = p.Length;
            // u is wrapped into [0, 1), so At(1) equals At(0). s picks segment i, and f is the
            // fraction within it.
            float s = (u - (float)Math.Floor(u)) * n, f = s - (float)Math.Floor(s);
            int i = (int)Math.Floor(s);
            // The modulo handles the neighbours and also an s that rounds up to n. At f = 0 the
            // formula returns b exactly, so on a four-point curve At(0.5) is point 2.
            V3 a = p[(i + n - 1) % n], b = p[i % n], c = p[(i + 1) % n], d = p[(i + 2) % n];
            return (b * 2f + (c - a) * f + (a * 2f - b * 5f + c * 4f - d) * (f * f) + (b * 3f - a - c * 3f + d) * (f * f * f)) * 0.5f;
        }
    }
}
