/*
 * Holds the three fonts that a palette gives to themed controls and releases them on Dispose; the
 * owning ThemePalette disposes it.
 */
using System;
using System.Drawing;

namespace SydeFen.Library.UI.Theming
{
    /// <summary>
    /// Font tokens the theme exposes to all themed WinForms controls.
    /// </summary>
    public sealed class ThemeFonts : IDisposable
    {
        public Font Body { get; private set; }
        public Font BodySmall { get; private set; }
        public Font Header { get; private set; }

        /// <summary>
        /// All three fonts are created as 9-point regular Segoe UI, so Body, BodySmall and Header
        /// are identical in size and style.
        /// </summary>
        public ThemeFonts(float basePt = 9f)
        {
            Body = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            BodySmall = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            Header = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        }

        public void Dispose()
        {
            Body?.Dispose();
            BodySmall?.Dispose();
            Header?.Dispose();
        }
    }
}
