namespace SydeFen.Draleren
{
    /// <summary>The History tab's plot: its own context on the same native engine as Online.</summary>
    internal sealed class NativePlotHistory : NativePlotOnline
    {
    }
}
