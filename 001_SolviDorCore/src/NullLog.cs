/*
 * Implements ILog by discarding every message; the shared Instance serves code that needs a log.
 */
using SolviDor.Core;

namespace SolviDor.Core {
    /// <summary>Logs nothing.</summary>
    public sealed class NullLog : ILog {

        public static readonly NullLog Instance = new NullLog();

        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message) { }
    }
}
