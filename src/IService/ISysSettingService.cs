using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// System setting contract; Delete and Save return a bool to report success.
    /// </summary>
    public interface ISysSettingService
    {
        /// <summary>
        /// 删除系统参数基于搜索条件对象DTO
        /// </summary>
        /// <param name="sysSettingIDs"></param>
        /// <returns></returns>
        bool DeleteSysSettingById(List<string> sysSettingIDs);

        /// <summary>
        /// 获取系统参数基于搜索条件对象DTO
        /// </summary>
        /// <param name="sysSettingId"></param>
        /// <returns></returns>
        SysSettingEditDTO GetSysSettingEditDTOById(string sysSettingId);

        /// <summary>
        /// 获取系统参数基于搜索条件对象DTO列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SysSettingQueryDTO> GetSysSettingQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存系统参数基于搜索条件对象DTO
        /// </summary>
        /// <param name="sysSettingDto"></param>
        /// <returns></returns>
        bool SaveSysSetting(SysSettingEditDTO sysSettingDto);
    }
}
