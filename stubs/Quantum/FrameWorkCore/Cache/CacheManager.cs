// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache), which can't be had: the process-wide
// cache, kept in memory (one store for the process; entries expire at their own time).
namespace Quantum.FrameWorkCore.Cache
{
    using global::System;
    using global::System.Collections.Concurrent;
    using global::Quantum.FrameWorkCore.Cache.Interface;

    public class CacheManager : global::Quantum.Framework.Core.StandardLib.Utility.CacheQuantum, ICache, ICacheProvider
    {
        private static readonly CacheManager instance = new CacheManager();

        private readonly ConcurrentDictionary<string, Entry> entries = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        private sealed class Entry
        {
            public object Value;
            public DateTime? ExpiresAt;
            public bool Expired => ExpiresAt.HasValue && ExpiresAt.Value <= DateTime.Now;
        }

        private sealed class Counter
        {
            public long Value;
        }

        /// <summary>The cache of the process.</summary>
        public static CacheManager GetCache()
        {
            return instance;
        }

        /// <summary>Stores the value (an in-memory write, which cannot fail: true).</summary>
        public bool Set<T>(string key, T value)
        {
            Store(key, value, null);
            return true;
        }

        public bool Set<T>(string key, T value, DateTime expiresAt)
        {
            Store(key, value, expiresAt);
            return true;
        }

        public bool Set<T>(string key, T value, TimeSpan? lifetime)
        {
            Store(key, value, lifetime.HasValue ? DateTime.Now.Add(lifetime.Value) : (DateTime?)null);
            return true;
        }

        public bool Add<T>(string key, T value)
        {
            return TryAdd(key, value, null);
        }

        public bool Add<T>(string key, T value, DateTime expiresAt)
        {
            return TryAdd(key, value, expiresAt);
        }

        public T Get<T>(string key)
        {
            return Get<T>(key, false);
        }

        public T Get<T>(string key, bool remove)
        {
            if (key == null)
                return default(T);
            Entry entry;
            if (remove ? !entries.TryRemove(key, out entry) : !entries.TryGetValue(key, out entry))
                return default(T);
            if (entry.Expired)
            {
                entries.TryRemove(new global::System.Collections.Generic.KeyValuePair<string, Entry>(key, entry));
                return default(T);
            }
            var value = entry.Value is Counter c ? (object)global::System.Threading.Interlocked.Read(ref c.Value) : entry.Value;
            if (value is T t)
                return t;
            if (value != null && typeof(T) == typeof(string))
                return (T)(object)value.ToString();
            return default(T);
        }

        public global::System.Collections.Generic.Dictionary<string, T> GetHash<T>(string key)
        {
            var hash = Get<global::System.Collections.Generic.Dictionary<string, T>>(key);
            if (hash == null)
                return new global::System.Collections.Generic.Dictionary<string, T>();
            lock (hash)
                return new global::System.Collections.Generic.Dictionary<string, T>(hash);
        }

        public void SetHash<T>(string key, string field, T value)
        {
            lock (hashLock)
            {
                var hash = Get<global::System.Collections.Generic.Dictionary<string, T>>(key);
                if (hash == null)
                {
                    hash = new global::System.Collections.Generic.Dictionary<string, T>();
                    Set(key, hash);
                }
                lock (hash)
                    hash[field] = value;
            }
        }

        private readonly object hashLock = new object();

        public bool ContainsKey(string key)
        {
            if (key == null || !entries.TryGetValue(key, out var entry))
                return false;
            if (!entry.Expired)
                return true;
            entries.TryRemove(new global::System.Collections.Generic.KeyValuePair<string, Entry>(key, entry));
            return false;
        }

        public bool Remove(string key)
        {
            return key != null && entries.TryRemove(key, out var entry) && !entry.Expired;
        }

        public long Increment(string key, TimeSpan? lifetime)
        {
            return AddToCounter(key, 1, lifetime);
        }

        public long Decrement(string key, TimeSpan? lifetime)
        {
            return AddToCounter(key, -1, lifetime);
        }

        public long GetAtomicKey(string key)
        {
            return Get<long>(key);
        }

        private void Store(string key, object value, DateTime? expiresAt)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            entries[key] = new Entry { Value = value, ExpiresAt = expiresAt };
        }

        private bool TryAdd(string key, object value, DateTime? expiresAt)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            var fresh = new Entry { Value = value, ExpiresAt = expiresAt };
            while (true)
            {
                if (entries.TryAdd(key, fresh))
                    return true;
                if (entries.TryGetValue(key, out var existing))
                {
                    if (!existing.Expired)
                        return false;
                    if (entries.TryUpdate(key, fresh, existing))
                        return true;
                }
            }
        }

        private long AddToCounter(string key, long delta, TimeSpan? lifetime)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            while (true)
            {
                var existing = entries.GetOrAdd(key, _ => new Entry { Value = new Counter() });
                if (existing.Expired || !(existing.Value is Counter))
                {
                    // An expired entry or a plain value becomes a new counter at 0.
                    var replacement = new Entry { Value = new Counter(), ExpiresAt = null };
                    if (!entries.TryUpdate(key, replacement, existing))
                        continue;
                    existing = replacement;
                }
                var counter = (Counter)existing.Value;
                var result = global::System.Threading.Interlocked.Add(ref counter.Value, delta);
                if (lifetime.HasValue)
                    existing.ExpiresAt = DateTime.Now.Add(lifetime.Value);
                return result;
            }
        }
    }
}
