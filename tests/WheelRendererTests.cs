/*
 * Checks the wheel's geometry and painting through WheelRenderer alone. HitTest must map points in
 * a frame centred on (210, 210) to the hub, a sector index or dead space. Draw at scale 1.5 fills
 * a 630x630 bitmap, whose pixels are sampled at the same points multiplied by 1.5. At supplies the
 * polar sample points for both tests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace DropWheel.Tests
{
    public class WheelRendererTests
    {
        /// <summary>
        /// Turns an angle in degrees and a radius into a point around the centre (210, 210); y
        /// grows downward, so At(90, 100) gives (210, 310).
        /// </summary>
        static PointF At(float angle, float r)
        {
            double a = angle * Math.PI / 180;
            return new PointF(210 + r * (float)Math.Cos(a), 210 + r * (float)Math.Sin(a));
        }

        [Fact]
        public void HitTestFindsHubSectorsAndDeadSpace()
        {
            // Both the centre and a point 60 above it count as hub and give -1.
            Assert.Equal(-1, WheelRenderer.HitTest(210, 210));
            Assert.Equal(-1, WheelRenderer.HitTest(210, 150));
            for (int i = 0; i < 6; i++)
            {
                var s = WheelRenderer.Sectors[i];
                // Sector i must carry Target i, so Sectors is laid out in Target order.
                Assert.Equal((Target)i, s.Target);
                // Near both edges of the sector, at the inner and outer rim.
                foreach (var p in new[] { At(s.Angle - 26, 182), At(s.Angle + 26, 182), At(s.Angle, 82) })
                    Assert.Equal(i, WheelRenderer.HitTest(p.X, p.Y));
                // The gap after it, the ring between hub and sectors, and beyond the rim.
                foreach (var p in new[] { At(s.Angle + 30, 100), At(s.Angle + 30, 180), At(s.Angle, 71), At(s.Angle, 195) })
                    Assert.Equal(-3, WheelRenderer.HitTest(p.X, p.Y));
            }
            // Far corners of the frame are dead space too.
            Assert.Equal(-3, WheelRenderer.HitTest(4, 4));
            Assert.Equal(-3, WheelRenderer.HitTest(416, 416));
        }

        [Fact]
        public void DrawPaintsSectorsAndHubAtScale()
        {
            // Appear at 1 and all six sectors enabled, so the whole wheel is painted.
            var m = new WheelModel { Appear = 1f, Icon = CenterIcon.Drop, Sub = "Drag files here" };
            for (int i = 0; i < 6; i++) m.Enabled[i] = true;
            using (var b = new Bitmap(630, 630, PixelFormat.Format32bppPArgb))
            {
                using (var g = Graphics.FromImage(b))
                {
                    g.Clear(Color.Transparent);
                    WheelRenderer.Draw(g, m, 1.5f);
                }
                // Samples the bitmap at an unscaled point by multiplying it by the same 1.5 given
                // to Draw.
                Func<PointF, Color> px = p => b.GetPixel((int)(p.X * 1.5f), (int)(p.Y * 1.5f));
                for (int i = 0; i < 6; i++)
                {
                    // Away from the tag text, each sector shows its own colours, nearer to them
                    // than to any other sector's.
                    Color c = px(At(WheelRenderer.Sectors[i].Angle + 18, 110));
                    Assert.Equal(255, c.A);
                    // Picks the sector whose colour midway between A and B is nearest in squared
                    // RGB distance; the sampled sector must win.
                    int best = -1; double bestD = double.MaxValue;
                    for (int j = 0; j < 6; j++)
                    {
                        Color s = WheelRenderer.Lerp(WheelRenderer.Sectors[j].A, WheelRenderer.Sectors[j].B, 0.5f);
                        double d = Math.Pow(c.R - s.R, 2) + Math.Pow(c.G - s.G, 2) + Math.Pow(c.B - s.B, 2);
                        if (d < bestD) { bestD = d; best = j; }
                    }
                    Assert.Equal(i, best);
                }
                // A point 50 left of the centre lies in the hub, which must be opaque and dark.
                Color hub = px(new PointF(160, 210));
                Assert.True(hub.A == 255 && hub.R < 80 && hub.G < 80 && hub.B < 80, "hub " + hub);
                // Outside the wheel the cleared bitmap stays fully transparent.
                Assert.Equal(0, px(new PointF(6, 6)).A);
            }
        }
    }
}
