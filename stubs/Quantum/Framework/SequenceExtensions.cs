// Stand-in for the maker's framework (Quantum.Framework), which can't be had: helpers on sequences that the
// application calls as extension methods (RemoveNull, ForEach, IsNotEmpty, IsNullOrEmpty, JoinStrings / Join, ToSplit, ToJoinString, ToDictionS, ToArrayDynamic, ToListDynamic).
namespace Quantum.Framework
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;

    public static class SequenceExtensions
    {
        /// <summary>The items that are not null (nor, for text, empty or blank).</summary>
        /// <summary>A new list of the elements of source that are not null (an empty list for null).</summary>
        public static List<T> RemoveNull<T>(this List<T> source)
        {
            return source == null ? new List<T>() : source.Where(n => n != null).ToList();
        }

        public static IEnumerable<T> RemoveNull<T>(this IEnumerable<T> source)
        {
            if (source == null)
                return Enumerable.Empty<T>();
            return source.Where(x => x != null && !(x is string s && string.IsNullOrWhiteSpace(s)));
        }

        /// <summary>The texts that are neither null nor empty, filtered by the database.</summary>
        public static IQueryable<string> RemoveNull(this IQueryable<string> source)
        {
            return source.Where(x => x != null && x != "");
        }

        /// <summary>Runs the action on each item (nothing for a null sequence).</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null)
                return;
            foreach (var item in source.ToList())
                action(item);
        }

        /// <summary>Whether the sequence holds at least one item (false for null).</summary>
        public static bool IsNotEmpty<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        /// <summary>Whether the sequence is null or holds no item.</summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        /// <summary>The texts joined with the separator ("" for a null sequence).</summary>
        public static string JoinStrings(this IEnumerable<string> source, string separator)
        {
            return source == null ? string.Empty : string.Join(separator, source);
        }

        /// <summary>The texts joined with the separator ("" for a null sequence).</summary>
        public static string Join(this IEnumerable<string> source, string separator)
        {
            return JoinStrings(source, separator);
        }

        /// <summary>The items of an untyped sequence (a list, a query) as an object array.</summary>
        public static object[] ToArrayDynamic(this global::System.Collections.IEnumerable source)
        {
            return source == null ? new object[0] : source.Cast<object>().ToArray();
        }

        /// <summary>The items of an untyped sequence (an array, a list) as a list of objects.</summary>
        public static List<object> ToListDynamic(this global::System.Collections.IEnumerable source)
        {
            return source == null ? new List<object>() : source.Cast<object>().ToList();
        }

        /// <summary>A dictionary of the source by key; a key that repeats keeps its first value (no exception).</summary>
        public static Dictionary<TKey, TValue> ToDictionS<T, TKey, TValue>(this IEnumerable<T> source, Func<T, TKey> key, Func<T, TValue> value)
        {
            var result = new Dictionary<TKey, TValue>();
            if (source == null)
                return result;
            foreach (var item in source)
            {
                var k = key(item);
                if (k != null && !result.ContainsKey(k))
                    result.Add(k, value(item));
            }
            return result;
        }

        /// <summary>The texts joined with the separator character ("" for a null sequence).</summary>
        public static string ToJoinString(this IEnumerable<string> items, char separator)
        {
            return items == null ? string.Empty : string.Join(separator, items);
        }

        /// <summary>The texts joined with the separator ("" for a null sequence).</summary>
        public static string ToSplit(this IEnumerable<string> source, string separator)
        {
            return JoinStrings(source, separator);
        }

        /// <summary>
        /// The items' texts (by <paramref name="selector"/>) joined with the separator; with <paramref name="maxCount"/>
        /// above 0 only that many are joined and <paramref name="more"/> is added when there were more.
        /// </summary>
        public static string ToSplit<T>(this IEnumerable<T> source, Func<T, string> selector, string separator, int maxCount = 0, string more = null)
        {
            if (source == null)
                return string.Empty;
            var texts = source.Select(selector).ToList();
            if (maxCount > 0 && texts.Count > maxCount)
                return string.Join(separator, texts.Take(maxCount)) + more;
            return string.Join(separator, texts);
        }
    }
}
