// Stand-in for the maker's framework (Quantum.Framework), which can't be had: converts a DTO's coded
// properties (marked [ConvertValue]) between stored codes and display texts, in place. It lives in the
// namespace that every calling file imports (some of them import no other Quantum namespace).
namespace Quantum.Framework
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.Reflection;
    using global::Quantum.FrameWorkCore.WebUI.AttributeTool;

    public static class ConvertValueExtensions
    {
        /// <summary>
        /// With <paramref name="toText"/> (the default) each [ConvertValue] string property's code becomes its
        /// display text, and decimal properties are rounded to <paramref name="decimals"/> places when given;
        /// without it each such property's display text (as typed in an import) becomes its code. Values that
        /// the converter does not know are kept. Returns the same object.
        /// </summary>
        public static T ToConvertValue<T>(this T model, bool toText = true, int? decimals = null)
        {
            ConvertInPlace(model, toText, decimals);
            return model;
        }

        /// <summary>The same on a model held as object (a row of an import), given back as T.</summary>
        public static T ToConvertValue<T>(this object model, bool toText = true, int? decimals = null)
        {
            ConvertInPlace(model, toText, decimals);
            return (T)model;
        }

        private static void ConvertInPlace(object model, bool toText, int? decimals)
        {
            if (model == null)
                return;
            foreach (var prop in ReflectionTool.GetPropertyInfosFromCache(model.GetType()))
            {
                if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0)
                    continue;
                if (prop.PropertyType == typeof(string))
                {
                    var attr = prop.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
                    if (attr == null)
                        continue;
                    var value = (string)prop.GetValue(model);
                    if (string.IsNullOrEmpty(value))
                        continue;
                    var map = attr.GetKeyNameDictionary();
                    if (map == null || map.Count == 0)
                        continue;
                    if (toText)
                    {
                        if (map.TryGetValue(value, out var text))
                            prop.SetValue(model, text);
                    }
                    else if (!map.ContainsKey(value))
                    {
                        var code = map.FirstOrDefault(p => string.Equals(p.Value, value, StringComparison.Ordinal)).Key;
                        if (code != null)
                            prop.SetValue(model, code);
                    }
                }
                else if (toText && decimals.HasValue && (prop.PropertyType == typeof(decimal) || prop.PropertyType == typeof(decimal?)))
                {
                    var value = prop.GetValue(model);
                    if (value is decimal d)
                        prop.SetValue(model, Math.Round(d, Math.Max(0, Math.Min(28, decimals.Value)), MidpointRounding.AwayFromZero));
                }
            }
        }
    }
}
