// Stand-in for the maker's framework (Quantum.FrameWorkCore.Reflection), which can't be had: reflection
// with the per-type property lists cached (public instance properties, in declaration order).
namespace Quantum.FrameWorkCore.Reflection
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Reflection;

    /// <summary>
    /// A type's property list: usable as PropertyInfo[] and as List&lt;PropertyInfo&gt; (each conversion copies),
    /// and as a read-only list.
    /// </summary>
    public sealed class PropertyInfoSet : IReadOnlyList<PropertyInfo>
    {
        private readonly PropertyInfo[] items;
        private readonly Dictionary<string, PropertyInfo> byName;
        private readonly Dictionary<string, PropertyInfo> byNameIgnoreCase;

        public PropertyInfoSet(PropertyInfo[] items)
        {
            this.items = items ?? new PropertyInfo[0];
            byName = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
            byNameIgnoreCase = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            // A property hidden with `new` appears twice; the most derived one (first listed) wins.
            foreach (var p in this.items)
            {
                if (!byName.ContainsKey(p.Name))
                    byName[p.Name] = p;
                if (!byNameIgnoreCase.ContainsKey(p.Name))
                    byNameIgnoreCase[p.Name] = p;
            }
        }

        public PropertyInfo this[int index] => items[index];

        public int Count => items.Length;

        public int Length => items.Length;

        public PropertyInfo Find(string name)
        {
            if (byName.TryGetValue(name, out var p))
                return p;
            return byNameIgnoreCase.TryGetValue(name, out p) ? p : null;
        }

        public IEnumerator<PropertyInfo> GetEnumerator() => ((IEnumerable<PropertyInfo>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public static implicit operator PropertyInfo[](PropertyInfoSet set) => set?.items.ToArray();

        public static implicit operator List<PropertyInfo>(PropertyInfoSet set) => set?.items.ToList();
    }
}
