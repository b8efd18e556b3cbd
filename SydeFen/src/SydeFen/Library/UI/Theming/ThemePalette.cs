/*
 * Builds fixed sets of color tokens for a dark or a light look, together with the fonts and
 * spacing metrics that go with them. Create is the only way to get an instance. It picks one
 * branch by kind and fills every color there, and it makes several tokens copies of base ones, for
 * example InputText and BtnText from Text and GridBack from Surface. The palette owns its
 * ThemeFonts and Dispose releases them; colors and metrics need no cleanup.
 */
using System;
using System.Drawing;

namespace SydeFen.Library.UI.Theming
{
    /// <summary>
    /// Semantic color tokens to be consumed by themed controls.
    /// All sizes and colors should be referenced from here.
    /// </summary>
    public sealed class ThemePalette : IDisposable
    {
        // kind + fonts
        public ThemeKind Kind { get; private set; }
        /// <summary>
        /// Created for each palette and disposed with it, so a control still holding one of these
        /// fonts after the palette is disposed holds a disposed Font.
        /// </summary>
        public ThemeFonts Fonts { get; private set; }
        /// <summary>
        /// Each palette gets its own defaults (36 px buttons, 16 px padding, 8 and 12 px spacing),
        /// and Create never changes them.
        /// </summary>
        public ThemeMetrics Metrics { get; private set; } = new ThemeMetrics();

        // Base surfaces
        public Color WindowBack { get; private set; }
        public Color Surface { get; private set; }
        public Color SurfaceAlt { get; private set; }

        // Text & borders
        public Color Text { get; private set; }
        public Color TextDim { get; private set; }
        public Color Accent { get; private set; }
        public Color Border { get; private set; }

        // Inputs
        public Color InputBack { get; private set; }
        public Color InputText { get; private set; }
        public Color InputBorder { get; private set; }
        public Color SelectionBack { get; private set; }
        public Color SelectionText { get; private set; }

        // Buttons
        public Color BtnBack { get; private set; }
        public Color BtnText { get; private set; }
        public Color BtnBorder { get; private set; }
        public Color BtnHoverBack { get; private set; }
        public Color BtnHoverBorder { get; private set; }
        public Color BtnDownBack { get; private set; }
        public Color BtnDownBorder { get; private set; }
        public Color BtnDisabledBack { get; private set; }
        public Color BtnDisabledText { get; private set; }
        public Color BtnDisabledBorder { get; private set; }

        // Grids
        public Color GridBack { get; private set; }
        public Color GridText { get; private set; }
        public Color GridHeaderBack { get; private set; }
        public Color GridHeaderText { get; private set; }
        public Color GridAltRowBack { get; private set; }
        public Color GridLine { get; private set; }

        /// <summary>
        /// Private, so instances come only from Create, which sets every token.
        /// </summary>
        private ThemePalette() { }

        public static ThemePalette Create(ThemeKind kind, float baseFontPt = 9f)
        {
            var p = new ThemePalette
            {
                Kind = kind,
                Fonts = new ThemeFonts(baseFontPt),
            };

            // Any kind other than Dark goes to the light branch.
            if (kind == ThemeKind.Dark)
            {
                // Three-argument FromArgb gives fully opaque colors. Dark surfaces get lighter as
                // they rise: window (18,20,24), surface (26,29,35), alternate surface (32,36,44).
                p.WindowBack = Color.FromArgb(18, 20, 24);
                p.Surface = Color.FromArgb(26, 29, 35);
                p.SurfaceAlt = Color.FromArgb(32, 36, 44);

                p.Text = Color.FromArgb(238, 238, 240);
                p.TextDim = Color.FromArgb(170, 170, 176);
                p.Accent = Color.FromArgb(76, 175, 80);
                p.Border = Color.FromArgb(53, 58, 69);

                p.InputBack = Color.FromArgb(36, 40, 49);
                // Aliases copy the Color value here; setters are private and only Create assigns
                // them, so an alias stays equal to its source.
                p.InputText = p.Text;
                p.InputBorder = p.Border;
                p.SelectionBack = Color.FromArgb(51, 102, 153);
                p.SelectionText = Color.White;

                p.BtnBack = Color.FromArgb(40, 44, 54);
                p.BtnText = p.Text;
                p.BtnBorder = p.Border;
                // Dark buttons lighten on hover, from (40,44,54) to (50,55,67), and turn blue when
                // pressed, (38,89,122).
                p.BtnHoverBack = Color.FromArgb(50, 55, 67);
                p.BtnHoverBorder = Color.FromArgb(69, 75, 89);
                p.BtnDownBack = Color.FromArgb(38, 89, 122);
                p.BtnDownBorder = Color.FromArgb(55, 108, 144);
                p.BtnDisabledBack = Color.FromArgb(33, 36, 43);
                p.BtnDisabledText = p.TextDim;
                p.BtnDisabledBorder = p.Border;

                // Grid rows alternate between the surface (26,29,35) and a slightly lighter
                // (30,33,41).
                p.GridBack = p.Surface;
                p.GridText = p.Text;
                p.GridHeaderBack = Color.FromArgb(34, 37, 46);
                p.GridHeaderText = p.Text;
                p.GridAltRowBack = Color.FromArgb(30, 33, 41);
                p.GridLine = Color.FromArgb(48, 53, 64);
            }
            else // Light
            {
                // Light surfaces run from a near-white window (250,250,250) to a pure white
                // surface and a gray alternate surface (243,244,246).
                p.WindowBack = Color.FromArgb(250, 250, 250);
                p.Surface = Color.FromArgb(255, 255, 255);
                p.SurfaceAlt = Color.FromArgb(243, 244, 246);

                p.Text = Color.FromArgb(17, 17, 18);
                p.TextDim = Color.FromArgb(102, 102, 106);
                p.Accent = Color.FromArgb(37, 140, 213);
                p.Border = Color.FromArgb(204, 209, 217);

                p.InputBack = Color.White;
                p.InputText = p.Text;
                p.InputBorder = p.Border;
                p.SelectionBack = Color.FromArgb(199, 224, 248);
                // Unlike the dark branch, selected text keeps the normal text color on a pale blue
                // back.
                p.SelectionText = p.Text;

                p.BtnBack = Color.FromArgb(243, 244, 246);
                p.BtnText = p.Text;
                p.BtnBorder = p.Border;
                // Light buttons darken step by step, from rest (243,244,246) to hover
                // (231,233,238) to pressed (208,215,222), and their borders darken alongside.
                p.BtnHoverBack = Color.FromArgb(231, 233, 238);
                p.BtnHoverBorder = Color.FromArgb(182, 189, 199);
                p.BtnDownBack = Color.FromArgb(208, 215, 222);
                p.BtnDownBorder = Color.FromArgb(168, 177, 188);
                p.BtnDisabledBack = Color.FromArgb(241, 241, 241);
                p.BtnDisabledText = p.TextDim;
                p.BtnDisabledBorder = p.Border;

                p.GridBack = p.Surface;
                p.GridText = p.Text;
                p.GridHeaderBack = Color.FromArgb(243, 244, 246);
                p.GridHeaderText = p.Text;
                // Alternate rows (250,250,250) are one shade darker than the white grid back.
                p.GridAltRowBack = Color.FromArgb(250, 250, 250);
                p.GridLine = Color.FromArgb(222, 227, 234);
            }

            return p;
        }

        /// <summary>
        /// Only the fonts hold native resources; Color is a struct and ThemeMetrics is not
        /// disposable.
        /// </summary>
        public void Dispose() => Fonts?.Dispose();
    }
}
