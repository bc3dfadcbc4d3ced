using System.Collections.Generic;

namespace SCM.WMS7.DTO.Query.IXROLIX
{
    /// <summary>Named values handed to a business pipeline (keys in <see cref="BizParameterKey"/>).</summary>
    public class BizParameter
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Sets the value under the key, replacing an earlier one.</summary>
        public void Set(string key, object value)
        {
            values[key] = value;
        }

        /// <summary>The value set under the key, or null.</summary>
        public object Get(string key)
        {
            return values.TryGetValue(key, out var value) ? value : null;
        }
    }
}
