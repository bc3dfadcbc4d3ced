using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.DTO.Request
{
    /// <summary>
    /// Filters rows by a test made once per key: rows with the same key are kept or dropped
    /// together, in their original order.
    /// </summary>
    public class FilterDomain<T>
    {
        private readonly IEnumerable<T> _data;
        private readonly Func<T, string> _keySelector;
        private readonly Func<T, bool> _keep;

        /// <param name="data">the rows</param>
        /// <param name="keySelector">the key of a row</param>
        /// <param name="keep">the test; it is asked for the first row of each key</param>
        public FilterDomain(IEnumerable<T> data, Func<T, string> keySelector, Func<T, bool> keep)
        {
            _data = data ?? Enumerable.Empty<T>();
            _keySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
            _keep = keep ?? throw new ArgumentNullException(nameof(keep));
        }

        public List<T> GetFilterResult()
        {
            var decided = new Dictionary<string, bool>();
            var result = new List<T>();
            foreach (var row in _data)
            {
                var key = _keySelector(row) ?? string.Empty;
                if (!decided.TryGetValue(key, out var keep))
                {
                    keep = _keep(row);
                    decided[key] = keep;
                }
                if (keep) result.Add(row);
            }
            return result;
        }
    }
}
