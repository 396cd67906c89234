/*
 * Loads images and a display font from the executable's embedded manifest resources. Img caches
 * one bitmap per name, including null for missing or unreadable ones. The display font is loaded
 * once at static initialization, falling back to Segoe UI. DisplayStyle and DisplayFont derive
 * from that family. Load errors are logged, never thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace L2Update {
    // Embedded PNGs, loaded once and cached.
    internal static class Assets {
        static readonly Dictionary<string, Bitmap> Cache = new Dictionary<string, Bitmap>();

        public static Bitmap Img(string name) {
            Bitmap hit;
            if (Cache.TryGetValue(name, out hit)) return hit;
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui." + name)) {
                    // The copy lets the stream be disposed, since a GDI+ bitmap built from a
                    // stream needs that stream for its lifetime.
                    if (s != null) using (Bitmap b = new Bitmap(s)) hit = new Bitmap(b); // detach from the stream
                }
            } catch (Exception ex) { Log.Write("Asset " + name + ": " + ex.Message); }
            Cache[name] = hit;          // cache misses too, so a missing asset isn't retried
            return hit;
        }

        // The display face embedded in the exe; falls back to Segoe UI when it
        // can't be loaded.
        static readonly System.Drawing.Text.PrivateFontCollection Fonts = new System.Drawing.Text.PrivateFontCollection();
        /// <summary>
        /// Static initializers run in textual order, so Fonts exists before LoadDisplay uses it and
        /// Display before DisplayStyle reads it.
        /// </summary>
        public static readonly FontFamily Display = LoadDisplay();
        public static readonly FontStyle DisplayStyle =
            (Display.IsStyleAvailable(FontStyle.Regular) && Display.Name != "Segoe UI") ? FontStyle.Regular : FontStyle.Bold;

        public static Font DisplayFont(float px) { return new Font(Display, px, DisplayStyle, GraphicsUnit.Pixel); }

        static FontFamily LoadDisplay() {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui.beaufort.ttf")) {
                    if (s != null) {
                        byte[] b = new byte[s.Length]; int o = 0, n;
                        while (o < b.Length && (n = s.Read(b, o, b.Length - o)) > 0) o += n;
                        // AddMemoryFont takes an unmanaged pointer, not a managed array.
                        IntPtr p = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(b.Length);
                        System.Runtime.InteropServices.Marshal.Copy(b, 0, p, b.Length);
                        Fonts.AddMemoryFont(p, b.Length);
                        return Fonts.Families[0];
                    }
                }
            } catch (Exception ex) { Log.Write("Display font: " + ex.Message); }
            return new FontFamily("Segoe UI");
        }
    }
}
