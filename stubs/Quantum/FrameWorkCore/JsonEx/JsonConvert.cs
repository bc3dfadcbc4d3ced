// Stand-in for the maker's framework (Quantum.FrameWorkCore.JsonEx), which can't be had: the JSON helper
// that src/ calls as JsonConvert.JsonSerializer / DeserializeObject and as extension methods; built on Newtonsoft.Json.
namespace Quantum.FrameWorkCore.JsonEx
{
    using global::System;
    using global::Newtonsoft.Json;
    using global::Newtonsoft.Json.Serialization;

    public static class JsonConvert
    {
        private static JsonSerializerSettings Settings(bool ignoreNull)
        {
            return new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include,
                DateFormatString = "yyyy-MM-dd HH:mm:ss",
                ContractResolver = new DefaultContractResolver()
            };
        }

        /// <summary>Serializes an object to JSON; loops are cut, dates are written as yyyy-MM-dd HH:mm:ss.</summary>
        /// <param name="obj">the object (null gives "null")</param>
        /// <param name="ignoreNull">true leaves out the properties whose value is null</param>
        public static string JsonSerializer(this object obj, bool ignoreNull = false)
        {
            return global::Newtonsoft.Json.JsonConvert.SerializeObject(obj, Settings(ignoreNull));
        }

        /// <summary>Serializes an object to JSON as above; indented lays the JSON out over indented lines.</summary>
        public static string JsonSerializer(this object obj, bool ignoreNull, bool indented)
        {
            return global::Newtonsoft.Json.JsonConvert.SerializeObject(obj, indented ? Formatting.Indented : Formatting.None, Settings(ignoreNull));
        }

        /// <summary>Same as <see cref="JsonSerializer"/>.</summary>
        public static string SerializeObject(object obj)
        {
            return JsonSerializer(obj);
        }

        /// <summary>Same as <see cref="JsonSerializer"/>, as an extension on any value.</summary>
        public static string ToJson(this object obj, bool ignoreNull = false)
        {
            return JsonSerializer(obj, ignoreNull);
        }

        /// <summary>Reads JSON into a T; a null or blank text gives default(T).</summary>
        public static T DeserializeObject<T>(this string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default(T);
            return global::Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, Settings(false));
        }

        /// <summary>Same as <see cref="DeserializeObject{T}(string)"/>.</summary>
        public static T JsonDeserializeObject<T>(this string json)
        {
            return DeserializeObject<T>(json);
        }

        /// <summary>Reads JSON into an object of the given type; a null or blank text gives null.</summary>
        public static object DeserializeObject(this string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            return global::Newtonsoft.Json.JsonConvert.DeserializeObject(json, type, Settings(false));
        }

        /// <summary>Reads JSON into JObject/JArray/value; a null or blank text gives null.</summary>
        public static object DeserializeObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            return global::Newtonsoft.Json.JsonConvert.DeserializeObject(json, Settings(false));
        }

        /// <summary>Same as <see cref="DeserializeObject{T}(string)"/>.</summary>
        public static T JsonTo<T>(string json)
        {
            return DeserializeObject<T>(json);
        }
    }
}
