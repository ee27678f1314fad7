using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace DropWheel
{
    // Draws the wheel from a WheelModel and answers which part of it a point is on. Both work
    // from the same few constants, so what is drawn is exactly what can be hit.
    internal static class WheelRenderer
    {
        // Logical pixels of the 420 x 420 window. The ring stops 22 px short of the edge, the
        // most WheelForm lets hang over the work area, so the wheel is never cut off.
        private const float Center = 210f, HubR = 64f, InnerR = 78f, OuterR = 188f;
        private const float HalfGap = 3f;   // half the width of the straight gaps between sectors
        private const float Raise = 8f;     // how far a hovered sector grows outward

        // Angle is the middle of the sector in degrees, clockwise from 3 o'clock as GDI+ counts,
        // so PDF sits at the top.
        public static readonly SectorDef[] Sectors =
        {
            new SectorDef { Target = Target.Pdf, Label = "To PDF", Tag = "PDF", A = Color.FromArgb(255, 104, 96), B = Color.FromArgb(208, 40, 72), Angle = -90 },
            new SectorDef { Target = Target.Word, Label = "To Word", Tag = "DOC", A = Color.FromArgb(92, 150, 255), B = Color.FromArgb(40, 84, 210), Angle = -30 },
            new SectorDef { Target = Target.Png, Label = "To PNG", Tag = "PNG", A = Color.FromArgb(60, 214, 196), B = Color.FromArgb(16, 140, 150), Angle = 30 },
            new SectorDef { Target = Target.Jpg, Label = "To JPG", Tag = "JPG", A = Color.FromArgb(255, 192, 80), B = Color.FromArgb(236, 110, 30), Angle = 90 },
            new SectorDef { Target = Target.Compress, Label = "Compress", Tag = "SMALL", A = Color.FromArgb(176, 120, 255), B = Color.FromArgb(110, 62, 224), Angle = 150 },
            new SectorDef { Target = Target.Merge, Label = "Merge", Tag = "MERGE", A = Color.FromArgb(156, 222, 92), B = Color.FromArgb(60, 160, 80), Angle = 210 },
        };

        private static readonly Color Plate = Color.FromArgb(215, 18, 20, 28), Dim = Color.FromArgb(70, 74, 86);
        private static readonly Color Hub = Color.FromArgb(32, 36, 48), HubLit = Color.FromArgb(54, 60, 78);
        private static readonly Color Ok = Color.FromArgb(92, 226, 140), Bad = Color.FromArgb(255, 106, 106);
        private static readonly Font TagFont = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel);
        private static readonly Font TitleFont = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel);
        private static readonly Font SubFont = new Font("Segoe UI", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        private static readonly StringFormat OneLine = new StringFormat
        {
            Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap
        };
        // Reasons and file names may wrap to a second line but never spill out of the hub.
        private static readonly StringFormat Wrapped = new StringFormat
        {
            Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord, FormatFlags = StringFormatFlags.LineLimit
        };

        public static int HitTest(float x, float y)
        {
            float dx = x - Center, dy = y - Center;
            double r = Math.Sqrt(dx * dx + dy * dy);
            if (r <= HubR) return -1;
            if (r < InnerR || r > OuterR) return -3;
            double a = Math.Atan2(dy, dx) * 180 / Math.PI;
            for (int i = 0; i < 6; i++)
            {
                double off = Math.Abs(((a - Sectors[i].Angle + 540) % 360) - 180);
                // The gaps keep one width, so near the hub they take a wider angle.
                if (off < 30) return r * Math.Sin((30 - off) * Math.PI / 180) >= HalfGap ? i : -3;
            }
            return -3;
        }

        public static Color Lerp(Color a, Color b, float t)
        {
            return Color.FromArgb(Mix(a.A, b.A, t), Mix(a.R, b.R, t), Mix(a.G, b.G, t), Mix(a.B, b.B, t));
        }

        private static int Mix(int a, int b, float t) { return (int)(a + (b - a) * t + 0.5f); }

        public static void Draw(Graphics g, WheelModel m, float scale)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Grey-scale antialiasing: ClearType fringes look wrong over per-pixel alpha.
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // WheelForm fades the window itself; here the wheel only grows into place.
            float k = 0.85f + 0.15f * Ease.OutCubic(m.Appear);
            g.TranslateTransform(Center * scale, Center * scale);
            g.ScaleTransform(scale * k, scale * k);

            // A dark plate keeps the colours and text readable over any desktop.
            using (var b = new SolidBrush(Plate)) g.FillEllipse(b, -OuterR - 4, -OuterR - 4, 2 * OuterR + 8, 2 * OuterR + 8);

            for (int i = 0; i < 6; i++) DrawSector(g, m, i);

            bool result = m.Phase == WheelPhase.Done || m.Phase == WheelPhase.Error;
            float e = result ? Ease.OutCubic(Math.Min(1f, m.PhaseT / 0.5f)) : 1f;
            bool lit = m.HoverIndex == -1 && m.CenterInteractive;
            using (var b = new SolidBrush(lit ? HubLit : Hub)) g.FillEllipse(b, -HubR, -HubR, 2 * HubR, 2 * HubR);
            Color edge = result ? (m.Phase == WheelPhase.Done ? Ok : Bad) : Color.White;
            using (var p = new Pen(Color.FromArgb(result ? 200 : lit ? 130 : 45, edge), 2f)) g.DrawEllipse(p, -HubR, -HubR, 2 * HubR, 2 * HubR);
            if (result && e < 1f)
            {
                // The result announces itself with a ring that swells out of the hub and fades.
                float r = HubR + 12f * e;
                using (var p = new Pen(Color.FromArgb((int)(220 * (1 - e)), edge), 3f)) g.DrawEllipse(p, -r, -r, 2 * r, 2 * r);
            }

            // Icon, title and sub are stacked and centred as a block, whichever are present.
            float iconH = m.Icon == CenterIcon.None ? 0 : 32, titleH = m.Title.Length == 0 ? 0 : 21;
            // Room for 2.3 lines, as libgdiplus lines run a little taller than GetHeight says.
            float subH = m.Sub.Length == 0 ? 0 : Math.Min(g.MeasureString(m.Sub, SubFont, 104).Height, 2.3f * SubFont.GetHeight(g));
            float y = -(iconH + titleH + subH) / 2;
            if (iconH > 0) DrawIcon(g, m, y + 15, 0.4f + 0.6f * e);
            y += iconH;
            using (var b = new SolidBrush(m.TitleColor)) g.DrawString(m.Title, TitleFont, b, new RectangleF(-55, y, 110, titleH), OneLine);
            using (var b = new SolidBrush(Color.FromArgb(190, 255, 255, 255))) g.DrawString(m.Sub, SubFont, b, new RectangleF(-52, y + titleH, 104, subH), Wrapped);
        }

        private static void DrawSector(Graphics g, WheelModel m, int i)
        {
            SectorDef s = Sectors[i];
            float h = m.Hover[i], r1 = OuterR + Raise * h;
            Color a = Lerp(s.A, Color.White, 0.2f * h), b = Lerp(s.B, Color.White, 0.12f * h);
            // Sectors that can't take the files go grey; the rest stand down while one runs and
            // while its result shows. A new drag makes the phase Idle but leaves ActiveSector set.
            float dim = !m.Enabled[i] ? 0.75f : (m.Phase != WheelPhase.Idle && i != m.ActiveSector) ? 0.6f : 0f;
            a = Lerp(a, Dim, dim);
            b = Lerp(b, Dim, dim);

            // Rounded so that cos(-90°) is 0 and not 6e-17: libgdiplus fails with OutOfMemory on a
            // gradient that is vertical but for a sliver.
            float cos = (float)Math.Round(Math.Cos(s.Angle * Math.PI / 180), 4), sin = (float)Math.Round(Math.Sin(s.Angle * Math.PI / 180), 4);
            // The gradient starts inside the inner arc, since the arc's ends lie nearer the centre
            // along the bisector than its middle, and a tiled gradient would wrap there.
            float r0 = InnerR * 0.85f;
            using (var path = new GraphicsPath())
            using (var brush = new LinearGradientBrush(new PointF(cos * r0, sin * r0), new PointF(cos * (r1 + 1), sin * (r1 + 1)), a, b))
            using (var pen = new Pen(Color.FromArgb((int)(40 + 160 * h), 255, 255, 255), 1.5f))
            {
                // Each arc is shortened by the angle the straight gap takes at its radius.
                float go = Deg(Math.Asin(HalfGap / r1)), gi = Deg(Math.Asin(HalfGap / InnerR));
                path.AddArc(-r1, -r1, 2 * r1, 2 * r1, s.Angle - 30 + go, 60 - 2 * go);
                path.AddArc(-InnerR, -InnerR, 2 * InnerR, 2 * InnerR, s.Angle + 30 - gi, -(60 - 2 * gi));
                path.CloseFigure();
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            float tr = (InnerR + r1) / 2;
            using (var t = new SolidBrush(Color.FromArgb(m.Enabled[i] ? 245 : 110, 255, 255, 255)))
                g.DrawString(s.Tag, TagFont, t, new RectangleF(cos * tr - 40, sin * tr - 10, 80, 20), OneLine);
        }

        private static void DrawIcon(Graphics g, WheelModel m, float cy, float size)
        {
            GraphicsState st = g.Save();
            g.TranslateTransform(0, cy);
            g.ScaleTransform(size, size);
            Color c = m.Icon == CenterIcon.Check ? Ok : m.Icon == CenterIcon.Error ? Bad : Color.White;
            using (var p = new Pen(c, 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                switch (m.Icon)
                {
                    case CenterIcon.Drop:
                        g.DrawLine(p, 0, -12, 0, 4);
                        g.DrawLines(p, new[] { new PointF(-7, -3), new PointF(0, 4), new PointF(7, -3) });
                        g.DrawLines(p, new[] { new PointF(-13, 3), new PointF(-13, 11), new PointF(13, 11), new PointF(13, 3) });
                        break;
                    case CenterIcon.Close:
                        g.DrawLine(p, -9, -9, 9, 9);
                        g.DrawLine(p, -9, 9, 9, -9);
                        break;
                    case CenterIcon.Check:
                        g.DrawLines(p, new[] { new PointF(-11, 0), new PointF(-4, 8), new PointF(12, -9) });
                        break;
                    case CenterIcon.Error:
                        g.DrawLine(p, 0, -12, 0, 3);
                        using (var b = new SolidBrush(c)) g.FillEllipse(b, -2.5f, 8, 5, 5);
                        break;
                    case CenterIcon.Spinner:
                        using (var track = new Pen(Color.FromArgb(50, 255, 255, 255), 3f)) g.DrawEllipse(track, -12, -12, 24, 24);
                        g.DrawArc(p, -12, -12, 24, 24, m.Spin, 100);
                        break;
                }
            }
            g.Restore(st);
        }

        private static float Deg(double rad) { return (float)(rad * 180 / Math.PI); }
    }

    internal static class Ease
    {
        // Fast start, gentle landing.
        public static float OutCubic(float t) { float u = 1 - t; return 1 - u * u * u; }
    }
}
