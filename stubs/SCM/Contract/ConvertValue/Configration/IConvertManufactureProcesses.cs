// Stand-in for another system of the suite (SCM.Contract.ConvertValue.Configration), which can't be had: the
// configuration service's converter of a manufacture-required type to its processes (VAS classes), resolved through
// the framework's ConvertValueRegister by ManufactureRequiredService and ManufacturePlanService.
using System.Collections.Generic;

namespace SCM.Contract.ConvertValue.Configration
{
    public interface IConvertManufactureProcesses
    {
        bool HasType(string mANUFACTURE_REQUIRED_TYPE_SC);
        /// <summary>The process codes of the type set by SetType with their display text.</summary>
        Dictionary<string, string> GetConvertDictionary();
        void SetType(string mANUFACTURE_REQUIRED_TYPE_SC);
        /// <summary>The entry of a manufacture-required type: its standard process (Key), text (Value) and the type it links to (Link).</summary>
        (string Key, string Value, string Link) GetType(string type);
    }
}
