/*
 * Maintains an owner's outbound strategy steps and work settings, and answers the related queries.
 * Saving a custom step gives it a step code, inserts a list row at a sequence slot by shifting
 * later rows, adds the udf row, and rebuilds the header's INV_OPERATION_FLOW JSON from the list
 * rows. Deleting removes the udf row and its matching list row, then rebuilds the same JSON. For
 * the "PUBLIC" owner, deletes and work-setting saves are repeated for each warehouse from
 * GetWhList through ScopedTask.Run. Each of those calls gets the captured login user and session
 * and runs in a child container bound to that warehouse. The remaining methods pass search
 * parameters or keys to the shared query helpers and return the mapped rows.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;

using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.Contract.WMS7.Common;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 货主接口服务
    /// </summary>
    public partial class OwnerService : BaseService, IOwnerService
    {
        /// <summary>
        /// 保存出库UDF的方法（跨WH保存）
        /// </summary>
        /// <param name="invudfDto"></param>
        /// <param name="whModel"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        private string SaveInvSettingUdf(OwnerInvSettingUdfEditDTO invudfDto, WHConfigQueryDTO whModel,
           DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Gap used both for the new step code above the highest existing one and for shifting
            // sequence numbers.
            int steps = 10;

            // Sets the passed user and session as the logical login user before the warehouse
            // scope is resolved, so work done in that scope sees this caller.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            // Everything below uses the unit of work and repository resolved from a container
            // bound to whModel, not the class's own _crud and _unitofWork fields.
            using (IWorkContextScope workContext = UnityTool.GetCreateChildContainer(whModel))
            {
                UnitOfWork<scmwmsContext> _unitofWork = workContext.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                CrudRepositoryBase _crud = workContext.Resolve<CrudRepositoryBase>();

                //表头GUID
                var invpsguid = invudfDto.INV_PS_GUID;

                var sessionID = UserContext.GetUserSessionID();

                var sessionOwner = CacheManager.GetCache();

                // WH_ID on the new rows comes from the session's warehouse; if there is none it
                // becomes an empty string.
                var whDto = CommonHelper.GetWarehouseFromSession();
                List<owner_inv_setting_list> settingLtModel;

                //查找，先删除表头和表身的GUID一致的记录
                _crud.GetByQuery<owner_inv_setting_udf>(q => q.INV_PS_GUID == invpsguid, true, false);
                // Deleting rows with the same header and step description makes a re-save replace
                // an existing step rather than add a second one.
                _crud.Delete<owner_inv_setting_udf>(q => q.INV_PS_GUID == invpsguid && q.EXECUTE_STEP_DESCR == invudfDto.EXECUTE_STEP_DESCR);
                _crud.Delete<owner_inv_setting_list>(q => q.INV_PS_GUID == invpsguid && q.EXECUTE_STEP_DESCR == invudfDto.EXECUTE_STEP_DESCR);

                //查找表身是否已经超过了
                settingLtModel = _crud.GetByQuery<owner_inv_setting_list>(q => (q.INV_PS_GUID == invpsguid) && (q.EXECUTE_STEP_DESCR != invudfDto.EXECUTE_STEP_DESCR), true, false).ToList();

                // Example: if the other steps' highest code is 150, then 150 + 10 = 160, which is
                // raised to the floor of 180; if the highest is 200, the code becomes 210.
                invudfDto.EXECUTE_STEP_CODE = settingLtModel.Max(s => s.EXECUTE_STEP_SC) + steps;
                if (invudfDto.EXECUTE_STEP_CODE < 180)
                {
                    invudfDto.EXECUTE_STEP_CODE = 180;
                }

                // A row that already holds the computed step code means the new code collides with
                // an existing step.
                var cc = settingLtModel.FirstOrDefault(s => s.EXECUTE_STEP_SC == invudfDto.EXECUTE_STEP_CODE);

                if (cc != null)
                {
                    // Returns the resource text as the result before any Commit in this scope.
                    return C.R("TradePartner_000008");
                }

                var udfsettingModel = new owner_inv_setting_udf();

                //转换对象
                WmsAutoMapper.Mapper.Map(invudfDto, udfsettingModel);
                // The udf row gets its own new key, while INV_PS_GUID ties it to the header.
                udfsettingModel.GUID = System.Guid.NewGuid().ToString("N");
                udfsettingModel.INV_PS_GUID = invpsguid;

                udfsettingModel.WH_ID = whDto != null ? whDto.WH_GID : string.Empty;

                // Fills the remaining common fields on the model before it is inserted.
                AutoFillModelData(udfsettingModel);

                //表身的序号重排
                var settingModel = settingLtModel.FirstOrDefault(s => s.SEQ_NO == invudfDto.SEQ_NO);
                if (settingModel != null)
                {
                    // Example: with rows at 30, 40 and 50 and SEQ_NO 30 chosen, the loop moves 40
                    // and 50 to 50 and 60, and the new row is inserted at 40.
                    var seqno = settingModel.SEQ_NO;
                    // Every row above the matched SEQ_NO moves up by 10, and the new row
                    // takes the matched SEQ_NO plus 10.
                    foreach (var item in settingLtModel.Where(s => s.SEQ_NO > seqno).ToList())
                    {
                        item.SEQ_NO = item.SEQ_NO + steps;
                        _crud.Update(item);
                    }
                    //添加
                    var ltModel = new owner_inv_setting_list()
                    {
                        EXECUTE_STEP_SC = int.Parse(udfsettingModel.EXECUTE_STEP_CODE),
                        EXECUTE_STEP_DESCR = udfsettingModel.EXECUTE_STEP_DESCR,
                        GUID = System.Guid.NewGuid().ToString("N"),
                        INV_PS_GUID = invpsguid,
                        SEQ_NO = seqno + steps,
                        WH_ID = whDto != null ? whDto.WH_GID : string.Empty,
                    };
                    // The list row keeps the same step code and description as the udf row;
                    // DeleteInvSettingUdf later finds it by that code.
                    AutoFillModelData(ltModel);

                    _crud.Insert(ltModel);
                    _crud.Insert(udfsettingModel);
                }
                else
                {
                    // No list row has the requested SEQ_NO, so nothing is inserted and no Commit
                    // runs in this scope.
                    return C.R("TradePartner_000010");
                }

                // Commits the deletes, shifts and inserts before the list is read back, so the
                // rebuilt flow sees the new order.
                _unitofWork.Commit();

                //表头记录列表
                var settingModelParent = _crud.GetByID<owner_inv_setting>(invpsguid);
                if (settingModelParent != null)
                {
                    // Steps whose code equals the New, Cancelled or Closed status are left out of
                    // the flow, and the rest are ordered by SEQ_NO.
                    var ltdto = _crud.GetByQuery<owner_inv_setting_list>(q => (q.INV_PS_GUID == invpsguid)
                        && (q.EXECUTE_STEP_SC != CommonStatus.New && q.EXECUTE_STEP_SC != CommonStatus.Cancelled && q.EXECUTE_STEP_SC != CommonStatus.Closed), true, false)
                        .OrderBy(o => o.SEQ_NO).ToList();

                    // Stores the flow as a JSON array of objects with STEP, STEP_NAME and SEQ_NO.
                    settingModelParent.INV_OPERATION_FLOW = (ltdto.Select(s => new FlowJsonDTO { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList()).JsonSerializer(false);
                    _crud.Update(settingModelParent);
                }

                // The header update is saved in this commit.
                _unitofWork.Commit();

                // An empty string means success; any other return is a message for the user.
                return string.Empty;
            }

        }

        /// <summary>
        /// 删除出库策略UDF
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteInvSettingUdf(string guids)
        {
            // Ids are comma-separated, and empty entries are dropped, so "a,,b" yields two ids.
            List<string> dictGuids = guids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<SyncResult> retList = new List<SyncResult>();

            // Each id has its own try/catch and result entry, so one failing id does not stop the
            // others.
            foreach (var item in dictGuids)
            {
                try
                {
                    var udfModel = _crud.GetByID<owner_inv_setting_udf>(item);
                    if (udfModel != null)
                    {
                        // The list row is matched by header and by its step code as text, the same
                        // code the save wrote into both rows.
                        var model = _crud.GetByQuery<owner_inv_setting_list>(q => (q.INV_PS_GUID == udfModel.INV_PS_GUID) && (q.EXECUTE_STEP_SC.ToString() == udfModel.EXECUTE_STEP_CODE), true, false).FirstOrDefault();
                        if (model != null)
                        {
                            _crud.Delete(model);
                        }
                        _crud.Delete(udfModel);
                        // The deletions are committed before the header flow is rebuilt from the
                        // remaining list rows.
                        _unitofWork.Commit();
                    }

                    //重新排序头和身的FLOW
                    var settingModelParent = _crud.GetByID<owner_inv_setting>(udfModel.INV_PS_GUID);
                    if (settingModelParent != null)
                    {
                        var ltdto = _crud.GetByQuery<owner_inv_setting_list>(q => (q.INV_PS_GUID == udfModel.INV_PS_GUID)
                            && (q.EXECUTE_STEP_SC != CommonStatus.New && q.EXECUTE_STEP_SC != CommonStatus.Cancelled && q.EXECUTE_STEP_SC != CommonStatus.Closed)
                            , true, false)
                            .OrderBy(o => o.SEQ_NO).ToList();

                        // Rebuilds INV_OPERATION_FLOW the same way the save does, so the header no
                        // longer lists the deleted step.
                        settingModelParent.INV_OPERATION_FLOW = (ltdto.Select(s => new FlowJsonDTO { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList()).JsonSerializer(false);
                        _crud.Update(settingModelParent);
                    }


                    // Saves the header's rebuilt flow.
                    _unitofWork.Commit();

                    //如果发现货主，则同步到其他的WH上面去
                    if (settingModelParent?.OWNER_ID == "PUBLIC")
                    {
                        // User and session are read here on the calling thread and passed into
                        // each task, which restores them itself.
                        var loginUser = UserContext.GetLoginUser();
                        var userssid = UserContext.GetUserSessionID();

                        //删除其他的
                        foreach (var whitem in GetWhList())
                        {
                            // The value returned by ScopedTask.Run is not inspected, so retList
                            // reports only this warehouse's outcome.
                            ScopedTask.Run(taskUnity =>
                            {
                                return DeleteInvSettingUdf(item, whitem, loginUser, userssid);
                            });

                        }
                    }
                    // A success entry is added even when no udf row matched the id.
                    retList.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("TradePartner_000012") });

                }
                catch (Exception ex)
                {
                    // The resource text is a format string that receives the exception message.
                    retList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("TradePartner_000013"), ex.Message) });
                }

            }

            return retList;
        }

        /// <summary>
        /// Performs the same delete and flow rebuild for one id in the warehouse given by whModel,
        /// and returns a list holding a single result.
        /// </summary>
        private List<SyncResult> DeleteInvSettingUdf(string id, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Must run before the scope is created so the task's work uses the caller's user and
            // session.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (IWorkContextScope workContext = UnityTool.GetCreateChildContainer(whModel))
            {

                UnitOfWork<scmwmsContext> _unitofWork = workContext.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                CrudRepositoryBase _crud = workContext.Resolve<CrudRepositoryBase>();

                List<SyncResult> retList = new List<SyncResult>();

                try
                {
                    var udfModel = _crud.GetByID<owner_inv_setting_udf>(id);
                    if (udfModel != null)
                    {
                        var model = _crud.GetByQuery<owner_inv_setting_list>(q => (q.INV_PS_GUID == udfModel.INV_PS_GUID) && (q.EXECUTE_STEP_SC.ToString() == udfModel.EXECUTE_STEP_CODE), true, false).FirstOrDefault();
                        if (model != null)
                        {
                            _crud.Delete(model);
                        }
                        _crud.Delete(udfModel);
                        // As in the public method, the delete is committed before the flow is read
                        // back.
                        _unitofWork.Commit();
                    }

                    //重新排序头和身的FLOW
                    var settingModelParent = _crud.GetByID<owner_inv_setting>(udfModel.INV_PS_GUID);
                    if (settingModelParent != null)
                    {
                        var ltdto = _crud.GetByQuery<owner_inv_setting_list>(q => (q.INV_PS_GUID == udfModel.INV_PS_GUID)
                            && (q.EXECUTE_STEP_SC != CommonStatus.New && q.EXECUTE_STEP_SC != CommonStatus.Cancelled && q.EXECUTE_STEP_SC != CommonStatus.Closed)
                            , true, false)
                            .OrderBy(o => o.SEQ_NO).ToList();

                        settingModelParent.INV_OPERATION_FLOW = (ltdto.Select(s => new FlowJsonDTO { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList()).JsonSerializer(false);
                        _crud.Update(settingModelParent);
                    }

                    _unitofWork.Commit();
                    // The result describes only the warehouse given by whModel.
                    retList.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("TradePartner_000012") });

                }
                catch (Exception ex)
                {
                    retList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("TradePartner_000013"), ex.Message) });
                }


                return retList;
            }

        }



        /// <summary>
        /// 获取出库策略过滤条件设定
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<OwnerInvSettingFilterEditDTO> GetOwnerInvSettingFilterByParam(SearchParameters seachParameters)
        {
            // Maps owner_inv_setting_filter rows selected by the search parameters to edit DTOs.
            return _baseDataEx.GetQueryModeList<owner_inv_setting_filter, OwnerInvSettingFilterEditDTO>(seachParameters, "", null, "PC");
        }

        /// <summary>
        /// 获取出库策略执行流程
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<OwnerInvSettingListQueryDTO> GetOwnerInvSettingListQueryByParam(SearchParameters seachParameters)
        {
            // Maps owner_inv_setting_list rows selected by the search parameters to query DTOs.
            return _baseDataEx.GetQueryModeList<owner_inv_setting_list, OwnerInvSettingListQueryDTO>(seachParameters, "", null, "PC");
        }


        /// <summary>
        /// 保存货主工作设置
        /// </summary>
        /// <param name="ownerWorkSettingEditDTO"></param>
        /// <returns></returns>
        public string SaveOwnerWorkSetting(OwnerWorkSettingEditDTO ownerWorkSettingEditDTO)
        {
            // 同步本仓完成
            _baseDataEx.SaveModel<owner_work_setting, OwnerWorkSettingEditDTO>(ownerWorkSettingEditDTO, ownerWorkSettingEditDTO.OWNER_ID, ownerWorkSettingEditDTO.SETTING_ID);

            //如果发现货主，则同步到其他的WH上面去
            if (ownerWorkSettingEditDTO.OWNER_ID == "PUBLIC")
            {
                // Captured on the request thread because the background tasks below have no
                // request context of their own.
                var loginUser = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();

                foreach (var item in GetWhList())
                {
                    // Runs the four-argument save once per warehouse from GetWhList; this method
                    // does not wait on or check those results.
                    ScopedTask.Run(taskUnity =>
                    {
                        return SaveOwnerWorkSetting(ownerWorkSettingEditDTO, item, loginUser, userssid);
                    });

                }
            }

            // Returns an empty string once the local save has run, whatever happens later in the
            // other warehouses.
            return string.Empty;
        }

        /// <summary>
        /// 货主工作设置数据查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<OwnerWorkSettingQueryDTO> GetOwnerWorkSettingQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<owner_work_setting, OwnerWorkSettingQueryDTO>(seachParameters, "", null, "PC");
        }

        /// <summary>
        /// 获取货主工作设置数据
        /// </summary>
        /// <param name="queryDto"></param>
        /// <returns></returns>
        public OwnerWorkSettingEditDTO GetOwnerWorkSettingByQuery(OwnerWorkSettingQueryDTO queryDto)
        {
            // The owner and setting pair must exist: First throws InvalidOperationException when
            // no row matches.
            var dto = _crud.GetByQuery<owner_work_setting>(x => x.OWNER_ID == queryDto.OWNER_ID && x.SETTING_ID == queryDto.SETTING_ID, true, false).First();
            return WmsAutoMapper.Mapper.Map<owner_work_setting, OwnerWorkSettingEditDTO>(dto);

        }


        /// <summary>
        /// 获取全部货主
        /// </summary>
        /// <returns></returns>
        public List<owner> GetAll()
        {
            // Returns every owner row with no filter or paging.
            return _crud.GetAll<owner>();
        }


        /// <summary>
        /// Gets one page of owners selected by the search parameters.
        /// </summary>
        public List<owner> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParam)
        {
            // The paged result is copied into a list before it is returned.
            return _crud.GetByPage<owner>(searchParam, "", false).ToList();
        }
    }
}
