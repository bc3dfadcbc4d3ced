// Stand-in for the maker's framework (Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters), which can't be
// had: writes a NameValueCollection (which Json.NET would write empty) as an object of name: value (several
// values of one name joined by commas); reading back is not supported (the converter does not read).
namespace Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters
{
    using global::System;
    using global::System.Collections.Specialized;
    using global::Newtonsoft.Json;

    public class SpecialDictionaryConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(NameValueCollection).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            var collection = (NameValueCollection)value;
            writer.WriteStartObject();
            foreach (string key in collection.AllKeys)
            {
                writer.WritePropertyName(key ?? string.Empty);
                writer.WriteValue(collection[key]);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException("SpecialDictionaryConverter only writes.");
        }
    }
}
