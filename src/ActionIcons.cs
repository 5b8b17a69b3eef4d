using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriroTix
{
    internal enum ActionGlyph { Preview, Repair, Search, Cancel, Help, Refresh, Copy }

    // Monochrome glyphs for action buttons, drawn in the button's own foreground color.
    internal static class ActionIcons
    {
        public static void Attach(Button button, ActionGlyph glyph)
        {
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.TextAlign = ContentAlignment.MiddleCenter;
            // Recolor and rescale on theme, state and DPI changes.
            button.ForeColorChanged += (sender, e) => ApplyColor(button, glyph);
            button.EnabledChanged += (sender, e) => ApplyColor(button, glyph);
            button.SystemColorsChanged += (sender, e) => ApplyColor(button, glyph);
#if !MONO
            button.DpiChangedAfterParent += (sender, e) => ApplyColor(button, glyph);
#endif
            // The button owns its current glyph bitmap. ApplyColor frees each one it replaces, and
            // this handler frees the last.
            button.Disposed += delegate { if (button.Image != null) button.Image.Dispose(); };
            ApplyColor(button, glyph);
        }

        private static void ApplyColor(Button button, ActionGlyph glyph)
        {
            // Color and DPI events can still arrive during teardown. Returning here keeps a new
            // bitmap from being created after the Disposed handler has freed the last one.
            if (button.IsDisposed) { return; }
            // Size scales from 16 px at 96 DPI and never drops below 16; at 144 DPI it is 16 * 144
            // / 96 = 24 px, and integer division rounds 120 DPI down to 20 px.
#if MONO
            // Mono's Windows Forms has no DeviceDpi and no DPI events; its screens count as 96 DPI.
            int size = 16;
#else
            int size = Math.Max(16, 16 * button.DeviceDpi / 96);
#endif
            // Disabled buttons use GrayText under high contrast and Theme.Muted otherwise, so the
            // glyph does not keep the enabled foreground color.
            Color ink = button.Enabled ? button.ForeColor : Theme.HighContrast ? SystemColors.GrayText : Theme.Muted;
            Image old = button.Image;
            // The new image is assigned before the old one is disposed, so the button never holds
            // a disposed image while it paints.
            button.Image = Render(glyph, ink, size);
            if (old != null) { old.Dispose(); }
        }

        /// <summary>
        /// The caller owns the returned bitmap. An ActionGlyph value with no case here yields a
        /// blank transparent bitmap of the requested size.
        /// </summary>
        public static Bitmap Render(ActionGlyph glyph, Color color, int size)
        {
            Bitmap bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(color, 1.8f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // All glyph coordinates lie on a 24-unit grid, and the pen width scales with them.
                // At size 20 the factor is 20 / 24 ≈ 0.83, so the 1.8 stroke becomes about 1.5 px.
                graphics.ScaleTransform(size / 24f, size / 24f);
                switch (glyph)
                {
                    case ActionGlyph.Preview:
                        using (GraphicsPath eye = new GraphicsPath())
                        {
                            eye.AddBezier(P(2.5f, 12), P(6.7f, 6), P(9, 5.5f), P(12, 5.5f));
                            eye.AddBezier(P(12, 5.5f), P(15, 5.5f), P(17.3f, 6), P(21.5f, 12));
                            eye.AddBezier(P(21.5f, 12), P(17.3f, 18), P(15, 18.5f), P(12, 18.5f));
                            eye.AddBezier(P(12, 18.5f), P(9, 18.5f), P(6.7f, 18), P(2.5f, 12));
                            eye.CloseFigure();
                            graphics.DrawPath(pen, eye);
                        }
                        graphics.DrawEllipse(pen, 9.5f, 9.5f, 5, 5);
                        break;

                    case ActionGlyph.Repair:
                        using (GraphicsPath tool = new GraphicsPath())
                        {
                            tool.AddBezier(P(19.5f, 4.5f), P(16, 3), P(11.9f, 5.9f), P(12.8f, 10.4f));
                            tool.AddLine(P(12.8f, 10.4f), P(4.1f, 19));
                            tool.AddBezier(P(4.1f, 19), P(3, 20.3f), P(4.8f, 22.2f), P(6.1f, 21));
                            tool.AddLine(P(6.1f, 21), P(14.8f, 12.4f));
                            tool.AddBezier(P(14.8f, 12.4f), P(19.5f, 13.4f), P(22.5f, 9.3f), P(20.6f, 5.5f));
                            tool.AddLines(new[] { P(20.6f, 5.5f), P(17.5f, 8.6f), P(15.3f, 6.4f), P(19.5f, 4.5f) });
                            tool.CloseFigure();
                            graphics.DrawPath(pen, tool);
                        }
                        break;

                    case ActionGlyph.Search:
                        graphics.DrawEllipse(pen, 4, 4, 12, 12);
                        graphics.DrawLine(pen, 14.4f, 14.4f, 20, 20);
                        break;

                    case ActionGlyph.Cancel:
                        graphics.DrawPolygon(pen, new[] { P(8, 3.5f), P(16, 3.5f), P(20.5f, 8), P(20.5f, 16), P(16, 20.5f), P(8, 20.5f), P(3.5f, 16), P(3.5f, 8) });
                        graphics.DrawLine(pen, 9, 9, 15, 15);
                        graphics.DrawLine(pen, 15, 9, 9, 15);
                        break;

                    case ActionGlyph.Help:
                        graphics.DrawEllipse(pen, 3.5f, 3.5f, 17, 17);
                        using (GraphicsPath question = new GraphicsPath())
                        {
                            question.AddBezier(P(9.5f, 9.5f), P(9.5f, 6.6f), P(14.5f, 6.2f), P(14.5f, 9.4f));
                            question.AddBezier(P(14.5f, 9.4f), P(14.5f, 11.8f), P(12, 11.4f), P(12, 14));
                            graphics.DrawPath(pen, question);
                        }
                        // This 0.1-unit line with round caps draws as a single dot below the
                        // question mark.
                        graphics.DrawLine(pen, 12, 16.7f, 12, 16.8f);
                        break;

                    case ActionGlyph.Refresh:
                        graphics.DrawArc(pen, 4.25f, 4.25f, 15.5f, 15.5f, 205, 140);
                        graphics.DrawArc(pen, 4.25f, 4.25f, 15.5f, 15.5f, 25, 140);
                        graphics.DrawLines(pen, new[] { P(4, 4.5f), P(4, 9), P(8.5f, 9) });
                        graphics.DrawLines(pen, new[] { P(20, 19.5f), P(20, 15), P(15.5f, 15) });
                        break;

                    case ActionGlyph.Copy:
                        graphics.DrawRectangle(pen, 9, 8, 10.5f, 12.5f);
                        graphics.DrawLines(pen, new[] { P(6, 16), P(4.5f, 16), P(4.5f, 3.5f), P(15, 3.5f), P(15, 5) });
                        break;
                }
            }
            return bitmap;
        }

        private static PointF P(float x, float y) { return new PointF(x, y); }
    }
}
