using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Keys here are plain string ids, unlike the object[] keys used by the sys code service.
    /// SaveSysSetting is the single entry for both adding and updating a setting.
    /// </summary>
    public interface ISysSettingService
    {

        /// <summary>
        /// 根据ID删除数据
        /// </summary>
        /// <param name="sysSettingIDs"></param>
        /// <returns></returns>
        bool DeleteSysSettingById(List<string> sysSettingIDs);

        /// <summary>
        /// 根据ID获取数据
        /// </summary>
        /// <param name="sysSettingId"></param>
        /// <returns></returns>
        SysSettingEditDTO GetSysSettingEditDTOById(string sysSettingId);

        /// <summary>
        /// 根据查询条件查询数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SysSettingQueryDTO> GetSysSettingQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 增加或修改数据
        /// </summary>
        /// <param name="sysSettingDto"></param>
        /// <returns></returns>
        bool SaveSysSetting(SysSettingEditDTO sysSettingDto);
    }
}
