// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;

    /// <summary>
    /// Copies an object onto another type by property name (case-insensitive), converting values
    /// between column types (decimal and int, nullable and not, enum and number, text and value).
    /// Collections map element by element. Properties that have no counterpart, or whose value
    /// cannot be read as the target type, are left as they are.
    /// </summary>
    public static class AutoMapperTool
    {
        private static readonly ConcurrentDictionary<(Type, Type), (PropertyInfo from, PropertyInfo to)[]> Plans =
            new ConcurrentDictionary<(Type, Type), (PropertyInfo, PropertyInfo)[]>();

        /// <summary>A copy of source (a new object of its type with the same property values).</summary>
        public static T Map<T>(T source)
        {
            if (source == null) return default(T);
            return (T)MapObject(source, source.GetType(), null, 0);
        }

        public static TDestination Map<TSource, TDestination>(TSource source)
        {
            if (source == null) return default(TDestination);
            return (TDestination)MapObject(source, typeof(TDestination), null, 0);
        }

        /// <summary>Copies source onto destination and returns destination.</summary>
        public static TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            if (source == null) return destination;
            if (destination == null) return Map<TSource, TDestination>(source);
            return (TDestination)MapObject(source, destination.GetType(), destination, 0);
        }

        /// <summary>
        /// Copies source onto destination, leaving the named properties of destination as they
        /// are (none when ignoreProperties is null), and returns destination.
        /// </summary>
        public static TDestination Map<TSource, TDestination>(TSource source, TDestination destination, IEnumerable<string> ignoreProperties)
        {
            var ignore = ignoreProperties == null ? null : new HashSet<string>(ignoreProperties, StringComparer.OrdinalIgnoreCase);
            if (ignore == null || ignore.Count == 0 || destination == null || source == null)
            {
                return Map(source, destination);
            }
            // The ignored values are kept aside and put back after the copy.
            var props = destination.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => ignore.Contains(p.Name) && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .ToList();
            var kept = props.Select(p => p.GetValue(destination)).ToList();
            var result = Map(source, destination);
            for (int i = 0; i < props.Count; i++)
            {
                props[i].SetValue(result, kept[i]);
            }
            return result;
        }

        /// <summary>
        /// Copies source onto destination (a new <paramref name="destinationType"/> when destination is null)
        /// and returns it; null for a null source.
        /// </summary>
        public static object MapToType(object source, Type destinationType, object destination = null)
        {
            if (source == null) return destination;
            return MapObject(source, destination?.GetType() ?? destinationType, destination, 0);
        }

        private const int MaxDepth = 8;

        private static object MapObject(object source, Type targetType, object target, int depth)
        {
            var sourceType = source.GetType();
            if (targetType.IsAssignableFrom(sourceType) && IsSimple(sourceType) && target == null)
            {
                return source;
            }
            var targetElement = ElementType(targetType);
            if (targetElement != null && source is IEnumerable items && !(source is string))
            {
                IList list;
                if (target is IList existing && !existing.IsFixedSize)
                {
                    list = existing;
                    list.Clear();
                }
                else
                {
                    list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(targetElement));
                }
                foreach (var item in items)
                {
                    list.Add(item == null ? null : MapValue(item, targetElement, depth + 1));
                }
                if (targetType.IsArray)
                {
                    var array = Array.CreateInstance(targetElement, list.Count);
                    list.CopyTo(array, 0);
                    return array;
                }
                return list;
            }
            if (target == null)
            {
                target = Activator.CreateInstance(targetType);
            }
            foreach (var (from, to) in Plan(sourceType, target.GetType()))
            {
                var value = from.GetValue(source);
                if (value == null)
                {
                    if (!to.PropertyType.IsValueType || Nullable.GetUnderlyingType(to.PropertyType) != null)
                    {
                        to.SetValue(target, null);
                    }
                    continue;
                }
                object converted;
                if (to.PropertyType.IsInstanceOfType(value) && IsSimple(value.GetType()))
                {
                    converted = value;
                }
                else if (IsSimple(to.PropertyType) || IsSimple(value.GetType()))
                {
                    if (!QueryableSearcher.TryConvert(value, to.PropertyType, out converted)) continue;
                }
                else if (to.PropertyType.IsInstanceOfType(value))
                {
                    converted = value;
                }
                else if (depth < MaxDepth && !to.PropertyType.IsAbstract && !to.PropertyType.IsInterface || ElementType(to.PropertyType) != null)
                {
                    // Nested objects of another type are mapped too, down to a few levels (object
                    // graphs of entities can point back at their parents).
                    if (depth >= MaxDepth) continue;
                    converted = MapObject(value, to.PropertyType, null, depth + 1);
                }
                else
                {
                    continue;
                }
                to.SetValue(target, converted);
            }
            return target;
        }

        private static object MapValue(object value, Type targetType, int depth)
        {
            if (IsSimple(targetType) || IsSimple(value.GetType()))
            {
                return QueryableSearcher.TryConvert(value, targetType, out var v) ? v : null;
            }
            return MapObject(value, targetType, null, depth);
        }

        private static (PropertyInfo, PropertyInfo)[] Plan(Type sourceType, Type targetType)
        {
            return Plans.GetOrAdd((sourceType, targetType), key =>
            {
                var targets = key.Item2.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
                    .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                return key.Item1.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && targets.ContainsKey(p.Name))
                    .Select(p => (p, targets[p.Name]))
                    .ToArray();
            });
        }

        private static Type ElementType(Type type)
        {
            if (type == typeof(string)) return null;
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType)
            {
                var def = type.GetGenericTypeDefinition();
                if (def == typeof(List<>) || def == typeof(IList<>) || def == typeof(IEnumerable<>)
                    || def == typeof(ICollection<>) || def == typeof(IReadOnlyList<>) || def == typeof(IReadOnlyCollection<>))
                {
                    return type.GetGenericArguments()[0];
                }
            }
            return null;
        }

        private static bool IsSimple(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(byte[]);
        }
    }
}
