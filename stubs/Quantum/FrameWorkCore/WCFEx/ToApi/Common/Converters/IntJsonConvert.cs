// Stand-in for the maker's framework (Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters), which can't be
// had: reads int and int? from numbers or from text ("12", " 12 ", "12.0"); blank text gives null for int?
// and 0 for int.
namespace Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters
{
    using global::System;
    using global::System.Globalization;
    using global::Newtonsoft.Json;

    public class IntJsonConvert : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(int) || objectType == typeof(int?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var nullable = objectType == typeof(int?);
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                case JsonToken.Undefined:
                    if (nullable)
                        return null;
                    throw new JsonSerializationException("Null can't be read as int.");
                case JsonToken.Integer:
                    return Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
                case JsonToken.Float:
                    return Convert.ToInt32(Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture));
                case JsonToken.Boolean:
                    return (bool)reader.Value ? 1 : 0;
                case JsonToken.String:
                    var text = ((string)reader.Value)?.Trim();
                    if (string.IsNullOrEmpty(text))
                        return nullable ? (object)null : 0;
                    if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                        return i;
                    if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                        return Convert.ToInt32(d);
                    throw new JsonSerializationException($"'{text}' is not a whole number.");
                default:
                    throw new JsonSerializationException($"A {reader.TokenType} can't be read as int.");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("IntJsonConvert only reads.");
        }
    }
}
