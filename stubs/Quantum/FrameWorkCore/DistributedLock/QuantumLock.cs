// Stand-in for the maker's framework (Quantum.FrameWorkCore.DistributedLock), which can't be had: named
// locks that exclude concurrent holders of the same key. This build runs one process, so the locks live in
// memory (one table for the process). A manager may hold several keys; taking a key it already holds
// again succeeds (counted); Dispose releases every key the manager still holds.
namespace Quantum.FrameWorkCore.DistributedLock
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Threading;

    /// <summary>One hold of a key; disposing it releases the hold.</summary>
    public sealed class QuantumLock : IDisposable
    {
        private QuantumLockManager manager;

        public QuantumLock(QuantumLockManager manager, string key)
        {
            this.manager = manager;
            Key = key;
        }

        public string Key { get; }

        public void Dispose()
        {
            Interlocked.Exchange(ref manager, null)?.Release(Key);
        }
    }
}
