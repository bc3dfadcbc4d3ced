/*
 * Declares three searches, each taking SearchParameters and returning a list of its own query DTO
 * type for customized functions, system settings and customization status.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface ICommonService
    {
        List<CustomizedFunctionQueryDTO> GetCustomizedFunctionQueryByParam(SearchParameters seachParameters);

        List<SysSettingQueryDTO> GetSysSettingQueryByParam(SearchParameters seachParameters);

        List<CustomizationStatusQueryDTO> GetCustomizationStatusQueryByParam(SearchParameters seachParameters);
    }
}
