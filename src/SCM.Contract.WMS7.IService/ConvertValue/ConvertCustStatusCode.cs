using System.Collections.Generic;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;

namespace SCM.Contract.WMS7.IService.ConvertValue
{
    /// <summary>The customer's (tenant's own) status codes of a code type: code -> text.</summary>
    public class ConvertCustStatusCode
    {
        public Dictionary<string, string> GetConvertDictionary(string sysCodeType)
        {
            return ConvertValueRegister.ResolveConvertValue<global::SCM.Contract.ConvertValue.Configration.IPrivateSysCodeConvert>()
                .GetConvertDictionary(sysCodeType);
        }
    }
}
