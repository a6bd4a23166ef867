using System.Drawing;
using System.Windows.Forms;

namespace RapidTagger {

    // Colours, icon glyphs and link styling shared by the dialogs, for light and dark mode.
    public static class Fluent {
        // -1 = unknown, 0 = light, 1 = dark.
        private static int _dark = -1;

        // Whether dialogs should paint themselves for dark mode. Read lazily from the stored
        // setting and cached.
        public static bool Dark {
            get {
                // Cached on first read, so changing the Theme setting takes effect only after a
                // restart.
                if (_dark < 0)
                    _dark = SettingsManager.Current.Theme == "Dark" ? 1 : 0;
                return _dark == 1;
            }
        }

        // Most surfaces flip between two adjacent greys, keyed off Dark in one place.
        private static Color Pick(int light, int dark) => Dark
            ? Color.FromArgb(dark, dark, dark)
            : Color.FromArgb(light, light, light);

        public static Color PageBack    => Pick(243, 32);  // form canvas behind cards
        public static Color CardBack    => Pick(255, 43);  // card surface
        public static Color CardBorder  => Pick(229, 56);  // card outline
        public static Color CardHeader  => Pick(235, 50);  // card header strip
        public static Color Divider     => Pick(229, 61);  // hairline dividers
        public static Color MenuBack    => Pick(255, 44);  // context menu surface
        public static Color MenuHover   => Pick(240, 56);  // menu item highlight
        public static Color InputBack   => Pick(255, 45);  // flat text box / button fill
        public static Color InputBorder => Pick(200, 80);  // text box outline
        public static Color Track       => Pick(211, 64);  // slider track

        // Text. Tertiary is the "quiet but readable" grey (hints, metadata lines).
        public static Color TextPrimary   => Dark ? Color.White : Color.FromArgb(27, 27, 27);
        public static Color TextSecondary => Pick(96, 206);
        public static Color TextTertiary  => Pick(138, 157);
        public static Color TextDisabled  => Pick(160, 120);

        /// <summary>
        /// Dark mode uses a lighter accent so links and OnAccent text keep contrast on dark
        /// surfaces.
        /// </summary>
        public static Color Accent   => Dark ? Color.FromArgb(76, 194, 255)   // dark-mode accent
                                             : Color.FromArgb(0, 103, 192);   // light-mode accent
        public static Color OnAccent => Dark ? Color.Black : Color.White;

        public static Color HoverBack   => Pick(234, 60);  // secondary button hover
        public static Color PressedBack => Pick(224, 70);  // secondary button press

        // iGrid row/toggle states.
        public static Color ToggleChecked      => Dark ? Color.FromArgb(50, 70, 90) : Color.FromArgb(204, 226, 247);
        public static Color ToggleCheckedHover => Dark ? Color.FromArgb(60, 80, 100) : Color.FromArgb(190, 216, 243);
        public static Color SelectedRowBack    => Dark ? Color.FromArgb(50, 70, 90) : Color.FromArgb(204, 226, 247);
        public static Color SelectedRowBackNoFocus => Pick(228, 56);

        // ListView row states.
        public static Color ListHover => Pick(243, 52);
        public static Color ListSelected => Dark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(229, 236, 245);
        public static Color ListSelectedHover => Dark ? Color.FromArgb(70, 70, 70) : Color.FromArgb(219, 229, 242);

        public static Color SuccessText => Dark ? Color.FromArgb(108, 203, 95) : Color.FromArgb(15, 123, 15);
        public static Color WarningText => Dark ? Color.FromArgb(252, 225, 0)  : Color.FromArgb(157, 93, 0);
        public static Color ErrorText   => Dark ? Color.FromArgb(255, 153, 164) : Color.FromArgb(196, 43, 28);

        // Segoe Fluent Icons and Segoe MDL2 Assets are the same Private Use Area glyphs with
        // minor metric tweaks; whichever the OS ships is what gets drawn.
        public static readonly string IconFontFamily = ProbeIconFont();
        /// <summary>
        /// Falls back to a plain Unicode check mark when neither icon font exists, because the
        /// Private Use Area code would draw as a box.
        /// </summary>
        public static readonly string GlyphCheck = IconFontFamily.Length == 0 ? "✓" : "\uE73E";

        // Message icon glyphs.
        public const string GlyphInfo     = "\uE946"; // Info
        public const string GlyphSuccess  = "\uE930"; // "Completed" / check circle
        public const string GlyphWarning  = "\uE7BA"; // Warning triangle
        public const string GlyphError    = "\uEA39"; // ErrorBadge
        public const string GlyphQuestion = "\uE9CE"; // Help (question mark)

        private static string ProbeIconFont() {
            foreach (string name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" }) {
                try {
                    using var f = new Font(name, 12f);
                    // GDI+ substitutes a default family for a missing font instead of throwing, so
                    // the name check detects absence.
                    if (f.Name == name)
                        return name;
                } catch (ArgumentException) { }
            }
            // "" means no icon font; glyph users must check IconFontFamily.Length.
            return "";
        }

        // One cached font per glyph size.
        private static readonly System.Collections.Generic.Dictionary<float, Font> _glyphFonts = new();

        public static Font GlyphFont(float sizePt) {
            // Fonts are cached per size and never disposed; callers must not dispose the returned
            // Font as it is shared.
            lock (_glyphFonts) {
                if (_glyphFonts.TryGetValue(sizePt, out var cached))
                    return cached;
                var f = new Font(IconFontFamily.Length == 0 ? "Segoe UI" : IconFontFamily,
                    sizePt, FontStyle.Regular, GraphicsUnit.Point);
                _glyphFonts[sizePt] = f;
                return f;
            }
        }

        // Real links are accent-coloured everywhere.
        public static void StyleLink(LinkLabel link) {
            // Visited and active colours match, so a link never changes colour after it is
            // clicked.
            link.LinkColor = Accent;
            link.ActiveLinkColor = Accent;
            link.VisitedLinkColor = Accent;
        }
    }
}
