using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PriroTix
{
    internal static class BrandHeading
    {
        /// <summary>
        /// The collection is loaded once per process. A failed load caches null and is not retried.
        /// </summary>
        private static readonly Lazy<PrivateFontCollection> Signature = new Lazy<PrivateFontCollection>(Load);

        public static void Apply(Label label)
        {
            if (SystemInformation.HighContrast || string.IsNullOrEmpty(label.Text)) { return; }
            // Only printable ASCII plus the listed umlauts and ß qualify. Any other character
            // leaves the label's default font in place.
            foreach (char c in label.Text)
            {
                if (c < 32 || c > 126)
                {
                    if ("ÄÖÜäöüßẞ".IndexOf(c) < 0) { return; }
                }
            }
            PrivateFontCollection fonts = Signature.Value;
            // A missing font, or one whose family name does not match, leaves the label unchanged.
            if (fonts == null || fonts.Families.Length == 0 || fonts.Families[0].Name != "RaldaZo Ware Blackletter") { return; }
            // A GDI PrivateFontCollection must survive the complete painting lifetime.
            // ProcessExit is the owner; do not dispose it from the control Disposed event.
            label.UseCompatibleTextRendering = true;
#if MONO
            // Mono's libgdiplus draws a font of a private collection as empty boxes; the same
            // family by name comes from fontconfig, where start.sh makes this font known.
            Font title = new Font(fonts.Families[0].Name, 21f, FontStyle.Regular, GraphicsUnit.Point);
#else
            Font title = new Font(fonts.Families[0], 21f, FontStyle.Regular, GraphicsUnit.Point);
#endif
            label.Font = title;
            // The Font belongs to this label and is disposed with it. The shared collection is
            // not.
            label.Disposed += delegate { title.Dispose(); };
        }

        private static PrivateFontCollection Load()
        {
            IntPtr pointer = IntPtr.Zero;
            PrivateFontCollection fonts = null;
            try
            {
                using (Stream stream = typeof(BrandHeading).Assembly.GetManifestResourceStream("RaldaZoWare.Blackletter.ttf"))
                {
                    // The font data must be between 100 bytes and 1 MiB (1048576) before it is
                    // copied.
                    if (stream == null || stream.Length < 100 || stream.Length > 1048576) { return null; }
                    using (MemoryStream copy = new MemoryStream())
                    {
                        stream.CopyTo(copy);
                        byte[] font = copy.ToArray();
                        // The first four bytes must match the expected header before the data is
                        // passed to GDI.
                        if (font[0] != 0 || font[1] != 1 || font[2] != 0 || font[3] != 0) { return null; }
                        // AddMemoryFont requires native memory that remains stable until the collection is disposed.
                        pointer = Marshal.AllocHGlobal(font.Length);
                        Marshal.Copy(font, 0, pointer, font.Length);
                        fonts = new PrivateFontCollection();
                        fonts.AddMemoryFont(pointer, font.Length);
                    }
                }
                // These locals capture the final pointer and collection for the exit handler.
                IntPtr ownedMemory = pointer;
                PrivateFontCollection ownedCollection = fonts;
                AppDomain.CurrentDomain.ProcessExit += delegate
                {
                    ownedCollection.Dispose();
                    Marshal.FreeHGlobal(ownedMemory);
                };
                return fonts;
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is ExternalException)
            {
                // On failure the collection is disposed before the native memory it points into is
                // freed.
                if (fonts != null) { fonts.Dispose(); }
                if (pointer != IntPtr.Zero) { Marshal.FreeHGlobal(pointer); }
                return null;
            }
        }
    }
}
