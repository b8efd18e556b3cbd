/*
 * Holds two process-wide flags, connection status and signal simulation, as ints so that any
 * thread can read and write them atomically through Interlocked. Set is the only way to change
 * them.
 */
using System.Threading;

namespace PlcDeviceUserControl
{
    public static class MelsecDriverSharedState
    {
        private static int _isConnected;
        private static int _isSignalSimulationEnabled;

        public static bool IsConnected
        {
            // CompareExchange with 0 and 0 never changes the value; here it serves as an atomic,
            // fenced read.
            get { return Interlocked.CompareExchange(ref _isConnected, 0, 0) != 0; }
        }

        public static bool IsSignalSimulationEnabled
        {
            get { return Interlocked.CompareExchange(ref _isSignalSimulationEnabled, 0, 0) != 0; }
        }

        /// <summary>
        /// The two flags are written one after the other, not as a pair, so a reader may briefly
        /// see the new connection flag together with the old simulation flag.
        /// </summary>
        public static void Set(bool isConnected, bool isSignalSimulationEnabled)
        {
            Interlocked.Exchange(ref _isConnected, isConnected ? 1 : 0);
            Interlocked.Exchange(ref _isSignalSimulationEnabled, isSignalSimulationEnabled ? 1 : 0);
        }
    }
}
