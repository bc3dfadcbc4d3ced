// Stand-in for the maker's framework (Quantum.FrameWorkCore.UserSession), which can't be had: values kept
// for one request (one async call flow). The dictionary is made on first write and flows to the work the
// request starts.
namespace Quantum.FrameWorkCore.UserSession
{
    using global::System.Collections.Concurrent;
    using global::System.Threading;

    public static class PerRequestData
    {
        private static readonly AsyncLocal<ConcurrentDictionary<string, object>> values =
            new AsyncLocal<ConcurrentDictionary<string, object>>();

        /// <summary>The value stored under the key in this request; null when there is none.</summary>
        public static object GetCallContextValue(string key)
        {
            var map = values.Value;
            if (map == null || key == null)
                return null;
            return map.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>Stores (or with null removes) the value under the key for this request.</summary>
        public static void SetCallContextValue(string key, object value)
        {
            if (key == null)
                return;
            var map = values.Value;
            if (map == null)
            {
                if (value == null)
                    return;
                map = new ConcurrentDictionary<string, object>();
                values.Value = map;
            }
            if (value == null)
                map.TryRemove(key, out _);
            else
                map[key] = value;
        }

        /// <summary>Starts an empty store for a new request.</summary>
        public static void Clear()
        {
            values.Value = new ConcurrentDictionary<string, object>();
        }
    }
}
