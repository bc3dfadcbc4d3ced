using System.Collections.Generic;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using SCM.Contract.ConvertValue.WMS7;

namespace SCM.Contract.WMS7.IService.ConvertValue
{
    /// <summary>The WMS system codes with their display texts, through the registered IConvertSysCode converter.</summary>
    public class ConvertSysCode
    {
        public Dictionary<string, string> GetConvertDictionary(string type)
        {
            return ConvertValueRegister.ResolveConvertValue<IConvertSysCode>().GetConvertDictionary(type);
        }
    }
}
