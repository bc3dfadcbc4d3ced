/*
 * Newtonsoft converter for DateTime and DateTime? that reads any token by parsing its text and
 * writes a fixed string precise to the second.
 */
using System;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.Common
{
    public class DatetimeJsonConvert : JsonConverter
    {
        //可以转换otype 类型到JSON
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }
        //将Json反序列化为类的实例
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Null or unparseable input gives null for DateTime? and default(DateTime) for
            // DateTime. TryParse uses the current culture.
            if (reader.TokenType == JsonToken.Null)//Null
            {
                return GetDefaultDatetime(objectType);
            }
            if (DateTime.TryParse($"{reader.Value}", out DateTime datetime))
            {
                return datetime;
            }

            return GetDefaultDatetime(objectType);
        }

        private object GetDefaultDatetime(Type type)
        {
            if (type == typeof(DateTime?))
            {
                return null;
            }
            return default(DateTime);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            // A non-null DateTime? boxes as a DateTime, so this cast serves both types. Fractions
            // of a second and the time-zone kind are dropped from the output.
            DateTime dataValue = (DateTime)value;
            writer.WriteValue($"{dataValue:yyyy-MM-dd HH:mm:ss}");
        }
    }
}
