/*
 * Computes a pose for every shape on each frame of a looping three-scene show: lanes of shapes
 * rushing toward the camera, rings dancing around a central shape, and a lattice whose cells swoop
 * onto a morphing loop and back. Evaluate is the entry point. Timeline turns time into a scene, a
 * local time and a blend. Scene fills array a for the current scene and, during the last TRANS
 * seconds, array b for the next one; the two are mixed into a with a per-shape stagger, then
 * Finish adds idle spin and a per-kind value A. Arrays grow together through Ensure and are
 * rewritten on every call. Every value is a deterministic function of time and index, through Hash
 * and Beat.
 */
using System;
using System.Windows.Forms;

namespace SynthSaver
{
    internal class Mesh { public uint Vao, Vbo, Ibo; public int Verts; public float Norm; }

    /// <summary>
    /// Owns the pose buffers a and b and the Kind table. Evaluate returns a itself, so its contents
    /// change on the next Evaluate.
    /// </summary>
    internal class Choreo
    {
        public const float CAM_D = 3f;
        public const int KINDS = 10;
        const float TRANS = 4.5f;
        /// <summary>
        /// Length of one beat cycle in seconds, as used by Beat.
        /// </summary>
        public const float BAR = 1f;

        /// <summary>
        /// Per-kind scale factors, indexed by Kind values 0..9 through KindSize.
        /// </summary>
        static readonly float[] KSIZE = { 1.3f, 1.1f, 0.7f, 0.85f, 0.75f, 0.65f, 0.7f, 0.75f, 1f, 0.95f };
        /// <summary>
        /// Selection probabilities for PickKind. The ten weights add up to 1.00.
        /// </summary>
        static readonly float[] KWEIGHT = { .10f, .10f, .12f, .10f, .10f, .09f, .10f, .10f, .09f, .10f };

        public float Aspect;
        readonly float dens;
        readonly float sceneLen;

        /// <summary>
        /// a holds the current scene and the blended output; b holds the incoming scene only while
        /// a transition runs. Both stay the same length as Kind.
        /// </summary>
        Pose[] a = new Pose[0], b = new Pose[0];
        public int[] Kind = new int[0];

        public Choreo(float aspect, Settings st) { Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds; BuildCurves(); }

        /// <summary>
        /// Sine-fract hash giving a repeatable value in [0,1) for an index and salt, so shapes
        /// behave the same on every frame and every run.
        /// </summary>
        static float Hash(int i, int salt) => Fract(Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453);
        /// <summary>
        /// Clamped smoothstep: 0 at x≤0, 1 at x≥1, and an eased curve between. For example,
        /// Smooth(0.5)=0.5.
        /// </summary>
        static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3f - 2f * x); }
        static float Sin(double x) => (float)Math.Sin(x);
        static float Cos(double x) => (float)Math.Cos(x);
        /// <summary>
        /// Modulo whose result is never negative, so negative times still land in [0,m).
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

        // Beat envelopes: sharp attack, exponential decay.
        static float Env(float x) => x < 0 ? 0f : Smooth(x / 0.04f) * (float)Math.Exp(-x / 0.2f);
        static float Env2(float x) => x < 0 ? 0f : Smooth(x / 0.6f) * (float)Math.Exp(-x / 1.1f);
        /// <summary>
        /// Main hit at the start of each bar plus a 0.6-weight hit half a bar later. Each hit is 0
        /// at its exact onset and peaks about 0.04 s later. For example, Beat(0.04)=Env(0.04)≈0.82.
        /// </summary>
        public static float Beat(float t) { float c = Mod(t, BAR); return Env(c) + 0.6f * Env(c - BAR * 0.5f); }

        /// <summary>
        /// Walks the cumulative weights until they pass h. If rounding leaves h above the running
        /// total, it falls back to the last kind.
        /// </summary>
        static int PickKind(float h) { float acc = 0; for (int k = 0; k < KINDS; k++) { acc += KWEIGHT[k]; if (h < acc) return k; } return KINDS - 1; }
        static bool Facing(int k) => k == 0 || k == 6 || k == 8 || k == 9;   // orient along travel direction
        static bool Upright(int k) => k == 1 || k == 5 || k == 7;            // always stay standing up

        /// <summary>
        /// Grows a, b and Kind to at least n and never shrinks them. Doubling keeps repeated growth
        /// cheap.
        /// </summary>
        void Ensure(int n)
        {
            if (a.Length >= n) return;
            int m = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, m); Array.Resize(ref b, m);
            int was = Kind.Length; Array.Resize(ref Kind, m);
            // New slots get their kind from a hash of their own index, so a shape's kind does not
            // depend on when the arrays grew.
            for (int i = was; i < m; i++) Kind[i] = PickKind(Hash(i, 1));
            Kind[0] = 0;                                    // index 0 is the central shape of the dance scene
        }

        // ---- Timeline ----
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            // The scene index cycles 0,1,2. For example, with sceneLen 20 and t=47, x=2.35,
            // scene=2 and local=7.
            double x = t / sceneLen; scene = (int)Math.Floor(x) % 3;
            local = (float)(t - Math.Floor(x) * sceneLen);
            // Blend stays 0 until the final TRANS seconds, then eases to 1. For example, with
            // sceneLen 20 and local 18, blend=Smooth(2.5/4.5)≈0.58.
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0f;
        }

        /// <summary>
        /// Returns nine floats, three colour triples, cross-faded from the current scene's set to
        /// the next scene's set by the same blend that moves the shapes.
        /// </summary>
        public float[] Palette(double t)
        {
            int sc; float loc, bl;
            Timeline(t, out sc, out loc, out bl);
            float[][] cols = {
                new float[]{1.00f,0.10f,0.75f, 0.05f,0.90f,1.00f, 0.02f,0.004f,0.040f},
                new float[]{1.00f,0.45f,0.10f, 0.70f,0.10f,1.00f, 0.03f,0.006f,0.030f},
                new float[]{0.10f,0.95f,0.85f, 1.00f,0.20f,0.55f, 0.008f,0.006f,0.045f},
            };
            float[] from = cols[sc], to = cols[(sc + 1) % 3];
            var o = new float[9];
            for (int i = 0; i < 9; i++) o[i] = from[i] + (to[i] - from[i]) * bl;
            return o;
        }

        // ---- Palm silhouette that the quilt scene's loop morphs into. ----
        static Curve palmShape;
        /// <summary>
        /// Builds the shared palm curve only once, on the first Choreo. Later instances reuse it.
        /// </summary>
        static void BuildCurves()
        {
            if (palmShape != null) return;
            palmShape = new Curve(new float[]{
                 0.06f,-1.00f, 0.12f,-0.40f, 0.18f, 0.20f, 0.30f, 0.50f, 0.75f, 0.35f, 1.05f, 0.05f, 0.95f, 0.30f, 0.65f, 0.62f, 1.00f, 0.75f,
                 1.25f, 0.55f, 1.10f, 0.85f, 0.60f, 0.85f, 0.40f, 1.00f, 0.10f, 1.05f,-0.20f, 0.95f,-0.55f, 0.80f,-0.90f, 0.55f,-0.70f, 0.85f,
                -0.10f, 0.78f,-0.45f, 0.60f,-0.70f, 0.20f,-0.50f, 0.35f, 0.05f, 0.52f, 0.05f, 0.20f,-0.02f,-0.40f,-0.06f,-1.00f}, 0.85f, 0f);
        }

        static float Fract(double x) { return (float)(x - Math.Floor(x)); }

        /// <summary>
        /// Classifies a lattice point as 0 (outside the sun disc of radius 0.95 centred at
        /// y=-0.05), 1 (upper solid part), or 2/0 for alternating stripes below y=0.15. For
        /// example, Y=0.1 gives u≈0.71, so it returns 2; Y=0 gives u≈1.14, an odd band, so it
        /// returns 0.
        /// </summary>
        static int SunCell(V3 g, float t)
        {
            float r = (float)Math.Sqrt(g.X * g.X + (g.Y + 0.05f) * (g.Y + 0.05f));
            if (r > 0.95f) return 0;
            if (g.Y < 0.15f)
            {
                float u = (0.15f - g.Y) / 0.235f + 0.5f;
                return (int)Math.Floor(u) % 2 == 1 ? 0 : 2;
            }
            return 1;
        }

        // ---- Scene 0: seven lanes of shapes travelling toward the camera. ----
        int SceneLanes(bool toB, float t)
        {
            // Each lane holds at least KINDS shapes. Lower density gives more shapes; with dens=1
            // that is 16 per lane, 112 in all.
            int per = Math.Max(KINDS, (int)Math.Round(16f / dens));
            int n = 7 * per;
            Ensure(n);
            Pose[] dst = toB ? b : a;
            for (int lane = 0; lane < 7; lane++)
            {
                float x = (lane - 3f) * 0.62f;
                float speed = 1.4f + 0.5f * Hash(lane, 3);
                for (int i = 0; i < per; i++)
                {
                    int li = lane * per + i;
                    int k = Kind[li];
                    // m is a shape's progress along its lane, in [0,1) and wrapping. The per-lane
                    // hash offset staggers the lanes.
                    float m = Mod(i / (float)per + t * speed / 11.6f + Hash(lane, 5), 1f);
                    // Maps progress to depth, from z=-9 at m=0 to z=2.6 just before the wrap.
                    float z = -9f + 11.6f * m;
                    float beat = Beat(t + 0.13f * lane) * 0.06f;
                    float yl = -0.55f + (Upright(k) ? 0.12f : 0.18f) + beat + 0.03f * Sin(t * 2.0 + li);

                    dst[li].P = new V3(x * (1f + 0.15f * m), yl, z);
                    if (Facing(k)) dst[li].R = Q.Axis(new V3(0f, 1f, 0f), -(float)Math.PI / 2f) * Q.Axis(new V3(1f, 0f, 0f), 0.05f * Sin(t * 3.0 + li));
                    else if (Upright(k)) dst[li].R = Q.Axis(new V3(0f, 1f, 0f), t * 0.8f + li);
                    else dst[li].R = Q.Axis(new V3(0f, 1f, 0f), t * 1.2f + li) * Q.Axis(new V3(1f, 0f, 0f), 0.3f * Sin(t + li));
                    // Fades scale in over the first quarter of the lane and out over the last 7%,
                    // so the wrap from the front back to the far end happens at scale 0.
                    float fade = Smooth(m / 0.25f) * (1f - Smooth((m - 0.93f) / 0.07f));
                    dst[li].S = 0.13f / dens * fade;
                    // The glow pulse is delayed for shapes farther back, so the beat appears to
                    // travel down the lanes.
                    dst[li].Glow = 0.4f + 1.5f * Beat(t - (1f - m) * 0.6f);
                    dst[li].Calm = 0.9f;
                }
            }
            return n;
        }

        int SceneDance(bool toB, float t)
        {
            int per = Math.Max(KINDS, (int)Math.Round(18f / dens));
            // Slot 0 is the central shape, followed by five rings of per shapes each. With dens=1
            // that is 1+5×18=91.
            int n = 1 + 5 * per;
            Ensure(n);
            Pose[] dst = toB ? b : a;
            float beat = Beat(t);

            dst[0].P = new V3(0f, -0.1f, 0.2f);
            dst[0].R = Q.Axis(new V3(1f, 0f, 0f), 0.25f) * Q.Axis(new V3(0f, 1f, 0f), t * 0.35f);
            dst[0].S = 0.42f * (1f + 0.02f * beat);
            dst[0].Glow = 0.4f + beat;
            dst[0].Calm = 1f;

            for (int ring = 0; ring < 5; ring++)
            {
                // Ring radius widens with the aspect ratio, with the factor capped at 1.3.
                float R = (0.7f + 0.26f * ring) * Math.Min(1.3f, Aspect / 1.3f);
                float tilt = 0.35f + 0.25f * Sin(ring * 1.9 + t * 0.07);
                // Even rings turn one way and odd rings the other. The +ring term offsets each
                // ring's starting angle.
                float dir = 0.12f * t * (ring % 2 == 0 ? 1 : -1) + ring;
                float spin = ring * 0.7f + 0.05f * t;
                float beatD = Beat(t - 0.2f * ring);
                for (int i = 0; i < per; i++)
                {
                    int li = 1 + ring * per + i;
                    int k = Kind[li];
                    float th = (float)i / per * 2f * (float)Math.PI + dir;
                    V3 p = new V3(R * Cos(th), 0f, R * Sin(th));
                    p = new V3(p.X, -p.Z * Sin(tilt), p.Z * Cos(tilt));                               // plane tilt
                    p = new V3(p.X * Cos(spin) - p.Y * Sin(spin), p.X * Sin(spin) + p.Y * Cos(spin), p.Z); // spin about z
                    dst[li].P = p + new V3(0, 0, -0.3f);
                    dst[li].R = Facing(k)
                        ? Q.Axis(new V3(0f, 0f, 1f), spin) * Q.Axis(new V3(1f, 0f, 0f), tilt) * Q.Axis(new V3(0f, 1f, 0f), -th - (float)Math.PI / 2f * (ring % 2 == 0 ? 1 : -1))
                        : Q.Axis(new V3(0f, 1f, 0f), t * 0.6f + li) * Q.Axis(new V3(0f, 0f, 1f), 0.2f * Sin(t + li));
                    dst[li].S = 0.10f / dens * (0.9f + 0.2f * Hash(li, 9));
                    dst[li].Glow = 0.3f + 1.5f * beatD;
                    dst[li].Calm = 0.8f;
                }
            }
            return n;
        }

        /// <summary>
        /// Rotates v by unit quaternion q using v + 2w(u×v) + u×(2u×v), without building a matrix.
        /// </summary>
        public static V3 Rot(Q q, V3 v)
        {
            var u = new V3(q.X, q.Y, q.Z);
            V3 w = V3.Cross(u, v) * 2f;
            return v + w * q.W + V3.Cross(u, w);
        }

        // Closed loop that morphs from a wobbling ring into the palm silhouette.
        static V3 Loop(float th, float morph, float t)
        {
            float s = Sin(th), c = Cos(th);
            var ring = new V3(1.55f * c,
                              0.62f * s * (1f + 0.2f * Sin(2f * th + t * 0.6)) + 0.1f * Sin(3f * th - t * 0.8),
                              0.42f * Sin(2f * th) + 0.15f * Cos(3f * th + t * 0.5));
            V3 pc = palmShape.At(th / (2f * (float)Math.PI));
            var palm = new V3(pc.X, pc.Y, 0.12f * Sin(3f * th));
            // morph=0 gives the wobbling ring and morph=1 the palm. In between the points are a
            // straight lerp, matched by curve parameter th/2π.
            V3 p = V3.Lerp(ring, palm, morph);
            // Free drift is cut to 30% once the loop is fully a palm, while a small roll about z
            // is enabled only as morph rises.
            float free = 1f - 0.7f * morph;
            Q q = Q.Axis(new V3(0.3f, 1f, 0.1f), 0.3f * Sin(t * 0.17) * free)
                * Q.Axis(new V3(1f, 0f, 0f), 0.2f * Sin(t * 0.13 + 1.0) * free)
                * Q.Axis(new V3(0f, 0f, 1f), 0.06f * Sin(t * 0.8) * morph);
            return Rot(q, p);
        }

        /// <summary>
        /// Takes seconds within the quilt cycle. The palm shape is held from 10.5 s to the cycle's
        /// end, and the drop back to 0 at the wrap comes only once every cell is back on the
        /// lattice.
        /// </summary>
        static float Morph(float p)
        {
            if (p < 8f) return 0f;
            if (p < 10.5f) return Smooth((p - 8f) / 2.5f);
            return 1f;
        }

        // ---- Scene 2: a lattice with a striped sun whose cells swoop onto a moving loop and back. ----
        // One cycle: lattice 0-2.5s, swoop in 2.5-5.5s, on the loop to 13.5s, back by 16.5s.
        const float CYC = 19f;
        /// <summary>
        /// Reports the overall swoop phase of a quilt cycle: 0 on the lattice, 1 on the loop, eased
        /// over 3 s at each change.
        /// </summary>
        public float SwoopAmount(float lt)
        {
            float p = Mod(lt, CYC);
            if (p < 2.5f) return 0f;
            if (p < 5.5f) return Smooth((p - 2.5f) / 3f);
            if (p < 13.5f) return 1f;
            if (p < 16.5f) return 1f - Smooth((p - 13.5f) / 3f);
            return 0f;
        }

        int SceneQuilt(bool toB, float t, float lt)
        {
            float half = 1f;
            // Cell spacing grows with density. The grid covers x in ±Aspect and y in ±1.
            float pitch = 0.235f * dens;
            // For example, Aspect 1.778 with dens 1 gives cols=ceil(15.13)=16 and
            // rows=ceil(8.51)=9, so n=144 and perRing=48.
            int cols = (int)Math.Ceiling(2f * Aspect / pitch);
            int rows = (int)Math.Ceiling(2f * half / pitch);
            int n = cols * rows;     // the lattice
            Ensure(n);
            Pose[] dst = toB ? b : a;

            // Ceiling of n/3, so the slots along the loop cover every cell once the cells are
            // split into three strands.
            int perRing = (n + 3 - 1) / 3;           // 3 interleaved strands along the loop
            float cyc = Mod(lt, CYC);
            float morph = Morph(cyc);
            float diag = (float)Math.Sqrt(Aspect * Aspect + half * half);
            for (int idx = 0; idx < n; idx++)
            {
                int u = idx % cols, v = idx / cols;
                var start = new V3((u - (cols - 1) * 0.5f) * pitch, (v - (rows - 1) * 0.5f) * pitch, 0f);
                // r is the distance from the centre normalised by the corner distance, so it lies
                // in [0,1]. It delays the swoop-out.
                float r = start.Len / diag;

                int cellKind = SunCell(start, t);
                bool solid = cellKind > 0;
                bool star = cellKind == 0 && Hash(idx, 61) > 0.86f;
                float beat = Beat(t - start.Len * 0.6f);
                float swp = (start.X + Aspect) / (2f * Aspect);
                float noise = Sin(swp * 6.0 - t * 1.0 + start.Y * 1.7);
                float noise2 = Cos(swp * 6.0 - t * 1.0 + start.Y * 1.7);
                float phase = star ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(idx, 12) * 40f), 4) : 0f;  // twinkle of the rare star cells
                int kind = Kind[idx];

                // Lattice pose.
                Pose sf = new Pose();
                sf.P = start + new V3(0f, 0.02f * noise, (solid ? 0.12f : 0.0f) + 0.08f * noise + 0.05f * beat);
                sf.R = Q.Axis(new V3(0f, 1f, 0f), -0.3f * noise2 + (Facing(kind) ? 0.35f : 0f)) * Q.Axis(new V3(1f, 0f, 0f), 0.1f * Sin(t * 0.5 + idx));
                sf.S = 0.105f / dens * (solid ? 1.04f + 0.08f * beat : 0.92f + 0.12f * phase);
                sf.Glow = solid ? 0.45f + 0.5f * beat : 0.15f + 0.9f * phase;
                sf.A = 0f;
                // Encodes the cell class as pw, and Tint as 2·pw+0.85, so TintScale can recover pw
                // from the even part and fade the 0.85 remainder.
                float pw = cellKind == 2 ? 2f : cellKind == 1 ? 1f : (star ? 4f : 3f);
                sf.Tint = 2f * pw + 0.85f;

                // Loop pose.
                int ri = idx % 3;
                // Consecutive triples of cells share one spot on the loop. The whole loop creeps
                // forward at 0.16 rad/s.
                float ph = (float)((idx / 3) / (float)perRing * 2f * Math.PI + t * 0.16f);
                V3 pos = Loop(ph, morph, t);
                // The tangent comes from a finite difference of 0.01 rad along the loop. side and
                // up complete a frame around it.
                V3 tangent = (Loop(ph + 0.01f, morph, t) - pos).Norm;
                V3 side = V3.Cross(tangent, new V3(0f, 0f, 1f)).Norm;
                V3 up = V3.Cross(tangent, side);
                // Strands 0 and 1 orbit the loop half a turn apart. The orbit radius shrinks from
                // 0.18 to 0.03 as the palm forms. Strand 2 rides the centreline.
                if (ri < 2)
                {
                    float wph = ph * 6f + t * 0.8f + ri * 3.14159f;   // two strands winding around the loop
                    pos += (side * Cos(wph) + up * Sin(wph)) * (0.18f - 0.15f * morph);
                }
                Pose lp = new Pose();
                lp.P = new V3(pos.X * 1.05f, pos.Y, pos.Z - 0.15f);
                if (Facing(kind))
                {
                    // Facing kinds flip by π when heading toward -x, and bank by the climb angle
                    // clamped to ±0.6 rad.
                    float bank = Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(tangent.Y, Math.Abs(tangent.X))));
                    lp.R = Q.Axis(new V3(0f, 0f, 1f), tangent.X < 0f ? -bank : bank) * Q.Axis(new V3(0f, 1f, 0f), tangent.X < 0f ? (float)Math.PI : 0f);
                }
                else
                {
                    lp.R = Q.Axis(new V3(0f, 0f, 1f), -0.2f * (float)Math.Atan2(tangent.Y, tangent.X) * (1f - morph))
                         * Q.Axis(new V3(0f, 1f, 0f), 0.4f * Sin(ph * 2f + t * 0.4))
                         * Q.Axis(new V3(1f, 0f, 0f), 0.15f * Sin(t * 0.5 + idx));
                }
                // Loop shapes shrink by 28% when fully morphed.
                lp.S = (ri < 2 ? 0.12f : 0.105f) * (1f - 0.28f * morph) / dens;
                lp.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(ph * 4f - t * 1.6 + ri), 4);
                lp.A = 0f;
                lp.Tint = 0f;

                // Cells near the centre leave first; the return is staggered at random.
                float go;
                // Outbound: start = 2.5+1.4r and the ramp lasts 1.6 s, so the far corners (r=1)
                // arrive at 5.5 s. Return: a hashed delay of up to 1.3 s plus a 1.7 s ramp ends by
                // 16.5 s. Both match SwoopAmount.
                if (cyc < 2.5f) go = 0f;
                else if (cyc < 13.5f) go = Smooth((cyc - 2.5f - 1.4f * r) / 1.6f);
                else go = 1f - Smooth((cyc - 13.5f - 1.3f * Hash(idx, 13)) / 1.7f);

                // The sin(π·go) term arches each cell along +z in flight, peaking at go=0.5.
                dst[idx].P = V3.Lerp(sf.P, lp.P, go) + new V3(0f, 0f, 0.6f * Sin(Math.PI * go));
                dst[idx].R = Q.Slerp(sf.R, lp.R, go);
                dst[idx].S = sf.S + (lp.S - sf.S) * go;
                dst[idx].Glow = sf.Glow + (lp.Glow - sf.Glow) * go;
                dst[idx].Calm = 0.5f;
                // The tint remainder fades out as the cell leaves the lattice. Loop-only Tint 0
                // would already give 0 from TintScale.
                dst[idx].Tint = TintScale(sf.Tint, 1f - go);
            }
            return n;
        }

        /// <summary>
        /// Keeps the even part 2·floor(w/2) and scales the remainder by k clamped to [0,1].
        /// Anything below 2 returns 0. For example, w=4.85 and k=0.5 give 4+0.425=4.425.
        /// </summary>
        public static float TintScale(float w, float k)
        {
            float whole = (float)Math.Floor(w / 2f);
            if (whole <= 0f) return 0f;
            return whole * 2f + (w - whole * 2f) * Math.Max(0f, Math.Min(1f, k));
        }

        int Scene(int id, bool toB, float t, float lt)
        {
            Pose[] dst = toB ? b : a;
            // Only the quilt writes Tint, so clearing it over the whole buffer keeps other scenes
            // from showing tints left over from earlier frames.
            for (int i = 0; i < dst.Length; i++) dst[i].Tint = 0f;
            if (id == 0) return SceneLanes(toB, t);
            if (id == 1) return SceneDance(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int sc; float loc, bl;
            Timeline(time, out sc, out loc, out bl);
            float t = (float)time;
            int next = (sc + 1) % 3;
            // Quilt time runs continuously across scene changes. It counts 0..TRANS while the
            // quilt is blending in as the next scene (ltB), then continues as loc+TRANS once the
            // quilt is the current scene.
            float ltA = sc == 2 ? loc + TRANS : 0f;
            float ltB = next == 2 ? Math.Max(0f, loc - (sceneLen - TRANS)) : 0f;
            int na = Scene(sc, false, t, ltA);
            // Swoop is reported only while the quilt is the current scene, and fades with the
            // outgoing blend.
            swoop = sc == 2 ? SwoopAmount(ltA) * (1f - bl) : 0f;
            if (bl <= 0f)
            {
                Finish(na, t);
                outp = a;
                return na;
            }
            int nb = Scene(next, true, t, ltB);
            int n = Math.Max(na, nb);
            Ensure(n);
            for (int i = 0; i < n; i++)
            {
                // A slot that exists in only one scene takes its position from that scene on both
                // ends, with the missing side's scale set to 0. It grows or shrinks in place.
                Pose p = i < na ? a[i] : b[i];
                Pose q = i < nb ? b[i] : a[i];
                float sa = i < na ? p.S : 0f, sb = i < nb ? q.S : 0f;
                // Each shape starts after a hashed delay of up to 0.35 of the blend and ramps over
                // 0.65. k therefore reaches 1 for every shape when bl=1, so the switch to the next
                // scene at that point is seamless.
                float k = Smooth((bl - 0.35f * Hash(i, 17)) / 0.65f);
                float hop = Sin(Math.PI * k);
                a[i].P = V3.Lerp(p.P, q.P, k) + new V3(0f, 0.16f * hop * hop, 0.5f * hop);
                a[i].R = Q.Slerp(p.R, q.R, k);
                a[i].S = sa + (sb - sa) * k;
                a[i].Glow = p.Glow + (q.Glow - p.Glow) * k + 0.6f * hop * hop;
                a[i].Calm = p.Calm + (q.Calm - p.Calm) * k;
                float ta = i < na ? p.Tint : 0f, tb = i < nb ? q.Tint : 0f;
                // The tint remainder drains from the old value to 0 by k=0.5, then the new class
                // fills in, so the even class part never mixes.
                a[i].Tint = k < 0.5f ? TintScale(ta, 1f - 2f * k) : TintScale(tb, 2f * k - 1f);
            }
            Finish(n, t);
            // The caller must use only the first n entries; a can be longer.
            outp = a;
            return n;
        }

        // Idle wobble per shape, with an occasional full turn about the vertical axis.
        static Q Spin(int i, float t)
        {
            Q q = Q.Axis(new V3(0f, 1f, 0f), 0.32f * Sin(t * (0.4 + 0.3 * Hash(i, 21)) + i))
                * Q.Axis(new V3(1f, 0f, 0f), 0.1f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i))
                * Q.Axis(new V3(0f, 0f, 1f), 0.07f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
            // Each shape has its own cycle of 12–22 s with a random phase. A new key per lap
            // decides whether that lap includes a spin.
            float period = 12f + 10f * Hash(i, 26);
            float cyc = t / period + Hash(i, 27) * 7f;
            int lap = (int)Math.Floor(cyc);
            float f = cyc - lap;
            int key = lap * 7919 + i * 31;
            float len = (3f + 1.5f * Hash(key, 28)) / period;
            // About 30% of laps perform a full turn over their first 3–4.5 s, with cosine easing
            // and a hashed direction.
            if (Hash(key, 29) < 0.3f && f < len)
            {
                float e = 0.5f - 0.5f * Cos(Math.PI * f / len);
                q *= Q.Axis(new V3(0f, 1f, 0f), e * 2f * (float)Math.PI * (Hash(key, 34) < 0.5f ? -1 : 1));
            }
            return q;
        }

        /// <summary>
        /// Must run exactly once per Evaluate, on freshly built poses. A second call would multiply
        /// the idle rotation in again.
        /// </summary>
        void Finish(int n, float t)
        {
            for (int i = 0; i < n; i++)
            {
                int k = Kind[i];
                // calm is the share of idle wobble removed: Slerp toward identity, so 1 gives no
                // wobble. Every shape keeps at most 70% of the wobble, upright and facing kinds at
                // most 25%, and the central shape none.
                float calm = Math.Max(a[i].Calm, 0.3f);
                if (Upright(k) || Facing(k)) calm = Math.Max(calm, 0.75f);
                if (i == 0 && k == 0) calm = 1f;
                a[i].R = a[i].R * Q.Slerp(Spin(i, t), Q.Id, calm);
                float off = Hash(i, 61) * 6.28f;
                // A is driven only for kinds 1, 3 and 9: a slow sine, a beat pulse from -0.2 up to
                // about 1.8, and a faster sine. All other kinds get 0.
                if (k == 1) a[i].A = Sin(t * 1.0 + off);
                else if (k == 3) a[i].A = Beat(t + Hash(i, 62) * 0.1f) * 2f - 0.2f;
                else if (k == 9) a[i].A = Sin(t * 3.0 + off);
                else a[i].A = 0f;
            }
        }

        /// <summary>
        /// k must be a Kind value from 0 to 9.
        /// </summary>
        public float KindSize(int k) => KSIZE[k];
    }


}
