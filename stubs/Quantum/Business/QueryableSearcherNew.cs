// Stand-in for the maker's framework (Quantum.Business), which can't be had: declared from its uses in src/.
namespace Quantum.Business
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

    /// <summary>
    /// Filters objects in memory by search conditions (the same rules as the database search:
    /// conditions of one OrGroup are ORed, the groups and the other conditions ANDed). The
    /// objects may be of any type, also dictionaries (ExpandoObject): a field is read as a
    /// property, or as a key. Text compares without regard to case, as the database does.
    /// </summary>
    public class QueryableSearcherNew<T>
    {
        private readonly IEnumerable<T> source;
        private readonly List<ConditionItem> conditions;

        public QueryableSearcherNew(IEnumerable<T> source, IEnumerable<ConditionItem> conditions)
        {
            this.source = source ?? Enumerable.Empty<T>();
            this.conditions = conditions?.Where(c => c != null).ToList() ?? new List<ConditionItem>();
        }

        /// <summary>The objects that meet every condition.</summary>
        public IEnumerable<T> Search()
        {
            return source.Where(Matches);
        }

        private bool Matches(T item)
        {
            if (item == null) return false;
            var groups = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var c in conditions)
            {
                bool ok = MemoryCondition.Test(item, c);
                if (string.IsNullOrEmpty(c.OrGroup))
                {
                    if (!ok) return false;
                }
                else
                {
                    groups[c.OrGroup] = (groups.TryGetValue(c.OrGroup, out var g) && g) || ok;
                }
            }
            return groups.Values.All(v => v);
        }
    }
}
