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

    public class QuantumLockManager : IDisposable
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, Holder> held = new Dictionary<string, Holder>(StringComparer.Ordinal);

        private readonly HashSet<string> mine = new HashSet<string>(StringComparer.Ordinal);
        private bool disposed;

        private sealed class Holder
        {
            public QuantumLockManager Owner;
            public int Count;
            public DateTime? ExpiresAt;
        }

        /// <summary>
        /// Takes the key, waiting up to <paramref name="waitTimeout"/> (null or zero: no wait) for another
        /// holder to release it. The lock lasts until released. Returns the lock, or null when it could not be had.
        /// </summary>
        public QuantumLock TryGetLockWithRenewal(string key, TimeSpan? waitTimeout)
        {
            return Acquire(key, null, waitTimeout);
        }

        /// <summary>
        /// Takes the key as <see cref="TryGetLockWithRenewal"/> does, but the lock ends by itself after
        /// <paramref name="expiry"/> (null: it lasts until released).
        /// </summary>
        public QuantumLock TryGetLockWithExpiration(string key, TimeSpan? expiry, TimeSpan? waitTimeout)
        {
            return Acquire(key, expiry, waitTimeout);
        }

        /// <summary>Whether another manager holds the key now.</summary>
        public static bool IsLockedByOther(string key, QuantumLockManager manager)
        {
            lock (sync)
            {
                return held.TryGetValue(key, out var h) && !Expired(h) && h.Owner != manager;
            }
        }

        /// <summary>Releases one hold of the key by this manager (the key is free when no hold is left).</summary>
        public void Release(string key)
        {
            lock (sync)
            {
                if (held.TryGetValue(key, out var h) && h.Owner == this)
                {
                    h.Count--;
                    if (h.Count <= 0)
                    {
                        held.Remove(key);
                        mine.Remove(key);
                    }
                    Monitor.PulseAll(sync);
                }
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                foreach (var key in mine)
                {
                    if (held.TryGetValue(key, out var h) && h.Owner == this)
                        held.Remove(key);
                }
                mine.Clear();
                Monitor.PulseAll(sync);
            }
        }

        private QuantumLock Acquire(string key, TimeSpan? expiry, TimeSpan? waitTimeout)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            var wait = waitTimeout.HasValue && waitTimeout.Value > TimeSpan.Zero ? waitTimeout.Value : TimeSpan.Zero;
            var clock = Stopwatch.StartNew();
            lock (sync)
            {
                if (disposed)
                    throw new ObjectDisposedException(nameof(QuantumLockManager));
                while (true)
                {
                    if (!held.TryGetValue(key, out var h) || Expired(h))
                    {
                        if (h != null)
                            h.Owner.mine.Remove(key);
                        held[key] = new Holder { Owner = this, Count = 1, ExpiresAt = expiry.HasValue ? DateTime.UtcNow.Add(expiry.Value) : (DateTime?)null };
                        mine.Add(key);
                        return new QuantumLock(this, key);
                    }
                    if (h.Owner == this)
                    {
                        h.Count++;
                        if (expiry.HasValue)
                            h.ExpiresAt = DateTime.UtcNow.Add(expiry.Value);
                        return new QuantumLock(this, key);
                    }
                    var left = wait - clock.Elapsed;
                    if (left <= TimeSpan.Zero)
                        return null;
                    // Woken by a release; an expiring holder is checked again at its expiry time.
                    if (h.ExpiresAt.HasValue)
                    {
                        var untilExpiry = h.ExpiresAt.Value - DateTime.UtcNow;
                        if (untilExpiry < left)
                            left = untilExpiry < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : untilExpiry;
                    }
                    Monitor.Wait(sync, left);
                }
            }
        }

        private static bool Expired(Holder h)
        {
            return h.ExpiresAt.HasValue && h.ExpiresAt.Value <= DateTime.UtcNow;
        }
    }
}
