using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Host
{
    /// <summary>
    /// The suite's system-code converter stand-in, also as the WMS's own converter (IWMSConvertValue), which
    /// CommonMethod.GetSysCodeDictonary casts the resolved IConvertSysCode to: the warehouse's system codes of the
    /// type (sys_code_detail, as SysCodeSetting reads them), else the settings' codes.
    /// </summary>
    public class WmsSysCodeConverter : SCM.StandIns.SuiteSysCodeConverter, IWMSConvertValue
    {
        public Dictionary<string, string> GetConvertDictionary(string param, DTO_WMS_WAREHOUSE_INFO getWhInfo_unity)
        {
            return GetConvertDictionary(param);
        }

        /// <summary>The codes of the type in the current warehouse (sys_code_detail), else the settings' codes.</summary>
        public override Dictionary<string, string> GetConvertDictionary(string param)
        {
            var codes = new SysCodeSetting(param).Details.Where(d => d.IS_ACTIVE != "N").OrderBy(d => d.SEQ_NO)
                .ToDictionary(d => d.SYS_CODE, d => d.SYS_CODE_DESCR_CH ?? d.SYS_CODE_DESCR_EN ?? d.SYS_CODE);
            return codes.Count > 0 ? codes : base.GetConvertDictionary(param);
        }
    }

    /// <summary>
    /// The suite's attribute-code converter stand-in, also as IWMSConvertValue, which CommonMethod casts the resolved
    /// IConvertAttrCode to: the settings' codes serve every warehouse.
    /// </summary>
    public class WmsAttrCodeConverter : SCM.StandIns.SuiteAttrCodeConverter, IWMSConvertValue
    {
        public Dictionary<string, string> GetConvertDictionary(string param, DTO_WMS_WAREHOUSE_INFO getWhInfo_unity)
        {
            return GetConvertDictionary(param);
        }
    }
}
