/*
 * Hands out ServiceLogger instances from one process-wide cache keyed by name.
 */
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.DTO.Api.JalvaviaFdc
{
    /// <summary>Named loggers (one per name), writing to the framework log.</summary>
    public class QuantumLogger
    {
        public static QuantumLogger Instance { get; } = new QuantumLogger();

        private readonly ConcurrentDictionary<string, ServiceLogger> loggers = new ConcurrentDictionary<string, ServiceLogger>();

        public ServiceLogger GetLogger(string name)
        {
            // A null name maps to the empty-string key because dictionary keys cannot be null.
            // Racing callers still all receive the one stored logger.
            return loggers.GetOrAdd(name ?? string.Empty, n => new ServiceLogger(n));
        }
    }
}
