/*
 * Maintains system settings in sys_setting through the base-data helper for reads, saves and
 * deletes. Saving also passes the DTO to BaseInfoService.SyncOwnerWorkSetting.
 */
using System;
using System.Collections.Generic;

using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.BaseClass;
using SCM.WMS7.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using System.Linq;
using SCM.WMS7.Service.BaseClass;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service
{
    public class SysSettingService : BaseService, ISysSettingService
    {
        private BaseDataServiceEx _baseDataEx;
        private BaseInfoService _baseInfoService;
        private IWmsWorkContext _unity;
        public SysSettingService(BaseDataServiceEx baseDataEx, BaseInfoService baseInfoService, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _baseInfoService = baseInfoService;
            _unity = unity;
        }
        /// <summary>
        /// Runs CommonMethod's fill with the work context, then the base service's own fill.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }
        /// <summary>
        /// Deletes every setting whose SYS_SETTING_ID is in the list; an empty list matches no
        /// rows. It returns true whenever no exception is thrown.
        /// </summary>
        public bool DeleteSysSettingById(List<string> SysSettingIDs)
        {
            _baseDataEx.Delete<sys_setting>(d => SysSettingIDs.Contains(d.SYS_SETTING_ID));
            return true;
        }
        public SysSettingEditDTO GetSysSettingEditDTOById(string SysSettingId)
        {
            return _baseDataEx.GetEditModel<sys_setting, SysSettingEditDTO>(SysSettingId);
        }
        public List<SysSettingQueryDTO> GetSysSettingQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<sys_setting, SysSettingQueryDTO>(seachParameters, "");
        }
        /// <summary>
        /// The setting is saved under its SYS_SETTING_ID first and then handed to
        /// SyncOwnerWorkSetting, so the sync runs only if the save did not throw.
        /// </summary>
        public bool SaveSysSetting(SysSettingEditDTO SysSettingDto)
        {
            _baseDataEx.SaveModel<sys_setting, SysSettingEditDTO>(SysSettingDto, SysSettingDto.SYS_SETTING_ID);
            _baseInfoService.SyncOwnerWorkSetting(SysSettingDto);
            return true;
        }
    }
}
