using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Host
{
    /// <summary>
    /// The suite's AttrCode converter in the form the service layer casts it to (SCM.WMS7.DTO.Api.IWMSConvertValue,
    /// CommonMethod.GetSysCodeDictonary / GetConvertAttrCodeDictionary): the warehouse-aware lookup answers with
    /// the suite's code table, which the settings list once for every warehouse.
    /// </summary>
    public class WmsAttrCodeConverter : SCM.StandIns.SuiteAttrCodeConverter, IWMSConvertValue
    {
        public Dictionary<string, string> GetConvertDictionary(string param, DTO_WMS_WAREHOUSE_INFO getWhInfo_unity)
        {
            return GetConvertDictionary(param);
        }
    }
}
