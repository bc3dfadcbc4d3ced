/*
 * Provides read-only list queries for customized functions, system settings and customization
 * statuses. Each method passes the caller's SearchParameters to the injected BaseDataServiceEx. It
 * names the entity type to read and the DTO type to return, and hands back that list unchanged.
 * All three calls pass the same fixed extra arguments.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 仓库配置常用
    /// </summary>
    public class CommonService : BaseService, ICommonService
    {
        /// <summary>
        /// Shared by all three query methods; set once by the constructor.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// The helper comes by constructor injection; it is stored without a null check.
        /// </summary>
        public CommonService(BaseDataServiceEx baseDataEx)
        {
            _baseDataEx = baseDataEx;
        }

        #region 自定义功能
        /// <summary>
        /// 根据查询条件查询自定义功能信息列表
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        public List<CustomizedFunctionQueryDTO> GetCustomizedFunctionQueryByParam(SearchParameters seachParameters)
        {
            // The first type argument is the entity read, the second the DTO returned. The
            // trailing "", null and "PC" arguments are fixed.
            var list = _baseDataEx.GetQueryModeList<customized_function, CustomizedFunctionQueryDTO>(seachParameters, "", null, "PC");
            return list;
        }
        #endregion


        #region 系统设置表
        /// <summary>
        /// 根据查询条件查询系统设置表信息列表
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        public List<SysSettingQueryDTO> GetSysSettingQueryByParam(SearchParameters seachParameters)
        {
            // Same call pattern as the customized function query, reading sys_setting rows.
            var list = _baseDataEx.GetQueryModeList<sys_setting, SysSettingQueryDTO>(seachParameters, "", null, "PC");
            return list;
        }
        #endregion

        #region 定制状态
        /// <summary>
        /// 根据查询条件查询定制状态信息列表
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        public List<CustomizationStatusQueryDTO> GetCustomizationStatusQueryByParam(SearchParameters seachParameters)
        {
            // Same call pattern again, reading customization_status rows.
            var list = _baseDataEx.GetQueryModeList<customization_status, CustomizationStatusQueryDTO>(seachParameters, "", null, "PC");
            return list;
        }
        #endregion

    }
}
