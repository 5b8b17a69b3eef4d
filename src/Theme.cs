using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PriroTix
{
    /// <summary>
    /// Fonts and the dark colour scheme of the window. Under high contrast nothing is recoloured,
    /// so the system colours that Windows chose stay in force.
    /// </summary>
    internal static class Theme
    {
        public static readonly Font Body = new Font("Segoe UI", 10f);
        public static readonly Font Heading = new Font("Segoe UI Semibold", 21f);
        public static readonly Font Subhead = new Font("Segoe UI", 10.5f);
        public static readonly Font Section = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        public static readonly Font KpiLabel = new Font("Segoe UI", 9f);
        public static readonly Font KpiValue = new Font("Segoe UI", 13f, FontStyle.Bold);
        // Consolas where it is installed, otherwise the system's fixed-width family, so the log
        // columns stay aligned.
        public static readonly Font Mono = new Font(FontFamily.Families.Any(f => f.Name == "Consolas") ? new FontFamily("Consolas") : FontFamily.GenericMonospace, 9.5f);

        public static readonly Color Bg = Color.FromArgb(18, 23, 30);
        public static readonly Color Surface = Color.FromArgb(28, 35, 44);
        public static readonly Color Surface3 = Color.FromArgb(50, 61, 76);
        public static readonly Color Text = Color.FromArgb(232, 237, 243);
        // The same grey as the text of a disabled ReadableButton.
        public static readonly Color Muted = ReadableButton.InactiveText;
        public static readonly Color Accent = Color.FromArgb(88, 166, 255);
        public static readonly Color BorderStrong = Color.FromArgb(102, 117, 135);
        public static readonly Color FocusRing = Color.FromArgb(255, 209, 102);
        public static readonly Color Warning = Color.FromArgb(240, 185, 70);
        public static readonly Color Danger = Color.FromArgb(255, 120, 120);
        public static readonly Color Success = Color.FromArgb(92, 214, 130);
        public static readonly Color Info = Color.FromArgb(121, 192, 255);

        public static bool HighContrast { get { return SystemInformation.HighContrast; } }

        /// <summary>
        /// Colours the control and everything inside it: text areas and lists on Surface, the rest
        /// on Bg. Plain buttons get the outline style.
        /// </summary>
        public static void Apply(Control root)
        {
            if (HighContrast) { return; }
            Button button = root as Button;
            if (button != null) { Outline(button); return; }
            root.BackColor = root is TextBoxBase || root is ListControl || root is ListView ? Surface : Bg;
            root.ForeColor = Text;
            foreach (Control child in root.Controls) { Apply(child); }
        }

        /// <summary>The one main action of a page: filled with the accent colour.</summary>
        public static void Primary(Button button)
        {
            Fit(button);
            if (HighContrast) { return; }
            button.BackColor = Accent;
            button.ForeColor = Bg;
            button.FlatAppearance.BorderColor = Accent;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(120, 184, 255);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(120, 184, 255);
        }

        /// <summary>Every other button: dark surface with a visible border.</summary>
        public static void Outline(Button button)
        {
            Fit(button);
            if (HighContrast) { return; }
            button.BackColor = Surface;
            button.ForeColor = Text;
            button.FlatAppearance.BorderColor = BorderStrong;
            button.FlatAppearance.MouseOverBackColor = Surface3;
            button.FlatAppearance.MouseDownBackColor = Surface3;
        }

        /// <summary>A text box that shows text only, in the dark colours.</summary>
        public static void DarkReadonly(TextBox text)
        {
            text.ReadOnly = true;
            if (HighContrast) { return; }
            // A read-only box would otherwise fall back to the light control colour.
            text.BackColor = Surface;
            text.ForeColor = Text;
        }

        /// <summary>
        /// The button grows with its label and glyph, so no label is cut off at any text size.
        /// Flat style only outside high contrast, where the system draws the buttons.
        /// </summary>
        private static void Fit(Button button)
        {
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Padding = new Padding(10, 4, 10, 4);
            button.MinimumSize = new Size(0, 36);
            if (HighContrast) { return; }
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
        }
    }
}
