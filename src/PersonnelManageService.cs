/*
 * Loads, deletes and saves personnel_manage records for the warehouse of the current work context.
 * Queries and deletes go straight to the data service. BatchSave reads all referenced work groups
 * first. It then saves each DTO inside its own transaction, updating the row with the same
 * PERSONNEL_ID or inserting a new one. A failing item is recorded in the result list and its
 * tracked changes are dropped, so the remaining items still save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Collections;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 人员设置
    /// </summary>
    public class PersonnelManageService : BaseService, IPersonnelManageService
    {
        #region 继承自基类

        /// <summary>
        /// 后台数据服务
        /// </summary>
        private BaseDataServiceEx _baseDataEx;

        /// <summary>
        /// 当前工作区
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// 仓储基类
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>
        /// EF事务管理
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PersonnelManageService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitOfWork)
        {
            this._baseDataEx = baseDataEx;
            this._unity = unity;
            this._repo = repo;
            this._unitOfWork = unitOfWork;
            // The warehouse config is read once here, so every BatchSave on this instance stamps
            // WH_ID from the context the service was built with.
            this._whModel = CommonMethod.GetWh(unity);
        }

        /// <summary>
        /// 当前登录的仓库配置
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;

        #endregion
        /// <summary>
        /// 重写基类AutoFillModelData方法
        /// 自动新增字段 NO7、新增字段HOST、新增字段SID,作为字段"NO7、HOST、SID"传入AutoFillModelData参数列表
        /// </summary>
        /// <typeparam name="T">泛型</typeparam>
        /// <param name="oraModel">orm模型</param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The shared CommonMethod fill runs first and the base class fill second, using the
            // same work context for every entity this service saves.
            CommonMethod.AutoFillModelData(oraModel,_unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 分页查询人员配置
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<PersonnelManageQueryDTO> GetPersonnelManageQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<personnel_manage, PersonnelManageQueryDTO>(seachParameters, EquipmentType: "PC");
        }

        /// <summary>
        /// 检验主键是否存在
        /// </summary>
        /// <param name="data"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckKey(PersonnelManageEditDTO data)
        {
            // Inside BatchSave this exception is caught like any other, so a missing PERSONNEL_ID
            // becomes an "N" result for that item only.
            if (string.IsNullOrEmpty(data.PERSONNEL_ID))
            {
                throw new BusinessException(C.R("Convention_000001"));
            }
        }

        /// <summary>
        /// 按主键查询人员配置DTO实体
        /// </summary>
        /// <param name="id">主键</param>
        /// <returns>人员配置DTO实体</returns>
        public PersonnelManageEditDTO GetPersonnelManageEditDTOById(string id)
        {
            return _baseDataEx.GetEditModel<personnel_manage, PersonnelManageEditDTO>(id);
        }

        /// <summary>
        /// 按主键删除人员配置
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public bool DeletePersonnelManageById(List<string> ids)
        {
            // The list becomes a membership filter on PERSONNEL_ID; the method returns true
            // whenever Delete returns without throwing.
            _baseDataEx.Delete<personnel_manage>(d => ids.Contains(d.PERSONNEL_ID));
            return true;
        }

        /// <summary>
        /// 单个人员配置保存
        /// </summary>
        /// <param name="datas">人员配置DTO实体</param>
        /// <param name="isDiffUpdate">是否除重新查出put内容外是否需要不覆盖</param>
        /// <returns></returns>
        public List<SyncResult> BatchSave(List<PersonnelManageEditDTO> datas, bool isDiffUpdate = false)
        {
            var result = new List<SyncResult>();
            // Work groups for the whole batch are fetched in one query; because this runs before
            // the loop, a failure here is not caught per item and leaves the method.
            var workGroupIds = datas.Select(p => p.WORK_GROUP_ID).Distinct();
            var wgs = _repo.GetByQuery<work_group>(p => workGroupIds.Contains(p.WORK_GROUP_ID)).ToList();
            foreach (var item in datas)
            {
                // A transaction per item means one failing item cannot undo items already
                // committed; the using declaration disposes it at the end of each iteration.
                using var tran = _unitOfWork.DataContext.Database.BeginTransaction();
                try
                {

                    var newDatas = new List<personnel_manage>();
                    CheckKey(item);
                    item.WH_ID = _whModel.WH_GID;
                    // Empty flags get defaults: IS_WORKING "Y" and IS_ALLOW_REPEAT_DISPATCH "N"; a
                    // value such as "N" for IS_WORKING is kept.
                    item.IS_WORKING = string.IsNullOrEmpty(item.IS_WORKING) ? "Y" : item.IS_WORKING;
                    item.IS_ALLOW_REPEAT_DISPATCH = string.IsNullOrEmpty(item.IS_ALLOW_REPEAT_DISPATCH) ? "N" : item.IS_ALLOW_REPEAT_DISPATCH;
                    var orm = _repo.GetByID<personnel_manage>(item.PERSONNEL_ID);
                    // The name comes from the preloaded list; an unknown WORK_GROUP_ID sets
                    // WORK_GROUP_NAME to null.
                    item.WORK_GROUP_NAME = wgs.FirstOrDefault(p => p.WORK_GROUP_ID == item.WORK_GROUP_ID)?.WORK_GROUP_NAME;
                    if (orm != null)
                    {
                        // By default every mapped DTO field overwrites the loaded row; with
                        // isDiffUpdate the mapping goes through CommonMethod.MapData instead.
                        if (!isDiffUpdate)
                        {
                            WmsAutoMapper.Mapper.Map(item, orm);
                        }
                        else
                        {
                            orm = CommonMethod.MapData(item, orm, null);
                        }
                        // Filling after mapping keeps the filled fields from being replaced by
                        // values carried in the DTO.
                        AutoFillModelData(orm);
                        _repo.Update(orm);
                    }
                    else
                    {
                        orm = new personnel_manage();
                        WmsAutoMapper.Mapper.Map(item, orm);
                        AutoFillModelData(orm);
                        newDatas.Add(orm);
                    }

                    if(newDatas.Any())
                        _repo.BatchInsert(newDatas.ToArray());

                    // Pending changes are saved inside the open transaction, which is then
                    // committed.
                    _unitOfWork.Commit();
                    tran.Commit();

                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    // The failed DTO and the exception message are returned so the caller can tell
                    // which item failed.
                    result.Add(new SyncResult() { IS_OK = "N", DATA = item, ERROR_MSG = e.Message });

                    try
                    {
                        // Detaching added, modified and deleted entries stops this item's changes
                        // from being saved by the next item's Commit. Errors during this cleanup
                        // are only logged.
                        _unitOfWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception eb)
                    {
                        LogEx.LogDebug(eb.Message);
                        //ignore that EF may be not in tran
                    }
                    continue;
                }
            }

            return result;
        }
    }
}
