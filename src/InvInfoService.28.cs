/*
 * Handles the review cancellation and line confirmation of inventory adjustments, and the creation
 * or editing of inventory count orders. Adjustment confirmation runs each requested line
 * separately, collects a per-line result, and then moves the header and its Confirmed status row
 * to the overall state computed from the lines. Saving a count writes the header, then rebuilds
 * its status rows and constraint details by deleting and reinserting them. All writes are
 * committed once at the end, through either the newer unit-of-work wrapper or the repository unit
 * of work, as EnableNewUnitWork selects.
 */
using Newtonsoft.Json.Converters;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Dapper;
using Quantum.Framework.EntityFramework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataStruct;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FunctionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MQ;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.StreamProcessService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        public void AdjExamineCancel(string adjId)
        {
            var adj = _inv_adjRepository.GetByID(adjId);
            // Only a New adjustment that is currently reviewed can be un-reviewed, so the checks
            // run before any field is changed.
            if (adj.ADJ_STATUS_SC != InvAdjStatus.New) throw new Exception(C.R("InvInfoService_000448"));
            if (adj.IS_REVIEWED != "Y") throw new Exception(C.R("InvInfoService_000449"));
            adj.IS_REVIEWED = "N";
            adj.REVIEWED_BY = "";
            adj.REVIEWED_DATE = null;
            // The review fields are cleared and audit data filled in before the log entry, so the
            // single commit at the end writes both.
            AutoFillModelData(adj, true);
            operationLog.Log(new OperationInfo
            {
                BussnessId = adjId,
                Operation = SCM.WMS7.Service.OperationLog.Operation.CancelExamine,
                OperationModule = OperationModule.ADJUSTMENT,
                Status = OperationStatus.Success
            });
            _punitOfWork.Commit();
        }
        public List<SyncResult> ConfirmInvAdjDetail(string adjId, string lineIds)
        {
            List<SyncResult> ret = new List<SyncResult>();
            var adj = _inv_adjRepository.GetByID(adjId);

            foreach (var lineId in lineIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList())
            {
                // A failure on one line, including a line id that is not a number, is recorded as
                // IS_OK "N" with the message, and the loop goes on to the next line.
                try
                {
                    this.ExecuteAdjConfirm(adjId, decimal.Parse(lineId));
                    ret.Add(new SyncResult { DATA_ID = adjId, DATA_LINE_ID = lineId, IS_OK = "Y", ERROR_MSG = "" });
                }
                catch (Exception ex)
                {
                    ret.Add(new SyncResult { DATA_ID = adjId, DATA_LINE_ID = lineId, IS_OK = "N", ERROR_MSG = ex.Message.ToString() });
                }
            }
            // The overall status comes from the detail lines after every line has been tried; if
            // it is still New, the header and status row are left untouched and nothing is
            // committed here.
            var sc = GetInvAdjDetailStatus(adjId);
            var userInfo = UserContext.GetLoginUser();
            if (sc != InvAdjStatus.New)
            {
                adj.ADJ_STATUS_SC = sc;
                adj.ADJ_CONFIRM_BY = userInfo.UserID;
                adj.ADJ_CONFIRM_DATE = System.DateTime.Now;
                AutoFillModelData(adj, true);
                _inv_adjRepository.Update(adj);

                // The order must already have a status row with STATUS Confirmed, because the
                // first match is taken by index.
                var adjStatus = _inv_adj_statusRepository.GetByQuery(q => q.ORDER_ID == adjId && q.STATUS == InvAdjStatus.Confirmed).ToList()[0];
                // A partial confirmation restarts the execution window, setting its begin to now
                // and clearing its end.
                if (sc == InvAdjStatus.PartConfirmed)
                {
                    adjStatus.EXECUTE_B_DATE = System.DateTime.Now;
                    adjStatus.EXECUTE_E_DATE = null;
                }
                if (sc == InvAdjStatus.Confirmed)
                {
                    adjStatus.EXECUTE_E_DATE = System.DateTime.Now;
                    // On full confirmation, a missing begin date takes the same value as the end
                    // date, so a single call that confirms every line gives begin equal to end.
                    adjStatus.EXECUTE_B_DATE = adjStatus.EXECUTE_B_DATE == null ? adjStatus.EXECUTE_E_DATE : adjStatus.EXECUTE_B_DATE;
                }
                AutoFillModelData(adjStatus, true);

                _inv_adj_statusRepository.Update(adjStatus);
                operationLog.UdfLog(new UdfOperationInfo
                {
                    BussnessId = adjId,
                    OperationLog = "#确认##更新##流程##状态#",
                    OperationModule = OperationModule.ADJUSTMENT,
                    Status = OperationStatus.Success
                });
                _punitOfWork.Commit();
            }
            // The confirm message is sent when at least one line succeeded, even if the overall
            // status stayed New and no commit was made above.
            if (ret.Any(x => x.IS_OK == "Y"))
            {
                SendInvAdjConfirmMessage(adj);
            }
            return ret;
        }
        /// <summary>
        /// Blocks an adjustment line that comes from an inventory count while a matching hold is
        /// still in Hold or Counting status. It returns without checking when the adjustment or
        /// line is missing, or when the adjustment has no count id.
        /// </summary>
        private void CheckHasHold(string adjId, decimal lineId)
        {
            var adj = _repo.GetByID<inv_adj>(adjId);
            if (adj == null) return;
            if (string.IsNullOrWhiteSpace(adj.INV_COUNT_ID)) return;
            var line = _repo.GetByID<SCM.WMS7.Model.Models.inv_adj_detail>(adjId, lineId);
            if (line == null) return;
            var statuss = new List<int> { InvHoldStatus.Hold.Ordinal(), InvHoldStatus.Counting.Ordinal() };
            var q = new DefaultLambdaExpression<inv_hold>(n => n.EXTERNAL_ORDER_ID == adj.INV_COUNT_ID && statuss.Contains(n.HOLD_STATUS_SC));
            // Owner and SKU always narrow the match. Lot, location, LPN and case narrow it only
            // when the line has a value, so a blank field matches holds with any value there.
            q.Append("OWNER_ID", line.OWNER_ID);
            q.Append("SKU_ID", line.SKU_ID);
            if (!string.IsNullOrWhiteSpace(line.LOT)) q.Append("LOT", line.LOT);
            if (!string.IsNullOrWhiteSpace(line.LOC)) q.Append("LOC", line.LOC);
            if (!string.IsNullOrWhiteSpace(line.LPN_ID)) q.Append("LPN_ID", line.LPN_ID);
            if (!string.IsNullOrWhiteSpace(line.CASE_ID)) q.Append("CASE_ID", line.CASE_ID);
            // Any matching hold raises a business error, which stops the caller's work on this
            // line.
            if (_repo.GetQueryableByQuery<inv_hold>(q.GetExpression()).Any())
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00001"));
            }
        }
                /// <summary>
        /// 生成并保存库存盘点单
        /// </summary>
        public string SaveInvCount(InvCountEditDTO invCountDTO, List<InvCountConstraintDetailEditDTO> constraintList)
        {
            var user = UserContext.GetLoginUser();
            CacheManager cacheMgr = CacheManager.GetCache();
            SCM.RoleManage.DTO.WHConfigQueryDTO whModel = CommonMethod.GetWh(pubunity); ;
            //当前登录仓库
            var wh = CommonHelper.GetWarehouseFromSession();
            
            // The user and session id are read here on the request thread, so the background
            // event-log tasks below use these captured values.
            var userssid = UserContext.GetUserSessionID();
            UnitOfWorkWrap<scmwmsContext> unitWrap = pubunity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            
            if (!String.IsNullOrEmpty(invCountDTO.INVCOUNT_ID))
            {
                //修改

                var model = _inv_countRepository.GetByID(invCountDTO.INVCOUNT_ID);
                // For a dynamic count, the stored dynamic start and end dates overwrite the
                // incoming ones before mapping, so an edit cannot change them.
                if (model.INVCOUNT_TYPE_SC == "DynamicCount"){
                    invCountDTO.DYNAMIC_START_DATE = model.DYNAMIC_START_DATE;
                    invCountDTO.DYNAMIC_END_DATE = model.DYNAMIC_END_DATE;
                }
                WmsAutoMapper.Mapper.Map(invCountDTO, model);

                model.UPDATED_BY = user.UserID;
                model.UPDATED_DATE = DateTime.Now;
                UpdateInvCount(model);
                // The event log is written through ScopedTask and does not join the commit at the
                // end of this method.
                ScopedTask.Run(taskUnity =>
                {
                MessageTool.SaveEventLog("WMS", C.R("库存盘点编辑"), JsonConvert.JsonSerializer(invCountDTO),
                    user, userssid,
                    model.INVCOUNT_ID, model.INVCOUNT_DATE, user.UserName, null, whModel, false, false);
                });
                //保存自定义字段
                pubunity.CR<UdfMethod>(_udfmethod).SaveUdfData(model, invCountDTO, pubunity.CR<WMSUnitOfWork>(_punitOfWork).DataContext);

                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = invCountDTO.INVCOUNT_ID,
                    OperationModule = OperationModule.COUNT,
                    Operation = Operation.Edit
                });
            }
            else
            {
                // A new count always starts as New and takes its id from the number generator's
                // "INV_COUNT" sequence before mapping, so the entity gets that id.
                invCountDTO.INVCOUNT_STATUS_SC = CommonStatus.New;
                inv_count entity = new inv_count();
                invCountDTO.INVCOUNT_ID = _nextNumberGenService.GenNextNumStr("INV_COUNT", null);
                WmsAutoMapper.Mapper.Map(invCountDTO, entity);
                AutoFillModelData(entity, true);
                // The count date is copied from CREATED_DATE only after AutoFillModelData has run,
                // so these two lines must stay in this order.
                entity.INVCOUNT_DATE = entity.CREATED_DATE;
                CreateInvCount(entity);
                ScopedTask.Run(taskUnity =>
                {
                MessageTool.SaveEventLog("WMS", C.R("库存盘点新增"), JsonConvert.JsonSerializer(invCountDTO),
                    user, userssid,
                    entity.INVCOUNT_ID, entity.INVCOUNT_DATE, user.UserName, null, whModel, false, false);
                });
                //保存自定义字段
                pubunity.CR<UdfMethod>(_udfmethod).SaveUdfData(entity, invCountDTO, pubunity.CR<WMSUnitOfWork>(_punitOfWork).DataContext);
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = invCountDTO.INVCOUNT_ID,
                    OperationModule = OperationModule.COUNT,
                    Operation = Operation.New
                });

            }

            //保存单据状态
            _inv_count_statusRepository.Delete(d => d.ORDER_ID == invCountDTO.INVCOUNT_ID);
            // Recount orders (IS_REC_COUNT "Y") use the InvCountStatus constants and all other
            // orders use InvCountFirstStatus. The existing status rows were deleted just above, so
            // each save rebuilds them.
            var fields = typeof(InvCountStatus).GetFields();
            if (invCountDTO.IS_REC_COUNT != "Y"){
                fields = typeof(InvCountFirstStatus).GetFields();
            }
            foreach (FieldInfo field in fields)
            {
                // Constants whose names contain "Part" or "ing" are skipped, so rows are made only
                // for the remaining constants.
                if (!field.Name.Contains("Part") && !field.Name.Contains("ing"))
                {
                    var data = new SCM.WMS7.Model.Models.sys_code_detail();
                    // Each constant's value is looked up as a code under "InvCountStatus".
                    // SYS_CODE must parse as an integer, because it becomes STATUS.
                    data = _sys_code_detailRepository.GetByID("InvCountStatus", field.GetValue(field).ToString());
                    inv_count_status inv_count_status = new inv_count_status()
                    {   
                        GUID = Guid.NewGuid().ToString("N"),
                        WH_ID = wh != null ? wh.WH_GID : string.Empty,
                        ORDER_ID = invCountDTO.INVCOUNT_ID,
                        STATUS = int.Parse(data.SYS_CODE),
                        STATUS_NAME = data.SYS_CODE_DESCR_CH,
                        SEQ_NO = data.SEQ_NO
                    };
                    // The row with code "10" is stamped as already executed by the current user,
                    // with begin and end set to now.
                    if (data.SYS_CODE=="10"){
                        inv_count_status.EXECUTE_BY = user.UserID;
                        inv_count_status.EXECUTE_B_DATE = DateTime.Now;
                        inv_count_status.EXECUTE_E_DATE = DateTime.Now;
                    }
                    AutoFillModelData(inv_count_status, true);
                    // Rows go through the wrapper or the repository according to
                    // EnableNewUnitWork, and the commit below uses the same choice.
                    if (EnableNewUnitWork) unitWrap.Insert(inv_count_status);
                    else _inv_count_statusRepository.Insert(inv_count_status);
                }
            }

            //保存库存限制详情
            _repo.Delete<inv_count_constraint_detail>(d => d.INVCOUNT_ID == invCountDTO.INVCOUNT_ID);
            // The old constraint details were deleted above, so a null or empty list leaves the
            // count with no constraints.
            if (constraintList != null && constraintList.Count > 0)
            {
                foreach (var item in constraintList)
                {
                    // A constraint without its own count id is attached to this count. A
                    // constraint that already has one keeps it.
                    item.INVCOUNT_ID = string.IsNullOrWhiteSpace(item.INVCOUNT_ID) ? invCountDTO.INVCOUNT_ID : item.INVCOUNT_ID;
                    inv_count_constraint_detail inv_count_constraint_detail = new inv_count_constraint_detail();
                    WmsAutoMapper.Mapper.Map(item, inv_count_constraint_detail);
                    AutoFillModelData(inv_count_constraint_detail, true);
                    // ConvertNULL runs after mapping and auto-fill so it applies to the final
                    // field values before the insert.
                    CommonMethod.ConvertNULL(inv_count_constraint_detail);
                    if (EnableNewUnitWork) unitWrap.Insert(inv_count_constraint_detail);
                    else _repo.Insert(inv_count_constraint_detail);
                }
            }
            if (EnableNewUnitWork) unitWrap.Commit();
            else _punitOfWork.Commit();


            // New counts return the generated id, because it was written back into the DTO before
            // saving.
            return invCountDTO.INVCOUNT_ID;
        }
    }
}
