using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.DTO
{
    /// <summary>
    /// Copies values between entities and DTOs by property name: Extend merges one object into
    /// another (optionally renaming through prefixes and limiting the fields), Map builds new
    /// objects, BuilderDTO builds one DTO from several entities, ClearNew resets fields.
    /// </summary>
    public static class AutoMapper
    {
        /// <summary>
        /// Copies the properties of <paramref name="extend"/> onto <paramref name="source"/> and returns it.
        /// A property of extend named sourcePrefix + X (sourcePrefix is stripped when present) is written to the
        /// property prefix + X of source. Null values are skipped unless isNullSet; fields, when given,
        /// limit the copy to those extend property names. Virtual (navigation) properties are not written.
        /// </summary>
        public static TSource Extend<TSource, TExtend>(this TSource source, TExtend extend, string prefix = null, bool isNullSet = false, string sourcePrefix = null, params string[] fields)
        {
            Copy(source, extend, prefix, isNullSet, sourcePrefix, fields, null);
            return source;
        }

        /// <summary>
        /// As <see cref="Extend{TSource, TExtend}(TSource, TExtend, string, bool, string, string[])"/> limited to the
        /// includeFields (a list of property names). The parameter is a plain IEnumerable so that a null third
        /// argument still binds to the prefix overload (string is the more specific type).
        /// </summary>
        public static TSource Extend<TSource, TExtend>(this TSource source, TExtend extend, IEnumerable includeFields, string prefix = null, bool isNullSet = false)
        {
            Copy(source, extend, prefix, isNullSet, null, includeFields?.OfType<string>().ToArray(), null);
            return source;
        }

        /// <summary>
        /// Copies the properties of <paramref name="extend"/> onto the same-named properties of
        /// <paramref name="source"/> except the <paramref name="excludeProperties"/>; with
        /// <paramref name="isExplicitMap"/> null values are written too (every value is mapped), otherwise skipped.
        /// </summary>
        public static TSource Extend<TSource, TExtend>(this TSource source, TExtend extend, bool isExplicitMap, string[] excludeProperties)
        {
            Copy(source, extend, null, isExplicitMap, null, null, excludeProperties);
            return source;
        }

        /// <summary>
        /// As Extend, but a text property keeps its current text: a non-empty value of extend is appended to it
        /// after <paramref name="delimiter"/> (set as it is when the target is empty). Other properties are copied as
        /// Extend copies them. fields, when given, limit the copy to those extend property names.
        /// </summary>
        public static TSource AppendExtend<TSource, TExtend>(this TSource source, TExtend extend, string prefix, bool isNullSet, string[] fields, string delimiter)
        {
            if (source == null || extend == null)
            {
                return source;
            }
            var texts = new Dictionary<string, string>();
            foreach (var t in source.GetType().GetPropertyInfosFromCache().Where(p => p.PropertyType == typeof(string) && p.CanRead && p.GetIndexParameters().Length == 0))
            {
                texts[t.Name] = (string)t.GetValue(source);
            }
            Copy(source, extend, prefix, isNullSet, null, fields, null);
            foreach (var t in source.GetType().GetPropertyInfosFromCache().Where(p => p.PropertyType == typeof(string) && p.CanWrite && texts.ContainsKey(p.Name)))
            {
                var before = texts[t.Name];
                var now = (string)t.GetValue(source);
                if (!string.IsNullOrEmpty(before) && !string.IsNullOrEmpty(now) && now != before)
                {
                    t.SetValue(source, before + delimiter + now);
                }
            }
            return source;
        }

        /// <summary>
        /// Copies each property of <paramref name="extend"/> named fromPrefix + X onto the property toPrefix + X
        /// of <paramref name="source"/> (every property when fromPrefix is empty); null values are skipped.
        /// </summary>
        public static TSource ExtendPrefixToOtherPrefix<TSource, TExtend>(this TSource source, TExtend extend, string fromPrefix, string toPrefix)
        {
            if (source == null || extend == null)
            {
                return source;
            }
            string[] only = null;
            if (!string.IsNullOrEmpty(fromPrefix))
            {
                only = extend.GetType().GetPropertyInfosFromCache().Select(p => p.Name).Where(n => n.StartsWith(fromPrefix, StringComparison.Ordinal)).ToArray();
                if (only.Length == 0)
                {
                    return source;
                }
            }
            Copy(source, extend, toPrefix, false, fromPrefix, only, null);
            return source;
        }

        /// <summary>As ExtendPrefixToOtherPrefix(extend, fromPrefix, toPrefix) for each pair fromPrefix => toPrefix.</summary>
        public static TSource ExtendPrefixToOtherPrefix<TSource, TExtend>(this TSource source, TExtend extend, IDictionary<string, string> prefixes)
        {
            foreach (var pair in prefixes ?? new Dictionary<string, string>())
            {
                ExtendPrefixToOtherPrefix(source, extend, pair.Key, pair.Value);
            }
            return source;
        }

        /// <summary>
        /// Copies the properties that <paramref name="extendType"/> declares from
        /// <paramref name="extend"/> onto the same-named properties that <paramref name="sourceType"/>
        /// declares on <paramref name="source"/> (nulls skipped), except the <paramref name="ignores"/>.
        /// </summary>
        public static TSource Extend<TSource, TExtend>(this TSource source, TExtend extend, Type sourceType, Type extendType, params string[] ignores)
        {
            if (source == null || extend == null || sourceType == null || extendType == null)
            {
                return source;
            }
            var targetNames = new HashSet<string>(sourceType.GetPropertyInfosFromCache().Select(p => p.Name));
            var only = extendType.GetPropertyInfosFromCache().Select(p => p.Name).Where(targetNames.Contains).ToArray();
            if (only.Length > 0)
            {
                Copy(source, extend, null, false, null, only, ignores);
            }
            return source;
        }

        /// <summary>
        /// Sets each named property of <paramref name="model"/> to null (its default for a non-nullable value type)
        /// and returns the model; names the model does not have are skipped.
        /// </summary>
        public static T Clear<T>(this T model, IEnumerable<string> fields)
        {
            if (model == null || fields == null)
            {
                return model;
            }
            var type = model.GetType();
            foreach (var name in fields)
            {
                var p = type.GetPropertyInfoFromCache(name);
                if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
                {
                    p.SetValue(model, p.PropertyType.IsValueType && Nullable.GetUnderlyingType(p.PropertyType) == null ? Activator.CreateInstance(p.PropertyType) : null);
                }
            }
            return model;
        }

        /// <summary>
        /// Copies every property of <paramref name="extend"/> onto the same-named property of
        /// <paramref name="source"/>, null values included, except the excluded names.
        /// </summary>
        public static TSource ExtendEX<TSource, TExtend>(this TSource source, TExtend extend, params string[] excludeFields)
        {
            Copy(source, extend, null, true, null, null, excludeFields);
            return source;
        }

        /// <summary>
        /// Copies the same-named properties of <paramref name="extend"/> onto <paramref name="source"/>
        /// without a mapping configuration. Properties marked [JsonIgnore] on extend are left out when
        /// jsonIgnore; null values are copied only when esepcialProps.
        /// </summary>
        public static TSource NonMap<TSource, TExtend>(this TSource source, TExtend extend, bool jsonIgnore = true, bool esepcialProps = false)
        {
            if (source == null || extend == null)
            {
                return source;
            }
            string[] except = null;
            if (jsonIgnore)
            {
                except = extend.GetType().GetPropertyInfosFromCache()
                    .Where(p => p.GetCustomAttributes(true).Any(a => a.GetType().Name == "JsonIgnoreAttribute"))
                    .Select(p => p.Name).ToArray();
            }
            Copy(source, extend, null, esepcialProps, null, null, except);
            return source;
        }

        /// <summary>Sets the named properties of <paramref name="source"/> to their default value and returns it.</summary>
        public static T ClearNew<T>(this T source, IEnumerable<string> fields)
        {
            if (source == null || fields == null)
            {
                return source;
            }
            var type = source.GetType();
            foreach (var name in fields.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim()))
            {
                var prop = type.GetPropertyInfoFromCache(name);
                if (prop == null || !prop.CanWrite)
                {
                    continue;
                }
                prop.SetValue(source, prop.PropertyType.IsValueType && Nullable.GetUnderlyingType(prop.PropertyType) == null
                    ? Activator.CreateInstance(prop.PropertyType) : null);
            }
            return source;
        }

        /// <summary>Builds a new <typeparamref name="T"/> from the given objects, each copied over the ones before it (nulls skipped).</summary>
        public static T BuilderDTO<T>(params object[] sources) where T : new()
        {
            var result = new T();
            if (sources == null)
            {
                return result;
            }
            foreach (var item in sources.Where(s => s != null))
            {
                Copy(result, item, null, false, null, null, null);
            }
            return result;
        }

        /// <summary>
        /// Maps one object (or one list onto a list type) onto a new <typeparamref name="TDestination"/>;
        /// null for a null source. The destination is new, so null values leave it as created either way.
        /// </summary>
        public static TDestination Map<TSource, TDestination>(TSource source, bool isNullSet = false)
        {
            return AutoMapperTool.Map<TSource, TDestination>(source);
        }

        /// <summary>Maps every item onto a new <typeparamref name="TDestination"/>; an empty list for a null source.</summary>
        public static List<TDestination> Map<TSource, TDestination>(IEnumerable<TSource> source, bool isNullSet = false) where TDestination : new()
        {
            if (source == null)
            {
                return new List<TDestination>();
            }
            return source.Select(s =>
            {
                var d = new TDestination();
                Copy(d, s, null, isNullSet, null, null, null);
                return d;
            }).ToList();
        }

        /// <summary>
        /// Maps every item onto a new <typeparamref name="TDestination"/>, a property X of the source
        /// going to the destination property named as X rewritten from the <paramref name="from"/>
        /// naming to the <paramref name="to"/> naming (see <see cref="MapName"/>).
        /// </summary>
        /// <summary>As the list form below, for one object (a new TDestination; default when source is null).</summary>
        public static TDestination Map<TSource, TDestination>(TSource source, NamedMethod from, NamedMethod to) where TDestination : new()
        {
            return source == null ? default(TDestination) : Map<TSource, TDestination>(new[] { source }, from, to)[0];
        }

        public static List<TDestination> Map<TSource, TDestination>(IEnumerable<TSource> source, NamedMethod from, NamedMethod to) where TDestination : new()
        {
            if (source == null)
            {
                return new List<TDestination>();
            }
            var pairs = typeof(TSource).GetPropertyInfosFromCache()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => (from: p, to: typeof(TDestination).GetPropertyInfoFromCache(MapName(p.Name, from, to))))
                .Where(p => p.to != null && p.to.CanWrite)
                .ToList();
            var result = new List<TDestination>();
            foreach (var item in source)
            {
                var d = new TDestination();
                if (item != null)
                {
                    foreach (var (f, t) in pairs)
                    {
                        var value = f.GetValue(item);
                        if (value != null && TryConvert(value, t.PropertyType, out var converted))
                        {
                            t.SetValue(d, converted);
                        }
                    }
                }
                result.Add(d);
            }
            return result;
        }

        /// <summary>
        /// Rewrites a property name from one naming to another: the snake namings (Underscore, Snake,
        /// 蛇形, Captain2: SHIPPING_ORDER_ID) and the Pascal namings (PascalCase, Pascal, 驼峰, Title,
        /// Captain1: ShippingOrderId); From names the entity's snake naming, To the DTO's Pascal naming.
        /// Any other pair leaves the name as it is.
        /// </summary>
        public static string MapName(string name, NamedMethod from, NamedMethod to)
        {
            if (string.IsNullOrEmpty(name) || IsSnake(from) == IsSnake(to) && IsPascal(from) == IsPascal(to))
            {
                return name;
            }
            if (IsSnake(from) && IsPascal(to))
            {
                return string.Concat(name.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant()));
            }
            if (IsPascal(from) && IsSnake(to))
            {
                var chars = new List<char>();
                for (int i = 0; i < name.Length; i++)
                {
                    if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                    {
                        chars.Add('_');
                    }
                    chars.Add(char.ToUpperInvariant(name[i]));
                }
                return new string(chars.ToArray());
            }
            return name;
        }

        private static bool IsSnake(NamedMethod m) => m == NamedMethod.From || m == NamedMethod.ToSlave || m == NamedMethod.Underscore || m == NamedMethod.Snake || m == NamedMethod.蛇形 || m == NamedMethod.Captain2;

        private static bool IsPascal(NamedMethod m) => m == NamedMethod.To || m == NamedMethod.ToMaster || m == NamedMethod.PascalCase || m == NamedMethod.Pascal || m == NamedMethod.驼峰 || m == NamedMethod.Title || m == NamedMethod.Captain1;

        private static void Copy(object target, object extend, string prefix, bool isNullSet, string ePrefix, string[] only, string[] except)
        {
            if (target == null || extend == null)
            {
                return;
            }
            var targetType = target.GetType();
            var onlySet = only != null && only.Length > 0 ? new HashSet<string>(only, StringComparer.OrdinalIgnoreCase) : null;
            var exceptSet = except != null && except.Length > 0 ? new HashSet<string>(except, StringComparer.OrdinalIgnoreCase) : null;
            foreach (var s in extend.GetType().GetPropertyInfosFromCache())
            {
                if (!s.CanRead || s.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                if (onlySet != null && !onlySet.Contains(s.Name) || exceptSet != null && exceptSet.Contains(s.Name))
                {
                    continue;
                }
                var name = s.Name;
                if (!string.IsNullOrEmpty(ePrefix) && name.StartsWith(ePrefix, StringComparison.Ordinal))
                {
                    name = name.Substring(ePrefix.Length);
                }
                var t = targetType.GetPropertyInfoFromCache((prefix ?? string.Empty) + name);
                if (t == null || !t.CanWrite || t.GetSetMethod() == null || t.GetAccessors().Any(a => a.IsVirtual && !a.IsFinal))
                {
                    continue;
                }
                var value = s.GetValue(extend);
                if (value == null)
                {
                    if (isNullSet && (!t.PropertyType.IsValueType || Nullable.GetUnderlyingType(t.PropertyType) != null))
                    {
                        t.SetValue(target, null);
                    }
                    continue;
                }
                if (TryConvert(value, t.PropertyType, out var converted))
                {
                    t.SetValue(target, converted);
                }
            }
        }

        private static bool TryConvert(object value, Type type, out object result)
        {
            result = null;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }
            try
            {
                if (t.IsEnum)
                {
                    result = value is string es ? System.Enum.Parse(t, es, true) : System.Enum.ToObject(t, value);
                    return true;
                }
                if (value is string str)
                {
                    if (string.IsNullOrWhiteSpace(str))
                    {
                        // An empty text becomes null for a nullable target and is not written to a non-nullable one.
                        return !t.IsValueType || t != type;
                    }
                    if (t == typeof(DateTime))
                    {
                        result = DateTime.Parse(str, CultureInfo.InvariantCulture);
                        return true;
                    }
                }
                if (t == typeof(string))
                {
                    result = value is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, CultureInfo.InvariantCulture);
                    return true;
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
                {
                    result = Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (FormatException)
            {
            }
            catch (InvalidCastException)
            {
            }
            catch (OverflowException)
            {
            }
            catch (ArgumentException)
            {
            }
            return false;
        }

        /// <summary>The service layer's mapper, reached from the DTO side (SCM.WMS7.DTO.AutoMapper.WmsAutoMapper.Mapper).</summary>
        public class WmsAutoMapper : global::SCM.WMS7.Service.WmsAutoMapper
        {
        }
    }
}
