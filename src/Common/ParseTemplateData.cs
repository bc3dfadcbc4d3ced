using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// Fills a request template with registered objects, in the placeholder form the carrier
    /// interfaces use (ThreeCarrierInterfaceAPIProxy.BuildData): "@Name.PROPERTY@" is replaced by
    /// that property of the object registered as Name (names ignore case, properties do not);
    /// strings and values are written as text, other objects as JSON, null and unknown properties
    /// as empty text. "@PROPERTY@" without a dot reads the object given to Parse(data, template).
    /// A section "@foreach Name@ ... @endforeach@" is written once for each item registered with
    /// RegisterForeachParseData(Name, ...), "@Name.PROPERTY@" inside it reading the current item;
    /// the repetitions are joined with commas. An object name that was never registered throws.
    /// </summary>
    public class ParseTemplateData
    {
        private const string Flag = "@";
        private const string ForeachStart = "foreach ";
        private const string ForeachEnd = "endforeach";

        private readonly Dictionary<string, Lazy<object>> parseData = new Dictionary<string, Lazy<object>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IEnumerable> foreachData = new Dictionary<string, IEnumerable>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Registers (or replaces) the object read by "@name.PROPERTY@".</summary>
        public void RegisterParseData(string name, Lazy<object> data)
        {
            parseData[name] = data;
        }

        /// <summary>Registers (or replaces) the items a "@foreach name@" section repeats over.</summary>
        public void RegisterForeachParseData(string name, IEnumerable items)
        {
            foreachData[name] = items;
        }

        /// <summary>Registers every object of <paramref name="objs"/> (see RegisterParseData).</summary>
        public void SetReplaceObjs(Dictionary<string, Lazy<object>> objs)
        {
            if (objs == null)
            {
                return;
            }
            foreach (var item in objs)
            {
                RegisterParseData(item.Key, item.Value);
            }
        }

        /// <summary>Forgets every registered object and collection.</summary>
        public void Reset()
        {
            parseData.Clear();
            foreachData.Clear();
        }

        public string Parse(string template)
        {
            return Parse(null, template);
        }

        /// <summary>Fills <paramref name="template"/>; placeholders without a dot read <paramref name="data"/>.</summary>
        public string Parse(object data, string template)
        {
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }
            return Fill(template, data, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        private string Fill(string template, object data, Dictionary<string, object> current)
        {
            var builder = new StringBuilder();
            var index = 0;
            while (index < template.Length)
            {
                var start = template.IndexOf(Flag, index, StringComparison.Ordinal);
                var end = start < 0 ? -1 : template.IndexOf(Flag, start + 1, StringComparison.Ordinal);
                if (end < 0)
                {
                    // No (complete) placeholder is left: the rest is copied as it stands.
                    builder.Append(template.Substring(index));
                    break;
                }
                builder.Append(template, index, start - index);
                var placeholder = template.Substring(start + 1, end - start - 1);
                index = end + 1;
                if (placeholder.StartsWith(ForeachStart, StringComparison.OrdinalIgnoreCase))
                {
                    var name = placeholder.Substring(ForeachStart.Length).Trim();
                    var close = template.IndexOf(Flag + ForeachEnd + Flag, index, StringComparison.OrdinalIgnoreCase);
                    if (close < 0)
                    {
                        throw new ArgumentException($"@{placeholder}@ has no @{ForeachEnd}@");
                    }
                    var body = template.Substring(index, close - index);
                    index = close + ForeachEnd.Length + 2;
                    if (!foreachData.TryGetValue(name, out var items))
                    {
                        throw new ArgumentException($"@{name}@配置错误");
                    }
                    var parts = new List<string>();
                    foreach (var item in items ?? Enumerable.Empty<object>())
                    {
                        var scope = new Dictionary<string, object>(current, StringComparer.OrdinalIgnoreCase) { [name] = item };
                        parts.Add(Fill(body, data, scope));
                    }
                    builder.Append(string.Join(",", parts));
                    continue;
                }
                builder.Append(Value(placeholder, data, current));
            }
            return builder.ToString();
        }

        private string Value(string placeholder, object data, Dictionary<string, object> current)
        {
            var dot = placeholder.IndexOf('.');
            object obj;
            string propName;
            if (dot < 0)
            {
                obj = data;
                propName = placeholder;
            }
            else
            {
                var name = placeholder.Substring(0, dot);
                propName = placeholder.Substring(dot + 1);
                if (current.TryGetValue(name, out var item))
                {
                    obj = item;
                }
                else if (parseData.TryGetValue(name, out var lazy))
                {
                    obj = lazy?.Value;
                }
                else
                {
                    throw new ArgumentException($"@{name}@配置错误");
                }
            }
            if (obj == null || string.IsNullOrEmpty(propName))
            {
                return string.Empty;
            }
            var prop = obj.GetType().GetProperty(propName);
            if (prop == null)
            {
                return string.Empty;
            }
            var value = prop.GetValue(obj);
            if (value != null && prop.PropertyType != typeof(string) && prop.PropertyType.IsClass)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(value);
            }
            return System.Convert.ToString(value);
        }
    }
}
