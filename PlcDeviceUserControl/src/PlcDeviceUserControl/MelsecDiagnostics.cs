/*
 * Carries log messages from the driver code to whatever has subscribed to one static event. Info,
 * Warning and both Error overloads all funnel into Emit. Emit snapshots the event delegate, builds
 * an args object stamped with the local time, and invokes the subscribers with a null sender.
 * Exceptions thrown by subscribers are swallowed, so a failing handler never reaches the code that
 * logged.
 */
using System;

namespace PlcDeviceUserControl
{
    /// <summary>
    /// Lightweight runtime diagnostics payload.
    /// </summary>
    public sealed class MelsecLogEventArgs : EventArgs
    {
        /// <summary>
        /// A null message is stored as an empty string, so subscribers can read Message without a
        /// null check. The timestamp is taken here, at the moment Emit raises the event.
        /// </summary>
        public MelsecLogEventArgs(MelsecLogLevel level, string message, Exception exception = null)
        {
            Level = level;
            Message = message ?? string.Empty;
            Exception = exception;
            Timestamp = DateTimeOffset.Now;
        }

        public DateTimeOffset Timestamp { get; }
        public MelsecLogLevel Level { get; }
        public string Message { get; }
        public Exception Exception { get; }
    }

    /// <summary>
    /// Lightweight diagnostics publisher. The app may subscribe to LogGenerated;
    /// the MC driver DLL publishes through this object.
    /// </summary>
    public static class MelsecDiagnostics
    {
        /// <summary>
        /// This is a static event, so subscribers stay attached for the life of the process unless
        /// they unsubscribe.
        /// </summary>
        public static event EventHandler<MelsecLogEventArgs> LogGenerated;

        public static void Info(string message)
        {
            Emit(MelsecLogLevel.Information, message, null);
        }

        public static void Warning(string message)
        {
            Emit(MelsecLogLevel.Warning, message, null);
        }

        public static void Error(string message)
        {
            Emit(MelsecLogLevel.Error, message, null);
        }

        public static void Error(string message, Exception exception)
        {
            Emit(MelsecLogLevel.Error, message, exception);
        }

        private static void Emit(MelsecLogLevel level, string message, Exception exception)
        {
            // Copying the delegate to a local first means a subscriber that unsubscribes between
            // the null check and the call cannot cause a null invocation.
            var handler = LogGenerated;
            if (handler == null)
                return;

            try
            {
                // If one subscriber throws, the subscribers after it in the invocation list do not
                // receive this message.
                handler(null, new MelsecLogEventArgs(level, message, exception));
            }
            catch
            {
                // Diagnostics must never affect PLC communication.
            }
        }
    }
}
