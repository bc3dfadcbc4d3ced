using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Read-only lookups; every method takes SearchParameters and returns a list of query DTOs.
    /// </summary>
    public interface ICommonService
    {
        /// <summary>
        /// 获取自定义功能设定查询数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<CustomizedFunctionQueryDTO> GetCustomizedFunctionQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取系统设定数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SysSettingQueryDTO> GetSysSettingQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取调整状态查询数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<CustomizationStatusQueryDTO> GetCustomizationStatusQueryByParam(SearchParameters seachParameters);
    }
}
