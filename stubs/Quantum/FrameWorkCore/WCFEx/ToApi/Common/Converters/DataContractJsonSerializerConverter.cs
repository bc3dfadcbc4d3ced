// Stand-in for the maker's framework (Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters), which can't be
// had: reads and writes [DataContract] classes with all their public properties, whether marked [DataMember]
// or not (Json.NET alone keeps to the data contract). The two flags say whether it reads and whether it writes.
namespace Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters
{
    using global::System;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Runtime.Serialization;
    using global::Newtonsoft.Json;
    using global::Newtonsoft.Json.Linq;

    public class DataContractJsonSerializerConverter : JsonConverter
    {
        private readonly bool canRead;
        private readonly bool canWrite;

        public DataContractJsonSerializerConverter(bool canRead, bool canWrite)
        {
            this.canRead = canRead;
            this.canWrite = canWrite;
        }

        public override bool CanRead => canRead;

        public override bool CanWrite => canWrite;

        public override bool CanConvert(Type objectType)
        {
            return objectType.IsClass && objectType.GetCustomAttribute<DataContractAttribute>(true) != null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            writer.WriteStartObject();
            foreach (var prop in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var v = prop.GetValue(value);
                if (v == null && serializer.NullValueHandling == NullValueHandling.Ignore)
                    continue;
                writer.WritePropertyName(prop.Name);
                serializer.Serialize(writer, v);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            var json = JObject.Load(reader);
            var result = existingValue ?? Activator.CreateInstance(objectType, true);
            foreach (var prop in objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                var token = json.GetValue(prop.Name, StringComparison.OrdinalIgnoreCase);
                if (token != null)
                    prop.SetValue(result, token.ToObject(prop.PropertyType, serializer));
            }
            return result;
        }
    }
}
