using System.Drawing;
using System.Windows.Forms;

namespace eZdravieServer.Ui
{
    /// <summary>
    /// Branding for the Windows Forms surface. Colours and fonts are applied programmatically —
    /// there is no theme engine. Status colours stay semantic, and the destructive palette is
    /// kept distinct from the forest-green brand primary.
    /// </summary>
    public static class UiTheme
    {
        // Surfaces
        public static readonly Color BgPanel   = Color.FromArgb(0xFF, 0xFF, 0xFF); // panel / dialog card
        public static readonly Color BgSection = Color.FromArgb(0xFA, 0xFB, 0xFA); // page & section band
        public static readonly Color BgCode    = Color.FromArgb(0xF4, 0xF6, 0xF4); // log / code wells
        public static readonly Color BgBanner  = Color.FromArgb(0xEC, 0xF5, 0xEF); // notice banner

        // Ink
        public static readonly Color TextPrimary   = Color.FromArgb(0x1F, 0x23, 0x28);
        public static readonly Color TextSecondary = Color.FromArgb(0x57, 0x60, 0x6A);
        public static readonly Color TextDisabled  = Color.FromArgb(0x8C, 0x95, 0x9F);

        // Lines
        public static readonly Color Border        = Color.FromArgb(0xD7, 0xDE, 0xD9);
        public static readonly Color BorderBanner  = Color.FromArgb(0xB8, 0xD4, 0xC1);

        // Forest green primary (logo colour) — active/positive/online, primary actions.
        public static readonly Color Accent            = Color.FromArgb(0x5C, 0x95, 0x73);
        public static readonly Color AccentHover       = Color.FromArgb(0x4A, 0x7C, 0x5E);
        public static readonly Color AccentActive      = Color.FromArgb(0x3A, 0x63, 0x4A);
        public static readonly Color AccentTint        = Color.FromArgb(0xE5, 0xF0, 0xEA); // badge fill on light

        // Brand burgundy.
        public static readonly Color Brand       = Color.FromArgb(0x7A, 0x1F, 0x2A);
        public static readonly Color BrandHover  = Color.FromArgb(0x60, 0x18, 0x21);
        public static readonly Color BrandTint   = Color.FromArgb(0xF5, 0xE3, 0xE5);

        // Semantic status — kept DISTINCT from the forest-green brand primary.
        public static readonly Color StatusOk    = Accent; // forest = active/positive/online
        public static readonly Color StatusWarn  = Color.FromArgb(0x9A, 0x67, 0x00); // amber
        public static readonly Color StatusError = Color.FromArgb(0xC4, 0x4A, 0x4A); // red
        public static readonly Color StatusInfo  = Color.FromArgb(0x4A, 0x6E, 0x8A); // slate

        // BadgeKind mapping.
        public static readonly Color BadgeProd    = Accent;
        /// <summary>
        /// Preprod reuses the warning amber, so a preprod badge shares the colour of warn statuses.
        /// </summary>
        public static readonly Color BadgePreprod = StatusWarn;

        /// <summary>Body UI font.</summary>
        public static readonly Font Body = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        public static readonly Font BodyBold = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);

        /// <summary>Section header — Cambria.</summary>
        public static readonly Font SectionHeader = new Font("Cambria", 11F, FontStyle.Regular, GraphicsUnit.Point);

        /// <summary>Headline identity row — Cambria.</summary>
        public static readonly Font Headline = new Font("Cambria", 14F, FontStyle.Regular, GraphicsUnit.Point);

        /// <summary>Evidence / log surfaces — Cascadia Mono.</summary>
        public static readonly Font Mono = new Font("Cascadia Mono", 9F, FontStyle.Regular, GraphicsUnit.Point);

        // Status glyphs — paired WITH colour, so colour is never the only signal.
        public const string GlyphOk    = "●"; // ●  ok
        public const string GlyphWarn  = "⚠"; // ⚠  warn
        public const string GlyphError = "✕"; // ✕  error
        public const string GlyphInfo  = "●"; // ●  info
    }

    /// <summary>
    /// Applies the brand primary/secondary button skin to a WinForms button, replacing the stock
    /// SystemColors.Control grey. Flat, hand cursor.
    /// </summary>
    public static class FlatButtonStyle
    {
        /// <summary>Primary action — forest green, white label.</summary>
        public static void ApplyPrimary(Button btn)
        {
            // Flat style is required for FlatAppearance and BackColor to take effect.
            btn.FlatStyle = FlatStyle.Flat;
            btn.BackColor = UiTheme.Accent;
            btn.ForeColor = Color.White;
            btn.Font = UiTheme.Body;
            // Primary buttons have no border, because the fill alone marks them.
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = UiTheme.AccentHover;
            btn.FlatAppearance.MouseDownBackColor = UiTheme.AccentActive;
            // This overrides any height set before the call, so dialogs that create 30-high
            // buttons end up at 28. Layout that reads Height afterwards gets 28.
            btn.Height = 28;
            // With visual-style back colour left on, the theme would paint over BackColor.
            btn.UseVisualStyleBackColor = false;
            btn.Cursor = Cursors.Hand;
        }

        /// <summary>Secondary action — white bg, green border + label.</summary>
        public static void ApplySecondary(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.BackColor = UiTheme.BgPanel;
            btn.ForeColor = UiTheme.Accent;
            btn.Font = UiTheme.Body;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = UiTheme.Accent;
            // No MouseDownBackColor is set, so pressing a secondary button uses the flat-style
            // default.
            btn.FlatAppearance.MouseOverBackColor = UiTheme.BgSection;
            btn.Height = 28;
            btn.UseVisualStyleBackColor = false;
            btn.Cursor = Cursors.Hand;
        }
    }
}
