/*
 * Tests Choreo's timeline, shape counts, palette, swoop and tint arithmetic, plus the rotation and
 * curve helpers, all with default settings and a 4:3 aspect.
 */
using System;
using Xunit;

namespace SynthSaver.Tests
{
    public class ChoreoTests
    {
        /// <summary>
        /// The scene length comes from the defaults, so the times below follow SceneSeconds.
        /// </summary>
        static readonly float Len = new Settings().SceneSeconds;
        static Choreo New() => new Choreo(4f / 3f, new Settings());
        static void Near(V3 e, V3 v) { Assert.Equal(e.X, v.X, 4); Assert.Equal(e.Y, v.Y, 4); Assert.Equal(e.Z, v.Z, 4); }

        [Fact]
        public void TimelineCyclesScenesAndBlendsOnlyAtTheEnd()
        {
            var c = New(); int sc; float loc, bl;
            for (int i = 0; i < 4; i++)
            {
                c.Timeline(i * Len + 1, out sc, out loc, out bl);
                // Three scenes repeat: 1 s into scene i, the index is i mod 3, local time is 1 and
                // there is no blend.
                Assert.Equal(i % 3, sc); Assert.Equal(1f, loc, 3); Assert.Equal(0f, bl);
            }
            // The blend starts only near the end: 0 at 4.6 s before it, 0.5 at 2.25 s, and nearly
            // 1 at the end, while the scene is still reported as 0.
            c.Timeline(Len - 4.6, out sc, out loc, out bl); Assert.Equal(0f, bl);
            c.Timeline(Len - 2.25, out sc, out loc, out bl); Assert.Equal(0, sc); Assert.Equal(0.5f, bl, 3);
            c.Timeline(Len - 0.01, out sc, out loc, out bl); Assert.True(bl > 0.99f);
        }

        [Fact]
        public void EvaluateCountsShapesPerSceneAndKeepsPosesFinite()
        {
            var c = New(); Pose[] p; float sw;
            Assert.Equal(7 * 16, c.Evaluate(1, out p, out sw));             // lanes
            Assert.Equal(1 + 5 * 18, c.Evaluate(Len + 1, out p, out sw));   // centre and five rings
            // 4/3 * 2 / 0.235 is about 11.3 and 2 / 0.235 about 8.5; the expected 12 x 9 is these
            // two rounded up.
            Assert.Equal(12 * 9, c.Evaluate(2 * Len + 1, out p, out sw));   // quilt: 2 x 4/3 wide, 2 high, pitch 0.235
            // One second before the quilt, the dance (91 shapes) and the quilt (108) overlap, and
            // the count is the larger of the two.
            Assert.Equal(12 * 9, c.Evaluate(2 * Len - 1, out p, out sw));   // dance into quilt: the larger of the two
            // A 0.37 s step doesn't divide the scene length, so the samples fall at varied offsets
            // in all three scenes.
            for (double t = 0; t < 3 * Len; t += 0.37)
            {
                int n = c.Evaluate(t, out p, out sw);
                for (int i = 0; i < n; i++)
                    foreach (float f in new[] { p[i].P.X, p[i].P.Y, p[i].P.Z, p[i].R.X, p[i].R.Y, p[i].R.Z, p[i].R.W, p[i].S, p[i].Glow, p[i].A, p[i].Tint })
                        Assert.False(float.IsNaN(f) || float.IsInfinity(f), $"t={t} i={i}");
            }
        }

        [Fact]
        public void PaletteKeepsItsOwnColoursThenReachesTheNextScenes()
        {
            var c = New();
            Assert.Equal(c.Palette(1), c.Palette(Len - 5));
            Assert.Equal(c.Palette(1), c.Palette(3 * Len + 1));
            Assert.NotEqual(c.Palette(1), c.Palette(Len + 1));
            float[] end = c.Palette(Len - 0.001), next = c.Palette(Len + 1);
            // Over all nine floats, the palette at the very end of a scene matches the next
            // scene's to three places, so the colours change without a jump.
            for (int i = 0; i < 9; i++) Assert.Equal(next[i], end[i], 3);
        }

        [Fact]
        public void SwoopGoesThroughItsPhasesAndTintScaleKeepsTheColour()
        {
            var c = New();
            Assert.Equal(0f, c.SwoopAmount(2f));
            Assert.Equal(0.5f, c.SwoopAmount(4f), 4);
            Assert.Equal(1f, c.SwoopAmount(9f));
            Assert.Equal(0.5f, c.SwoopAmount(15f), 4);
            Assert.Equal(0f, c.SwoopAmount(18f));
            // The swoop repeats every 19 s, so 28 s gives the same value as 9 s.
            Assert.Equal(1f, c.SwoopAmount(19f + 9f));
            // TintScale keeps the 2 * which part and scales the amount, so 6 + 0.85 * 0.5 = 6.425.
            // A factor of -1 gives 6, a factor of 2 gives 6.85, and a which of 0 comes out as 0.
            Assert.Equal(6.425f, Choreo.TintScale(6.85f, 0.5f), 4);
            Assert.Equal(6f, Choreo.TintScale(6.85f, -1f), 4);
            Assert.Equal(6.85f, Choreo.TintScale(6.85f, 2f), 4);
            Assert.Equal(0f, Choreo.TintScale(0.85f, 1f));
        }

        [Fact]
        public void RotationsTurnTheRightWayAndThePalmCurveCloses()
        {
            float q = (float)Math.PI / 2f;
            Near(new V3(0f, 1f, 0f), Choreo.Rot(Q.Axis(new V3(0f, 0f, 2f), q), new V3(1f, 0f, 0f)));
            // Turning about x first takes y to z, which the z turn then leaves alone; this
            // confirms the b-then-a order.
            Near(new V3(0f, 0f, 1f), Choreo.Rot(Q.Axis(new V3(0f, 0f, 1f), q) * Q.Axis(new V3(1f, 0f, 0f), q), new V3(0f, 1f, 0f)));
            Q r = Q.Axis(new V3(0f, 0f, 1f), 0.3f); r *= Q.Axis(new V3(0f, 0f, 1f), 0.4f);
            // Composing two turns about the same axis adds their angles: 0.3 + 0.4 = 0.7.
            Near(Choreo.Rot(Q.Axis(new V3(0f, 0f, 1f), 0.7f), new V3(1f, 0f, 0f)), Choreo.Rot(r, new V3(1f, 0f, 0f)));
            Near(Choreo.Rot(Q.Axis(new V3(0f, 1f, 0f), q / 2f), new V3(1f, 0f, 0f)),
                 Choreo.Rot(Q.Slerp(Q.Id, Q.Axis(new V3(0f, 1f, 0f), q), 0.5f), new V3(1f, 0f, 0f)));
            var palm = new Curve(new[] { 0f, -1f, 1f, 0f, 0f, 1f, -1f, 0f }, 0.85f, 0f);
            Near(new V3(0f, -0.85f, 0f), palm.At(0f));
            Near(new V3(0f, 0.85f, 0f), palm.At(0.5f));
            Near(palm.At(0f), palm.At(1f));
            Assert.True((palm.At(0.999f) - palm.At(1f)).Len < 0.01f);
        }
    }
}
