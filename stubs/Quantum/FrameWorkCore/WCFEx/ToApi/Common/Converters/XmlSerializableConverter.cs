// Stand-in for the maker's framework (Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters), which can't be
// had: writes IXmlSerializable values (which Json.NET would write empty) as their XML text; reading back is
// not supported (the converter does not read).
namespace Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters
{
    using global::System;
    using global::System.IO;
    using global::System.Xml;
    using global::System.Xml.Serialization;
    using global::Newtonsoft.Json;

    public class XmlSerializableConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(IXmlSerializable).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            var text = new StringWriter();
            using (var xml = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                xml.WriteStartElement(value.GetType().Name);
                ((IXmlSerializable)value).WriteXml(xml);
                xml.WriteEndElement();
            }
            writer.WriteValue(text.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException("XmlSerializableConverter only writes.");
        }
    }
}
