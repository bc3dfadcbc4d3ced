/*
 * Attribute that tags a member with a query name, a format string and an optional converter type
 * name. The Converter property builds its converter once, on first read, and caches it. It starts
 * from SimpleConverter, which hands values back unchanged and ignores the format. If ConverterType
 * is non-empty, the getter tries to create that type by name. Because the result is cached,
 * changing ConverterType after the first read has no effect.
 */
using System;
using System.Linq;

namespace SCM.WMS7.Proxy.ApiClientEx
{
    /// <summary>
    /// Query属性
    /// </summary>
    public class QueryAttribute : System.Attribute
    {
        /// <summary>
        /// 属性名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 格式化
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Converter type from string
        /// </summary>
        public string ConverterType { get; set; }

        private IConverter _converter;

        /// <summary>
        /// Converter
        /// </summary>
        public IConverter Converter
        {
            get
            {
                // The getter builds the converter only while the cache is empty, so a non-null
                // result is reused on every later read.
                if (this._converter == null)
                {
                    // The fallback is assigned before the lookup, so if the lookup throws, the
                    // catch leaves SimpleConverter in place.
                    this._converter = new SimpleConverter();
                    if (string.IsNullOrEmpty(ConverterType) == false)
                    {
                        try
                        {
                            // Type.GetType returns null for a name it cannot resolve, for example
                            // a type in another assembly given without its assembly-qualified
                            // name. CreateInstance then throws ArgumentNullException, which lands
                            // in the catch below.
                            Type t = Type.GetType(ConverterType);
                            // The cast uses as, so a type that resolves but does not implement
                            // IConverter sets the cache to null; this read then returns null, and
                            // the next read runs the lookup again.
                            this._converter = Activator.CreateInstance(t) as IConverter;
                        }
                        catch (Exception x)
                        {
                            // A failure is only written to the console and is not rethrown, so
                            // callers still receive the SimpleConverter fallback.
                            Console.WriteLine(x.ToString());
                        }
                    }
                }

                return this._converter;
            }
        }

        /// <summary>
        /// Converter
        /// </summary>
        public interface IConverter
        {
            /// <summary>
            /// Convert
            /// </summary>
            /// <param name="value"></param>
            /// <param name="format"></param>
            /// <returns></returns>
            object Convert(object value, string format);
        }

        /// <summary>
        /// Simpleconverter
        /// </summary>
        public class SimpleConverter : IConverter
        {
            /// <summary>
            /// Convert
            /// </summary>
            /// <param name="value"></param>
            /// <param name="format"></param>
            /// <returns></returns>
            public object Convert(object value, string format)
            {
                // The format argument is ignored, so the value passes through unchanged whatever
                // format is given.
                return value;
            }
        }
    }
}
