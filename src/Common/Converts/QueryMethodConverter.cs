/*
 * Reads QueryMethod enum values from JSON given as a name or a number, ignoring case, and writes
 * them back as text.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;

namespace SCM.WMS7.Service.Common.Converts
{
    public class QueryMethodConverter : JsonConverter
    {
        static Type _Type = typeof(QueryMethod);

        public override bool CanConvert(Type objectType)
        {
            return objectType == _Type;
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            QueryMethod result = default(QueryMethod);
            // A null token, or a string or number that does not parse, gives default(QueryMethod)
            // instead of an error; any other token type, such as a boolean, throws
            // FormatException.
            if (reader.TokenType != JsonToken.Null)
            {
                switch (reader.TokenType)
                {
                    case JsonToken.Integer:
                    case JsonToken.String:
                        // Enum.TryParse also accepts numeric text, so 3 or "3" parse even when no
                        // member has that value.
                        if (Enum.TryParse(typeof(QueryMethod), $"{reader.Value}", true, out object temp))
                        {
                            result = (QueryMethod)temp;
                        }
                        break;
                    default:
                        throw new FormatException($"{reader.Value},值只能为Integer/String");
                }
            }
            return result;
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) { writer.WriteNull(); return; }
            // Writes the member name, or the number when the value has no named member.
            writer.WriteValue($"{value}");
        }
    }
}
