using System.Diagnostics;

namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>
    /// Logger that writes leveled messages for one named source.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Writes a debug message.
        /// </summary>
        void Debug(string message);

        /// <summary>
        /// Writes an information message.
        /// </summary>
        void Info(string message);

        /// <summary>
        /// Writes a warning message.
        /// </summary>
        void Warning(string message);

        /// <summary>
        /// Writes an error message.
        /// </summary>
        void Error(string message);
    }

    /// <summary>
    /// Hands out loggers. Every line goes to the Trace listeners the host has set up, in the form
    /// "time [LEVEL] source: message".
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Gets a logger for the given type. The name, when given, replaces the type name as the
        /// source of the lines.
        /// </summary>
        public static ILogger GetLogger(Type type, string name = null)
        {
            return new TraceLogger(name ?? type.FullName);
        }

        private sealed class TraceLogger(string source) : ILogger
        {
            public void Debug(string message) => Write("DEBUG", message);

            public void Info(string message) => Write("INFO", message);

            public void Warning(string message) => Write("WARN", message);

            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message)
            {
                Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {source}: {message}");
            }
        }
    }
}
