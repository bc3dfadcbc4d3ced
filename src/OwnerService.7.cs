/*
 * Maintains an owner's operation-flow step settings (owner_op_setting_udf and
 * owner_op_setting_list rows under one owner_op_setting) and removes owner_inv_setting records
 * with their child rows. Saving a step removes any step with the same description, gives it the
 * next code and sequence slot after the current highest step, and rewrites the parent's
 * ORDER_OPERATION_FLOW JSON from the list rows. Deleting steps rebuilds that JSON the same way.
 * When the parent record's OWNER_ID is "PUBLIC", the deletion is repeated in each warehouse from
 * GetWhList. That per-warehouse work runs in a child container built for the warehouse, after the
 * caller's user and session id are set. The query methods only hand their search parameters to
 * _baseDataEx with an entity type and a DTO type.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Dapper;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using Quantum.ApplicationException.WMS.ExceptionEntities;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Core.Constant.WebSite;
using Quantum.Framework.EF;
using Quantum.Framework.EF.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.SearchWCF;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Constant;
using SCM.Contract.WMS7.Common;
using SCM.Contract.WMS7.WCF;
using SCM.Contract.WMS7.WCF.Data;
using SCM.Contract.WMS7.WCF.Data.Edit;
using SCM.Contract.WMS7.WCF.Data.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class OwnerService : BaseService, IOwnerService
    {
        /// <summary>
        /// 保存操作时step费用配置
        /// </summary>
        /// <param name="opudfDto"></param>
        /// <param name="whModel"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        private string SaveOpSettingUdf(OwnerOPSettingUdfEditDTO opudfDto, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            //默认间隔固定为 10
            decimal interval = 10;

            // The user and session id arrive as parameters and are set here, so the work in this
            // scope runs as the caller. The public delete reads them from UserContext before it
            // starts per-warehouse tasks, which then call the delete overload below, which sets
            // them the same way.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The unit of work and repository come from the warehouse's child container, not the
            // service's own _crud and _unitofWork, so every read and write below uses that
            // warehouse's context.
            using (var childWorkScope = UnityTool.GetCreateChildContainer(whModel))
            {
                var unitofWork = childWorkScope.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                var _crud = childWorkScope.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();

                var culture = UserContext.GetUserSessionID();
                var cacheManger = CacheManager.GetCache();

                //删除原有的
                var model = _crud.GetByQuery<owner_op_setting_udf>(q => q.OOPS_GUID == opudfDto.OOPS_GUID);
                // Removing the udf and list rows that share this description makes a save with an
                // existing step name replace that step instead of adding a second one.
                _crud.Delete<owner_op_setting_udf>(d => d.OOPS_GUID == opudfDto.OOPS_GUID && d.EXECUTE_STEP_DESCR == opudfDto.EXECUTE_STEP_DESCR);
                _crud.Delete<owner_op_setting_list>(d => d.OOPS_GUID == opudfDto.OOPS_GUID && d.EXECUTE_STEP_DESCR == opudfDto.EXECUTE_STEP_DESCR);
                // The remaining steps of this flow, excluding the one being saved, are the base
                // for both the new step code and the flow JSON.
                List<owner_op_setting_list> list = _crud.GetByQuery<owner_op_setting_list>(q => q.OOPS_GUID == opudfDto.OOPS_GUID && q.EXECUTE_STEP_DESCR != opudfDto.EXECUTE_STEP_DESCR).ToList();
                // The step code is the highest SEQ_NO plus 10, with a floor of 170. For example, a
                // highest SEQ_NO of 150 gives 160, which is raised to 170. A highest SEQ_NO of 200
                // gives 210.
                opudfDto.EXECUTE_STEP_CODE = (decimal)list.Max(item => item.SEQ_NO) + interval;
                //小于170时，重置顺序号
                if (opudfDto.EXECUTE_STEP_CODE < 170)
                {
                    opudfDto.EXECUTE_STEP_CODE = 170;
                }
                // A step code that is already used as EXECUTE_STEP_SC by another step in the flow
                // stops the save before anything is inserted.
                var ownerOpItemWithStepCode = list.FirstOrDefault(q => q.EXECUTE_STEP_SC == opudfDto.EXECUTE_STEP_CODE);
                if (ownerOpItemWithStepCode != null)
                {
                    throw new Exception(C.R("TradePartner_000008"));//"存在顺序号重复的配置！"

                }
                var ownerOpItemWithStepDesc = list.FirstOrDefault(q => q.EXECUTE_STEP_DESCR == opudfDto.EXECUTE_STEP_DESCR);
                if (ownerOpItemWithStepDesc != null)
                {
                    throw new Exception(C.R("TradePartner_000009"));// "增加的步骤名称已存在！"
                }
                var udfsettingModel = new owner_op_setting_udf();
                // The mapper copies the DTO, including the EXECUTE_STEP_CODE computed above, onto
                // the udf entity. The keys and the warehouse id are then set explicitly.
                WmsAutoMapper.Mapper.Map(opudfDto, udfsettingModel);
                udfsettingModel.GUID = System.Guid.NewGuid().ToString("N");
                udfsettingModel.OOPS_GUID = opudfDto.OOPS_GUID;
                udfsettingModel.WH_ID = whModel.WH_GID;
                AutoFillModelData(udfsettingModel);

                // The step is placed at the list entry with the highest SEQ_NO, the one the new
                // code was derived from. If there is no such entry, the save fails with
                // TradePartner_000010, and the deletes done above are not committed.
                var seqInfo = list.OrderByDescending(q => q.SEQ_NO).FirstOrDefault();
                if (seqInfo != null)
                {
                    var seqno = seqInfo.SEQ_NO;

                    //更新对应的顺序号
                    foreach (var method in list.Where(q => q.SEQ_NO > seqno).ToList())
                    {
                        // Every step after the anchor moves down by 10. The new row then takes
                        // the anchor's SEQ_NO plus 10, the slot freed right after the anchor.
                        method.SEQ_NO = method.SEQ_NO + interval;
                        _crud.Update(method);
                    }

                    var opsetting = new owner_op_setting_list();
                    // The list row's EXECUTE_STEP_SC is parsed from the udf's string code, so the
                    // two rows carry the same step code. DeleteOpSettingUdf later relies on this
                    // to find the list row.
                    opsetting.EXECUTE_STEP_SC = int.Parse(udfsettingModel.EXECUTE_STEP_CODE);
                    opsetting.EXECUTE_STEP_DESCR = udfsettingModel.EXECUTE_STEP_DESCR;
                    opsetting.GUID = System.Guid.NewGuid().ToString("N");
                    opsetting.OOPS_GUID = opudfDto.OOPS_GUID;
                    // The new list row takes the slot 10 after the highest step. For example, a
                    // highest SEQ_NO of 200 gives SEQ_NO 210.
                    opsetting.SEQ_NO = seqno + interval;
                    opsetting.WH_ID = whModel.WH_GID;
                    this.AutoFillModelData(opsetting);

                    _crud.Insert(opsetting);
                    _crud.Insert(udfsettingModel);

                    // The new row is added to the in-memory list, so the JSON below includes it
                    // without reading the table again.
                    list.Add(opsetting);
                }
                else
                {
                    throw new Exception(C.R("TradePartner_000010"));// "修改顺序号，不存在项。操作失败！"
                }
                var parentModel = _crud.GetByID<owner_op_setting>(opudfDto.OOPS_GUID);
                //更新业务定义的费用配置json
                if (parentModel != null)
                {
                    // The flow JSON holds every step except New, Cancelled and Closed, ordered by
                    // SEQ_NO, each as step code, name and sequence number.
                    parentModel.ORDER_OPERATION_FLOW = JsonConvert.JsonSerializer(list.Where(o => o.EXECUTE_STEP_SC != OrderOptionStep.New && o.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && o.EXECUTE_STEP_SC != OrderOptionStep.Closed).OrderBy(o => o.SEQ_NO).Select(s => new FlowJsonDTO { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList());
                    _crud.Update(parentModel);
                }
                // All deletes, inserts and updates are committed together here. A throw earlier in
                // the method means Commit is never reached.
                unitofWork.Commit(true);
                return string.Empty;
            }
        }

        public List<SyncResult> DeleteOpSettingUdf(string guids)
        {
            // Ids are comma-separated, and empty entries such as those from ",," or a trailing
            // comma are dropped. Each id is processed and committed on its own.
            List<string> modelList = guids.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            List<SyncResult> resultList = new List<SyncResult>();
            foreach (var guid in modelList)
            {
                try
                {
                    owner_op_setting_udf udfModel = _crud.GetByID<owner_op_setting_udf>(guid);

                    // When no row has this id, this block is skipped and the later read of
                    // udfModel.OOPS_GUID throws, so the catch records an N result for that id.
                    if (udfModel != null)
                    {
                        // A non-empty result means documents already use this step, and the id
                        // fails with that text followed by the localized message.
                        string result = CheckOwnereFlowDelete("OP", new List<string> { udfModel.OOPS_GUID }, udfModel.EXECUTE_STEP_CODE);
                        if (!string.IsNullOrEmpty(result))
                        {//数据已被使用,单据{0}已被使用,不能进行此操作
                            throw new Exception(result + C.R(" TradePartner_000011"));
                        }
                        
                        //删除操作顺序
                        var opsetting = _crud.GetByQuery<owner_op_setting_list>(q => q.OOPS_GUID == udfModel.OOPS_GUID && q.EXECUTE_STEP_SC.ToString() == udfModel.EXECUTE_STEP_CODE).FirstOrDefault();
                        if (opsetting != null)
                        {
                            _crud.Delete(opsetting);
                        }

                        //删除step费用
                        _crud.Delete(udfModel);
                        // This commit happens before the flow JSON is rebuilt, so the deleted step
                        // is already gone when the list rows are read back.
                        _unitofWork.Commit(true);
                    }

                    //更新费用配置json
                    var ownerOp = _crud.GetByID<owner_op_setting>(udfModel.OOPS_GUID);
                    if (ownerOp != null)
                    {
                        // Unlike the save, the JSON here is rebuilt from the list rows read from
                        // the table, with the same exclusions and ordering.
                        ownerOp.ORDER_OPERATION_FLOW = JsonConvert.JsonSerializer(_crud.GetByQuery<owner_op_setting_list>(q => q.OOPS_GUID == udfModel.OOPS_GUID && q.EXECUTE_STEP_SC != OrderOptionStep.New && q.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && q.EXECUTE_STEP_SC != OrderOptionStep.Closed).OrderBy(o => o.SEQ_NO).ToList().Select(s => new FlowJsonDTO { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList());
                        _crud.Update(ownerOp);
                    }
                    _unitofWork.Commit(true);

                    //若为公共业务定义，则同步删除协同集成的业务定义（只需IsDelete标致为Y即可）
                    if (ownerOp?.OWNER_ID == "PUBLIC")
                    {
                        var user = UserContext.GetLoginUser();
                        var ssid = UserContext.GetUserSessionID();
                        // Each warehouse gets its own task that deletes the step there by parent
                        // GUID and description, using the user and session captured just above.
                        foreach (var whitem in GetWhList())
                        {
                            var whresult = ScopedTask.Run(taskUnity => DeleteOpSettingUdf(udfModel, whitem, user, ssid));
                        }
                    }

                    // Every id adds exactly one result: Y on success, or N with the exception
                    // text. A failure on one id does not stop the ids after it.
                    resultList.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("TradePartner_000012") });
                }
                catch (Exception ex)
                {
                    resultList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("TradePartner_000013"), ex.Message) });
                }
            }
            return resultList;
        }

        /// <summary>
        /// 删除操作step费用配置
        /// </summary>
        /// <param name="udfModel"></param>
        /// <param name="whModel"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        private List<SyncResult> DeleteOpSettingUdf(owner_op_setting_udf udfModel, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var childWorkScope = UnityTool.GetCreateChildContainer(whModel))
            {
                var unitofWork = childWorkScope.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                var _crud = childWorkScope.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
                List<SyncResult> resultList = new List<SyncResult>();

                try
                {
                    // Rows are matched by parent GUID and step description, not by the udf's GUID,
                    // because SaveOpSettingUdf creates new GUIDs for each row it writes.
                    _crud.Delete<owner_op_setting_udf>(d => d.OOPS_GUID == udfModel.OOPS_GUID && d.EXECUTE_STEP_DESCR == udfModel.EXECUTE_STEP_DESCR);
                    _crud.Delete<owner_op_setting_list>(d => d.OOPS_GUID == udfModel.OOPS_GUID && d.EXECUTE_STEP_DESCR == udfModel.EXECUTE_STEP_DESCR);
                    // The deletions are committed before the list rows are read back, so the
                    // rebuilt JSON no longer contains the step.
                    unitofWork.Commit(true);

                    //更新费用配置json
                    var ownerOp = _crud.GetByID<owner_op_setting>(udfModel.OOPS_GUID);
                    if (ownerOp != null)
                    {
                        ownerOp.ORDER_OPERATION_FLOW = JsonConvert.JsonSerializer(_crud.GetByQuery<owner_op_setting_list>(q => q.OOPS_GUID == udfModel.OOPS_GUID && q.EXECUTE_STEP_SC != OrderOptionStep.New && q.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && q.EXECUTE_STEP_SC != OrderOptionStep.Closed).OrderBy(o => o.SEQ_NO).ToList().Select(s => new FlowJsonDTO { STEP = s.EXECUTE_STEP_SC, STEP_NAME = s.EXECUTE_STEP_DESCR, SEQ_NO = s.SEQ_NO }).ToList());
                        _crud.Update(ownerOp);
                    }
                    unitofWork.Commit(true);
                    resultList.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("TradePartner_000012") });
                }
                catch (Exception ex)
                {
                    // Any failure in this warehouse is caught, so the returned list always holds
                    // exactly one entry.
                    resultList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("TradePartner_000013"), ex.Message) });
                }
                return resultList;
            }
        }

        public List<OwnerOPSettingFilterEditDTO> GetOwnerOPSettingFilterEditByParam(SearchParameters searchParameters)
        {
            // Each of these queries passes the search parameters to _baseDataEx with its entity
            // type and DTO type, and returns the mapped list.
            return _baseDataEx.GetQueryModeList<owner_op_setting_filter, OwnerOPSettingFilterEditDTO>(searchParameters, "", null, "PC");
        }

        public List<OwnerOPSettingListQueryDTO> GetOwnerOPSettingListQueryByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<owner_op_setting_list, OwnerOPSettingListQueryDTO>(searchParameters, "", null, "PC");
        }

        public List<OwnerInvSettingQueryDTO> GetOwnerInvSettingQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<owner_inv_setting, OwnerInvSettingQueryDTO>(seachParameters, "", null, "PC");
        }


        public bool DeleteOwnerInvSetting(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                // Only the first element of each key array is used, as the INV_PS_GUID. A null
                // first element throws here, before anything is deleted.
                ids.Add(keyValues[i][0].ToString());
            }

            // The parent rows are loaded before they are deleted, so the PUBLIC ones can still be
            // found after the commit.
            List<owner_inv_setting> pubModelList = _crud.GetByQuery<owner_inv_setting>(q => ids.Contains(q.INV_PS_GUID));
            // Child rows (udf, filter and list) are deleted before the parent rows, all by the
            // same set of ids.
            _crud.Delete<owner_inv_setting_udf>(d => ids.Contains(d.INV_PS_GUID));
            _crud.Delete<owner_inv_setting_filter>(d => ids.Contains(d.INV_PS_GUID));
            _crud.Delete<owner_inv_setting_list>(d => ids.Contains(d.INV_PS_GUID));
            _crud.Delete<owner_inv_setting>(d => ids.Contains(d.INV_PS_GUID));

            _unitofWork.Commit(true);

            // The caches for all four setting tables are cleared only after the commit succeeds.
            CacheMethod.ClearCache<owner_inv_setting>(true);
            CacheMethod.ClearCache<owner_inv_setting_list>(true);
            CacheMethod.ClearCache<owner_inv_setting_udf>(true);
            CacheMethod.ClearCache<owner_inv_setting_filter>(true);

            //若为公共库龄设置，则同步删除其他从库中对应的库龄
            var pubItems = pubModelList.Where(f => f.OWNER_ID == "PUBLIC").ToList();
            if (pubItems.Count > 0)
            {
                var user = UserContext.GetLoginUser();
                var ssid = UserContext.GetUserSessionID();
                // For each warehouse, one task deletes every PUBLIC setting found above by its
                // INV_PS_GUID, running as the current user and session.
                foreach (var whitem in GetWhList())
                {
                    var result = ScopedTask.Run(taskUnity =>
                    {
                        foreach (var pubItem in pubItems)
                        {
                            DeleteOwnerInvSetting(pubItem.INV_PS_GUID, whitem, user, ssid);
                        }
                        return true;
                    });
                }
            }
            // The method returns true whenever it reaches this point. The per-warehouse task
            // results are not inspected.
            return true;
        }



    }
}
