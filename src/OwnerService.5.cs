/*
 * Saves and deletes custom steps of an RP setup, and deletes OP setups, keeping the step rows, the
 * custom udf rows and the setup's RECEIPT_OPERATION_FLOW JSON in line. The public delete methods
 * work through the service's own repository and unit of work. For setups whose OWNER_ID is
 * "PUBLIC", they then repeat the work in every warehouse from GetWhList through ScopedTask.Run.
 * The login user and session id go to a private overload that opens a child container for that
 * warehouse. After a step change, the flow JSON is rebuilt from the step rows, leaving out New,
 * Closed and Cancelled and ordering by SEQ_NO.
 */
using SCM.WMS7.DTO;
#region
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI.Attributes;
using Quantum.FrameWorkCore.WebUI.Error;
using SCM.Application.WEBAPI.Services;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Common.Extensions;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.WMS7.Common;
using Quantum.FrameWorkCore.Enums;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Infrastructure.Core;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.Common.Exceptions;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.FilterRule;
using SCM.WMS7.DTO.Query.WEB;
using SCM.WMS7.Service.Core;
#endregion

namespace SCM.WMS7.Service
{
    public partial class OwnerService : BaseService, IOwnerService
    {
        /// <summary>
        /// Runs inside one warehouse's child container and adds or replaces a custom step for the
        /// RP setup rpudfDto.ORPS_GUID, applying the passed login user and session id first with
        /// SetLogicalLoginUser. It returns string.Empty after the commit. Every other exit returns
        /// the value of C.R for a message key, and those exits do not call Commit.
        /// </summary>
        private string SaveRpSettingUdf(OwnerRPSettingUdfEditDTO rpudfDto, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // The new step goes right after the row whose EXECUTE_STEP_SC is 10, and the same
            // value is used as the SEQ_NO gap.
            var step = 10;

            SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            using (var taskUnity = UnityTool.GetCreateChildContainer(whModel))
            {
                // The unit of work and repository both come from this warehouse's container, so
                // every read and write below uses them rather than the service's own _crud and
                // _unitofWork.
                var _unitofWork1 = taskUnity.Resolve<UnitOfWork<scmwmsContext>>();
                var _crud1 = taskUnity.Resolve<CrudRepositoryBase>();

                var orpsguid = rpudfDto.ORPS_GUID;
                UserContext.GetUserSessionID();
                Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
                _crud1.GetByQuery<owner_rp_setting_udf>(q => q.ORPS_GUID == orpsguid);

                // Rows already holding this description are removed first, so saving the same
                // description again replaces the step instead of adding a second one.
                _crud1.Delete<owner_rp_setting_udf>(q => q.ORPS_GUID == orpsguid && q.EXECUTE_STEP_DESCR == rpudfDto.EXECUTE_STEP_DESCR);
                _crud1.Delete<owner_rp_setting_list>(q => q.ORPS_GUID == orpsguid && q.EXECUTE_STEP_DESCR == rpudfDto.EXECUTE_STEP_DESCR);

                // The remaining steps, not counting the one just removed, feed the new code, the
                // anchor lookup, the SEQ_NO shift and the rebuilt flow.
                var list = _crud1.GetByQuery<owner_rp_setting_list>(q => q.ORPS_GUID == orpsguid && q.EXECUTE_STEP_DESCR != rpudfDto.EXECUTE_STEP_DESCR).ToList();
                // The new code is the highest existing code plus 10, with a floor of 170. For
                // example, a highest code of 120 gives 130, which is raised to 170, while a
                // highest code of 200 gives 210.
                rpudfDto.EXECUTE_STEP_CODE = list.Max(q => q.EXECUTE_STEP_SC) + 10;
                if (rpudfDto.EXECUTE_STEP_CODE < 170)
                {
                    rpudfDto.EXECUTE_STEP_CODE = 170;
                }
                if (list.FirstOrDefault(q => q.EXECUTE_STEP_SC == rpudfDto.EXECUTE_STEP_CODE) != null)
                {
                    return C.R("TradePartner_000008");
                }
                if (list.FirstOrDefault(q => q.EXECUTE_STEP_DESCR == rpudfDto.EXECUTE_STEP_DESCR) != null)
                {
                    return C.R("TradePartner_000009");
                }
                var udfsettingModel = new owner_rp_setting_udf();
                WmsAutoMapper.Mapper.Map(rpudfDto, udfsettingModel);
                udfsettingModel.GUID = Guid.NewGuid().ToString("N");
                udfsettingModel.ORPS_GUID = orpsguid;
                udfsettingModel.WH_ID = whModel.WH_GID;
                AutoFillModelData(udfsettingModel);
                // If no remaining step has code 10, the method returns the message for
                // TradePartner_000010 and nothing is inserted.
                var wmscurrent = list.FirstOrDefault(q => q.EXECUTE_STEP_SC == step);
                if (wmscurrent != null)
                {
                    var seqno = wmscurrent.SEQ_NO;
                    // Every step after the anchor's SEQ_NO moves down by 10, which frees the
                    // slot seqno + 10. For example, with the anchor at 20 and later steps at 30
                    // and 40, these become 40 and 50, and the new step takes 30.
                    foreach (var item in list.Where(q => q.SEQ_NO > seqno).ToList())
                    {
                        item.SEQ_NO = item.SEQ_NO + step;
                        _crud1.Update(item);
                    }
                    // The list row stores the code as an int parsed from the mapped udf row and
                    // takes SEQ_NO seqno + 10, the slot freed by the shift above.
                    var insItem = new owner_rp_setting_list()
                    {
                        EXECUTE_STEP_SC = int.Parse(udfsettingModel.EXECUTE_STEP_CODE),
                        EXECUTE_STEP_DESCR = udfsettingModel.EXECUTE_STEP_DESCR,
                        GUID = Guid.NewGuid().ToString("N"),
                        ORPS_GUID = orpsguid,
                        SEQ_NO = seqno + step,
                        WH_ID = whModel.WH_GID
                    };
                    AutoFillModelData(insItem);
                    _crud1.Insert(insItem);
                    _crud1.Insert(udfsettingModel);
                    // Adding the new row to the in-memory list lets the flow below include it
                    // without reading it back.
                    list.Add(insItem);
                }
                else
                {
                    return C.R("TradePartner_000010");
                }
                var owner_settingModel = _crud1.GetByID<owner_rp_setting>(orpsguid);
                // If the setup row is missing, the step rows are still written, but no flow JSON
                // is updated.
                if (owner_settingModel != null)
                {
                    // All steps except New, Closed and Cancelled go into RECEIPT_OPERATION_FLOW,
                    // ordered by SEQ_NO.
                    var setseq = list.Where(q => q.EXECUTE_STEP_SC != ReceiptStep.New && q.EXECUTE_STEP_SC != CommonStatus.Closed && q.EXECUTE_STEP_SC != CommonStatus.Cancelled).OrderBy(o => o.SEQ_NO).ToList();
                    owner_settingModel.RECEIPT_OPERATION_FLOW = setseq.Select(s => new FlowJsonDTO()
                    {
                        STEP = s.EXECUTE_STEP_SC,
                        STEP_NAME = s.EXECUTE_STEP_DESCR,
                        SEQ_NO = s.SEQ_NO
                    }).ToList().JsonSerializer();
                    _crud1.Update(owner_settingModel);
                }

                // One commit covers the deletes, the SEQ_NO shifts, both inserts and the flow
                // update.
                _unitofWork1.Commit(true);
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes custom RP steps by a comma-separated list of udf GUIDs, skipping empty entries,
        /// so "a,,b" handles two GUIDs. Each GUID gets its own SyncResult. Any exception inside the
        /// loop becomes an "N" result carrying ex.Message, and the loop moves on to the next GUID.
        /// </summary>
        public List<SyncResult> DeleteRpSettingUdf(string guids)
        {
            var guidList = guids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var resultList = new List<SyncResult>();
            foreach (var guid in guidList)
            {
                try
                {
                    var udfModel = _crud.GetByID<owner_rp_setting_udf>(guid);
                    if (udfModel != null)
                    {
                        // A non-empty text from CheckOwnereFlowDelete is thrown, which turns it
                        // into this GUID's "N" result before anything is deleted.
                        var chk = CheckOwnereFlowDelete("RP", new List<string>() { udfModel.ORPS_GUID }, udfModel.EXECUTE_STEP_CODE);
                        if (!string.IsNullOrEmpty(chk))
                        {
                            throw new Exception(chk + C.R(" TradePartner_000011"));
                        }
                        // Step rows are matched to the udf row by ORPS_GUID and description.
                        var listModel = _crud.GetByQuery<owner_rp_setting_list>(q => q.ORPS_GUID == udfModel.ORPS_GUID && q.EXECUTE_STEP_DESCR == udfModel.EXECUTE_STEP_DESCR);
                        foreach (var item in listModel)
                        {
                            _crud.Delete(item);
                        }
                        _crud.Delete(udfModel);
                        _unitofWork.Commit(true);
                    }
                    var owner_settingModel = _crud.GetByID<owner_rp_setting>(udfModel.ORPS_GUID);
                    if (owner_settingModel != null)
                    {
                        // The flow is rebuilt from all remaining steps except New, Closed and
                        // Cancelled, ordered by SEQ_NO. This filter matches the one used when
                        // saving.
                        var setseq = _crud.GetByQuery<owner_rp_setting_list>(q => q.ORPS_GUID == udfModel.ORPS_GUID && q.EXECUTE_STEP_SC != ReceiptStep.New && q.EXECUTE_STEP_SC != CommonStatus.Closed && q.EXECUTE_STEP_SC != CommonStatus.Cancelled).OrderBy(o => o.SEQ_NO).ToList();
                        owner_settingModel.RECEIPT_OPERATION_FLOW = setseq.Select(s => new FlowJsonDTO()
                        {
                            STEP = s.EXECUTE_STEP_SC,
                            STEP_NAME = s.EXECUTE_STEP_DESCR,
                            SEQ_NO = s.SEQ_NO
                        }).ToList().JsonSerializer();
                        _crud.Update(owner_settingModel);
                    }
                    // This second commit saves the rebuilt flow; the deletes were already
                    // committed before the step query above.
                    _unitofWork.Commit(true);
                    // Only a PUBLIC setup is pushed to the warehouses. The user and session id are
                    // read here and handed to each task, which applies them again inside its own
                    // container.
                    if (owner_settingModel?.OWNER_ID == "PUBLIC")
                    {
                        var user = UserContext.GetLoginUser();
                        var userssid = UserContext.GetUserSessionID();
                        foreach (var whitem in GetWhList())
                        {
                            // Each warehouse gets its own task. Its SyncResult list is not added
                            // to resultList, so the result for this GUID reflects only the
                            // service's own repository.
                            ScopedTask.Run(taskUnity => DeleteRpSettingUdf(udfModel, whitem, user, userssid));
                        }
                    }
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
        /// Warehouse-side delete for one udf row, matched by ORPS_GUID and EXECUTE_STEP_DESCR. The
        /// deletes are committed before the step rows are queried, so the rebuilt flow no longer
        /// lists the removed step. Any exception is caught and returned as a single "N" entry.
        /// </summary>
        private List<SyncResult> DeleteRpSettingUdf(owner_rp_setting_udf item, RoleManage.DTO.WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            using (var taskUnity = UnityTool.GetCreateChildContainer(whModel))
            {
                var _unitofWork1 = taskUnity.Resolve<UnitOfWork<scmwmsContext>>();
                var _crud1 = taskUnity.Resolve<CrudRepositoryBase>();

                var resultList = new List<SyncResult>();
                try
                {
                    _crud1.Delete<owner_rp_setting_udf>(q => q.ORPS_GUID == item.ORPS_GUID && q.EXECUTE_STEP_DESCR == item.EXECUTE_STEP_DESCR);
                    _crud1.Delete<owner_rp_setting_list>(q => q.ORPS_GUID == item.ORPS_GUID && q.EXECUTE_STEP_DESCR == item.EXECUTE_STEP_DESCR);
                    _unitofWork1.Commit(true);

                    var owner_settingModel = _crud1.GetByID<owner_rp_setting>(item.ORPS_GUID);
                    if (owner_settingModel != null)
                    {
                        var setseq = _crud1.GetByQuery<owner_rp_setting_list>(q => q.ORPS_GUID == item.ORPS_GUID && q.EXECUTE_STEP_SC != ReceiptStep.New && q.EXECUTE_STEP_SC != CommonStatus.Closed && q.EXECUTE_STEP_SC != CommonStatus.Cancelled).OrderBy(o => o.SEQ_NO).ToList();
                        owner_settingModel.RECEIPT_OPERATION_FLOW = setseq.Select(s => new FlowJsonDTO()
                        {
                            STEP = s.EXECUTE_STEP_SC,
                            STEP_NAME = s.EXECUTE_STEP_DESCR,
                            SEQ_NO = s.SEQ_NO
                        }).ToList().JsonSerializer();
                        _crud1.Update(owner_settingModel);
                    }
                    _unitofWork1.Commit(true);
                    resultList.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("TradePartner_000012") });
                }
                catch (Exception ex)
                {
                    resultList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("TradePartner_000013"), ex.Message) });
                }

                return resultList;
            }
        }

        /// <summary>
        /// Each of these three queries passes its search parameters straight to
        /// _baseDataEx.GetQueryModeList with its own entity and DTO types.
        /// </summary>
        public List<OwnerRPSettingFilterEditDTO> GetOwnerRPSettingFilterEditByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<owner_rp_setting_filter, OwnerRPSettingFilterEditDTO>(seachParameters);
        }

        public List<OwnerRPSettingListQueryDTO> GetOwnerRPSettingListQueryByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<owner_rp_setting_list, OwnerRPSettingListQueryDTO>(searchParameters);
        }

        public List<OwnerOPSettingQueryDTO> GetOwnerOPSettingQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<owner_op_setting, OwnerOPSettingQueryDTO>(seachParameters);
        }

        /// <summary>
        /// Deletes OP setups whose ids are the first element of each key array in keyValues. The
        /// check runs before any delete, and a non-empty result is thrown, so a failed check leaves
        /// every setup in place. It returns true whenever it does not throw.
        /// </summary>
        public bool DeleteOwnerOpSetting(List<object[]> keyValues)
        {
            var ids = new List<string>();
            for (var i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }
            var chk = CheckOwnereFlowDelete("OP", ids);
            var ownerOpSetting = _crud.GetByQuery<owner_op_setting>(q => ids.Contains(q.OOPS_GUID));
            if (!string.IsNullOrEmpty(chk))
            {
                throw new Exception(chk);
            }
            // 级联删除过滤规则+步骤
            _crud.Delete<owner_op_setting_filter>(d => ids.Contains(d.OOPS_GUID));
            _crud.Delete<owner_op_setting_list>(d => ids.Contains(d.OOPS_GUID));
            _crud.Delete<owner_op_setting>(d => ids.Contains(d.OOPS_GUID));
            _crud.Delete<owner_op_setting_udf>(d => ids.Contains(d.OOPS_GUID));
            // A single commit covers all four deletes. The two caches are cleared only after it,
            // so the next read loads data without the removed setups.
            _unitofWork.Commit(true);
            CacheMethod.ClearCache<owner_op_setting>(true);
            CacheMethod.ClearCache<owner_op_setting_list>(true);
            // Every PUBLIC setup in the selection is deleted in the warehouses too.
            var pubitems = ownerOpSetting.Where(f => f.OWNER_ID == "PUBLIC").ToList();
            if (pubitems.Count > 0)
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    // One task per warehouse deletes every PUBLIC setup in the selection there in
                    // turn, through the overload taking the warehouse, user and session id. The
                    // value that overload returns is not checked here.
                    ScopedTask.Run(taskUnity =>
                    {
                        foreach (var pubitem in pubitems)
                        {
                            DeleteOwnerOpSetting(pubitem.OOPS_GUID, item, user, userssid);
                        }
                        return true;
                    });
                }
            }
            return true;
        }
    }
}
