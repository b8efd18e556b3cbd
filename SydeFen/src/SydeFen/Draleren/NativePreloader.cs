using System;

namespace SydeFen.Draleren
{
    /// <summary>Loads the plot engine ahead of first use (behind the splash).</summary>
    internal static class NativePreloader
    {
        public static bool EnsureLoaded(out string status)
        {
            try
            {
                var probe = new NativePlotOnline();
                probe.GetChannelCount();
                status = probe.GetLoadStatusSummary();
                return true;
            }
            catch (Exception ex)
            {
                status = ex.Message;
                return false;
            }
        }
    }
}
