/*
 * Theme choices that match AppOptions.Theme's "Light" and "Dark" strings. Light is 0.
 */
namespace SydeFen.Library.UI.Theming
{
    public enum ThemeKind
    {
        Light,
        Dark
    }
}
