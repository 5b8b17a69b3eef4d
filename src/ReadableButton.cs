/*
 * Draws a disabled flat button itself: a dark fill, a strong border and light grey text, so the
 * label stays readable. Enabled buttons, non-flat styles and high-contrast mode keep the standard
 * painting. Padding, mnemonics and a leading image are honoured roughly as the base control would.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PriroTix
{
    internal sealed class ReadableButton : Button
    {
        /// <summary>
        /// Theme.Muted reuses this grey.
        /// </summary>
        internal static readonly Color InactiveText = Color.FromArgb(168, 182, 199);
        internal static readonly Color InactiveFill = Color.FromArgb(37, 45, 55);

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Enabled || SystemInformation.HighContrast || FlatStyle != FlatStyle.Flat) { base.OnPaint(e); return; }
            Rectangle bounds = ClientRectangle;
            // Below two pixels there is no room for the one-pixel border, so nothing is drawn.
            if (bounds.Width < 2 || bounds.Height < 2) { return; }
            // The border runs to Width-1 and Height-1 because a one-pixel pen draws one pixel past
            // the rectangle's size.
            using (SolidBrush fill = new SolidBrush(InactiveFill)) using (Pen border = new Pen(Theme.BorderStrong)) { e.Graphics.FillRectangle(fill, bounds); e.Graphics.DrawRectangle(border, 0, 0, bounds.Width - 1, bounds.Height - 1); }
            Rectangle content = Rectangle.FromLTRB(bounds.Left + Padding.Left, bounds.Top + Padding.Top, bounds.Right - Padding.Right, bounds.Bottom - Padding.Bottom);
            // When padding leaves no room, the text falls back to the whole client area.
            if (content.Width <= 0 || content.Height <= 0) { content = bounds; }
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Without mnemonics an ampersand is shown literally; with mnemonics the underline is
            // hidden while keyboard cues are off.
            if (!UseMnemonic) { flags |= TextFormatFlags.NoPrefix; } else if (!ShowKeyboardCues) { flags |= TextFormatFlags.HidePrefix; }
            if (Image != null && TextImageRelation == TextImageRelation.ImageBeforeText)
            {
                Size measured = TextRenderer.MeasureText(e.Graphics, Text, Font, new Size(4096, 4096), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                int contentWidth = Image.Width + 5 + measured.Width;
                // The image and text are centred as one block with a 5-pixel gap. For example, a
                // 200-wide area, a 16-wide image and 100-wide text give a block of 121 and imageX
                // = Left + 39.
                int imageX = content.Left + Math.Max(0, (content.Width - contentWidth) / 2);
                // The image is drawn only if some width is left for text after it; otherwise the
                // text alone is centred.
                if (imageX + Image.Width + 5 < content.Right)
                {
                    e.Graphics.DrawImageUnscaled(Image, imageX, content.Top + (content.Height - Image.Height) / 2);
                    content = Rectangle.FromLTRB(imageX + Image.Width + 5, content.Top, content.Right, content.Bottom);
                    // Dropping HorizontalCenter starts the text just after the image; vertical
                    // centring stays.
                    flags = (flags & ~TextFormatFlags.HorizontalCenter) | TextFormatFlags.Default;
                }
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, content, InactiveText, flags);
        }
    }
}
