// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache.Interface), which can't be had: the
// cache that src/ gets from CacheManager.GetCache(): values by key with an optional expiry, atomic counters.
namespace Quantum.FrameWorkCore.Cache.Interface
{
    using global::System;

    public interface ICache
    {
        /// <summary>Stores the value under the key (replacing any), without expiry; whether it was stored.</summary>
        bool Set<T>(string key, T value);

        /// <summary>Stores the value under the key until <paramref name="expiresAt"/>.</summary>
        bool Set<T>(string key, T value, DateTime expiresAt);

        /// <summary>Stores the value under the key for <paramref name="lifetime"/> (null: no expiry).</summary>
        bool Set<T>(string key, T value, TimeSpan? lifetime);

        /// <summary>Stores the value only when the key holds nothing; true when it was stored.</summary>
        bool Add<T>(string key, T value);

        /// <summary>Stores the value until <paramref name="expiresAt"/> only when the key holds nothing; true when it was stored.</summary>
        bool Add<T>(string key, T value, DateTime expiresAt);

        /// <summary>The value under the key as T; default(T) when missing, expired or not a T.</summary>
        T Get<T>(string key);

        /// <summary>As <see cref="Get{T}(string)"/>; with <paramref name="remove"/> the entry is taken out of the cache.</summary>
        T Get<T>(string key, bool remove);

        /// <summary>The fields of the hash under the key (field name to value); empty when missing.</summary>
        global::System.Collections.Generic.Dictionary<string, T> GetHash<T>(string key);

        /// <summary>Sets one field of the hash under the key (the hash is made when missing).</summary>
        void SetHash<T>(string key, string field, T value);

        bool ContainsKey(string key);

        /// <summary>Removes the key; true when it held a value.</summary>
        bool Remove(string key);

        /// <summary>Adds one to the counter under the key (made at 0) and returns the new value; the lifetime (when given) restarts.</summary>
        long Increment(string key, TimeSpan? lifetime);

        /// <summary>Takes one from the counter under the key (made at 0) and returns the new value; the lifetime (when given) restarts.</summary>
        long Decrement(string key, TimeSpan? lifetime);

        /// <summary>The counter under the key; 0 when there is none.</summary>
        long GetAtomicKey(string key);
    }
}
