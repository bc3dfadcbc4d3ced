using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DynamicallyData
{
    /// <summary>
    /// Named values bound as parameters of a dynamically built query.
    /// </summary>
    public class DynamicallyBindParameter
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>The values set, by name.</summary>
        public IReadOnlyDictionary<string, object> Values => values;

        /// <summary>Sets (or replaces) the value of the named parameter.</summary>
        public void SetValue(string name, object value)
        {
            values[name] = value;
        }
    }
}
