using System;

namespace SydeFen.Library.UI.Theming
{
    // Controls that need complex theme work (ListView, TreeView, TabControl etc.)
    public interface IThemedStyler : IDisposable
    {
        /// <summary>
        /// Applies the palette; implementers release any hooks in Dispose.
        /// </summary>
        void Apply(ThemePalette p);
    }
}
