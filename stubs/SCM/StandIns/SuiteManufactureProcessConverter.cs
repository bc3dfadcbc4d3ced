// Stand-in for another system of the suite: the configuration service's converter
// SCM.Contract.ConvertValue.Configration.IConvertManufactureProcesses, which can't be had. It answers from the
// manufacture-required types that the host's settings list (Suite:ManufactureTypes: each type's processes, which
// are VAS classes, with their texts, its standard processes and the type it links to); the host registers it.
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.ConvertValue.Configration;

namespace SCM.StandIns
{
    public class SuiteManufactureProcessConverter : IConvertManufactureProcesses
    {
        private string type;

        public bool HasType(string mANUFACTURE_REQUIRED_TYPE_SC)
        {
            return Find(mANUFACTURE_REQUIRED_TYPE_SC) != null;
        }

        public void SetType(string mANUFACTURE_REQUIRED_TYPE_SC)
        {
            type = mANUFACTURE_REQUIRED_TYPE_SC;
        }

        /// <summary>The processes of the type that SetType named, by code with their texts; empty for a type not listed.</summary>
        public Dictionary<string, string> GetConvertDictionary()
        {
            return new Dictionary<string, string>(Find(type)?.PROCESSES ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The type's standard processes (codes joined by ","), their texts and the type it links to; empty for a type not listed.</summary>
        public (string Key, string Value, string Link) GetType(string type)
        {
            var entry = Find(type);
            if (entry == null)
                return (null, null, null);
            var codes = (entry.STANDARD_PROCESSES ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
            var texts = codes.Select(c => entry.PROCESSES != null && entry.PROCESSES.TryGetValue(c, out var text) ? text : null).ToList();
            return (entry.STANDARD_PROCESSES, texts.Count == 0 || texts.Contains(null) ? null : string.Join(",", texts), entry.LINK);
        }

        private static SuiteManufactureType Find(string type)
        {
            return SuiteSettings.ManufactureTypes.FirstOrDefault(t => string.Equals(t.TYPE, type, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A manufacture-required type of the configuration service.</summary>
    public class SuiteManufactureType
    {
        public string TYPE { get; set; }
        public string STANDARD_PROCESSES { get; set; }
        public string LINK { get; set; }
        public Dictionary<string, string> PROCESSES { get; set; }
    }
}
