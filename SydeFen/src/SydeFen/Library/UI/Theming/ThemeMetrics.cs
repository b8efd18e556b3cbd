namespace SydeFen.Library.UI.Theming
{
    /// <summary>
    /// Centralized UI metric tokens that stylers can reference instead of hardcoded pixel sizes.
    /// </summary>
    public sealed class ThemeMetrics
    {
        /// <summary>
        /// Default sizes in pixels, not scaled for DPI here.
        /// </summary>
        public int ButtonHeightPx { get; set; } = 36;
        public int ContainerPaddingPx { get; set; } = 16;
        public int ControlSpacingPx { get; set; } = 8;
        public int ControlSpacingLargePx { get; set; } = 12; // optional larger token
    }
}
