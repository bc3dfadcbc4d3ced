/*
 * Confirms stock-count lines and turns their counted differences into follow-up documents. Both
 * public methods check each selected line with CheckInvCountStatus, mark lines with no difference
 * Confirmed at once, and collect the rest. Inside one database transaction they then release
 * holds, commit the unit-of-work wrapper, generate documents for the differing lines through
 * GenConfirmInvCount, update the count's confirmed status and commit again. Each line's outcome is
 * a SyncResult whose IS_OK and DATA_ID values are tallied into a summary message and an
 * operation-log entry. A non-empty return string reports failures, while ResultStr gets the
 * success text only when no line failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.CommonCodes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.OperationLog;
using OperationModule = SCM.WMS7.Service.OperationLog.OperationModule;
using SCM.WMS7.DTO.Mode;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.BaseData;
using System.Data;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.WebUI;
using WebUIHelper = Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 盘点单提交
        /// </summary>
        public string ConfirmInvCount(string countId, ref string ResultStr, string detailType = InvCountType.FST)
        {
            // res stays empty unless at least one line fails its check, so an empty return with
            // ResultStr filled means every line went through.
            string res = string.Empty;
            CrudRepositoryBase crudRepositoryBase = pubunity.Resolve<CrudRepositoryBase>();

            var inv_count = _inv_countRepository.GetByID(countId);

            // The count rule is passed to both hold-release calls inside the transaction below.
            var inv_countrule = crudRepositoryBase.GetByID<inv_count_rule>(inv_count.INVCOUNT_RULE_ID);
            var wms = pubunity.Resolve<UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
            var _invholdService = pubunity.Resolve<InvHoldService>();
            List<SyncResult> syncResults = new List<SyncResult>();
            //查询盘点差异行
            var whconfig = pubunity.Resolve<WHConfigQueryDTO>();
            // Only lines of this count with the requested detail type are confirmed; detailType
            // defaults to InvCountType.FST.
            var counts = _inv_count_detailRepository.GetByQuery(q => q.INVCOUNT_ID == countId && q.INVCOUNT_DETAIL_TYPE == detailType);
            // DateTime.MinValue is the default of an unset DateTime, so the three date fields are
            // normalised to null before the lines are updated or used to generate documents.
            counts.ForEach(p =>
            {
                if (p.EXPIRE_DATE == DateTime.MinValue) p.EXPIRE_DATE = null;
                if (p.PRODUCE_DATE == DateTime.MinValue) p.PRODUCE_DATE = null;
                if (p.RECEIPT_DATE == DateTime.MinValue) p.RECEIPT_DATE = null;
            });
            // invCountDetails gets only lines that passed the check and have a non-zero
            // difference; updateInvCountDetails gets every line examined and supplies the total in
            // the summary.
            List<inv_count_detail> invCountDetails = new List<inv_count_detail>();
            List<inv_count_detail> updateInvCountDetails = new List<inv_count_detail>();
            foreach (inv_count_detail invCountDetail in counts)
            {
                // A line that fails the check is only recorded as a failed result; it is neither
                // updated nor used to generate a document.
                SyncResult item = CheckInvCountStatus(inv_count, invCountDetail);
                if (item.IS_OK == "Y")
                {
                    // A zero difference needs no document: the result is tagged NOT_BUILD_ORDER
                    // with IS_OK still "Y", so it is counted in nobuildorder, and the line is set
                    // to Confirmed immediately.
                    if (invCountDetail.DIFF_QTY == 0)
                    {
                        item.DATA_ID = "NOT_BUILD_ORDER";
                        item.ERROR_MSG = WebUIHelper.R("InvInfoService_000499");
                        syncResults.Add(item);
                        invCountDetail.INVCOUNT_STATUS_SC = InvCountStatus.Confirmed;
                        this.AutoFillModelData(invCountDetail, true);
                        UpdateInvCountDetail(invCountDetail);
                    }
                    else
                    {
                        invCountDetails.Add(invCountDetail);
                    }
                }
                else
                {
                    syncResults.Add(item);
                }
                // Passed and failed lines are both added, so the summary's total equals the number
                // of lines examined.
                updateInvCountDetails.Add(invCountDetail);
            }
            //提交
            using (var _trans = _punitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // Order matters here: holds are released and committed first, documents are
                // generated next, and the count status is updated last; any exception in between
                // rolls the transaction back.
                try
                {
                    //解冻
                    UnHolodInvs(InvCountStatus.Confirmed, _invholdService, inv_countrule, inv_count);
                    //提交库存
                    wms.ResetCommit();
                    // Commits the hold release through the wrapper before any documents are
                    // generated.
                    wms.Commit();

                    //并且根据盘点品项差异，自动创建出入库单
                    if (invCountDetails.Count > 0)
                    {
                        // The SyncResults returned here are tallied below by their DATA_ID values
                        // "InBound", "OutBound" and "ADJ".
                        syncResults.AddRange(GenConfirmInvCount(detailType, countId, invCountDetails));
                    }
                    //更新盘点单状态
                    UnHolodInvsExceptInvAdjWhenTransferConfirm(InvCountStatus.Confirmed, _invholdService, inv_countrule, inv_count, null);

                    // Runs after document generation so the status reflects the lines confirmed in
                    // this call.
                    UpdateInvCountConfirmedStatus(inv_count, detailType);

                    wms.ResetCommit();
                    wms.Commit();
                    // The database transaction is committed only after both wrapper commits have
                    // succeeded.
                    _trans.Commit();
                }
                catch (Exception ec)
                {
                    try
                    {
                        // Pending wrapper work is discarded before the rollback; a failure while
                        // rolling back is only logged at debug level, so the original exception is
                        // the one that propagates.
                        wms.Reset();
                        _trans.Rollback();
                    }
                    catch (Exception ecs)
                    {
                        LogEx.LogDebug(ecs.Message);
                    }
                    throw ec;
                }
            }

            // Reached only after a successful commit, because any exception above leaves the
            // method. The event group key joins the warehouse id and the count id with "|".
            DTO_LOGIN_USER_INFO loginUserInfo = UserContext.GetLoginUser();
            //日志
            MessageTool.SaveEventLog(
                 sysId: "WMS",
                 eventCode: "盘点提交完成",
                 serializeString: Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new { countId = countId, warehouseID = whconfig.WH_GID }),
                 loginUser: loginUserInfo,
                 userssid: UserContext.GetUserSessionID(),
                 ttId: loginUserInfo?.TTID,
                 createBy: string.Empty,
                 group: whconfig.WH_GID + "|" + countId,
                 billId: countId
                );
            //完成

            var faillist = syncResults.Where(w => w.IS_OK == "N").ToList();
            // Document tallies count only successful results, matched by their DATA_ID tag.
            var outOrders = syncResults.Where(w => w.DATA_ID == "OutBound" && w.IS_OK == "Y").ToList();
            var inOrder = syncResults.Where(w => w.DATA_ID == "InBound" && w.IS_OK == "Y").ToList();
            var adjorder = syncResults.Where(w => w.DATA_ID == "ADJ" && w.IS_OK == "Y").ToList();
            var nobuildorder = syncResults.Where(w => w.DATA_ID == "NOT_BUILD_ORDER" && w.IS_OK == "Y").ToList();
            // Adjustments are counted by summing SucCount rather than counting results, so one ADJ
            // result can stand for several adjusted lines; an empty list sums to 0.
            int? adjCount = adjorder?.Sum(a => a.SucCount);

            // Example: 5 lines, of which 1 fails the check and 2 have no difference, give total 5,
            // succeeded 4, failed 1 and no-document 2; only the first failure's message is shown.
            if (faillist.Count > 0)
            {
                res = string.Format(WebUIHelper.R("InvInfoService_000500"), updateInvCountDetails.Count, updateInvCountDetails.Count - faillist.Count, faillist.Count, faillist.First().ERROR_MSG, inOrder.Count, outOrders.Count, adjCount, nobuildorder.Count);
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    IsCommit = true,
                    BussnessId = countId,
                    OperationModule = Service.OperationLog.OperationModule.COUNT,
                    OperationLog = $"#全部提交##本次共执行数据#:{updateInvCountDetails.Count}#行##成功#:{updateInvCountDetails.Count - faillist.Count}#失败#:{faillist.Count}#生成##入库单#:{inOrder.Count}#出库单#:{outOrders.Count}#调整单#:{adjCount}#无需调整明细#:{nobuildorder.Count}"
                });
                //提示错误信息
            }
            else
            {
                // On full success the message goes to ResultStr, and res is returned empty.
                ResultStr = string.Format(WebUIHelper.R("InvInfoService_000501"), updateInvCountDetails.Count, inOrder.Count, outOrders.Count, adjCount, nobuildorder.Count);
                //生成消息 
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    IsCommit = true,
                    BussnessId = countId,
                    OperationModule = Service.OperationLog.OperationModule.COUNT,
                    OperationLog = $"#全部提交##本次共执行数据#:{updateInvCountDetails.Count}#行##生成##入库单#:{inOrder.Count}#出库单#:{outOrders.Count}#调整单#:{adjCount}#无需调整明细#:{nobuildorder.Count}"
                });
            }

            return res;
        }
        /// <summary>
        /// 盘点批次提交
        /// </summary>
        /// <param name="detailType">盘点明细类型</param>
        /// <param name="countId">盘点单ID</param>
        /// <param name="lineIds">盘点明细行号，用逗号分隔</param>
        /// <param name="ResultStr">成功时的提示信息</param>
        /// <returns></returns>
        public string ConfirmInvCountDetail(string detailType, string countId, string lineIds, ref string ResultStr)
        {
            // "1,3,,5" yields "1", "3" and "5"; each is parsed with decimal.Parse, so a
            // non-numeric entry throws before the transaction starts. A repeated id is fetched and
            // counted once per occurrence.
            List<string> ids = lineIds.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();

            List<SyncResult> syncResults = new List<SyncResult>();
            List<inv_count_detail> invCountDetails = new List<inv_count_detail>();
            //盘点单

            var inv_count = _inv_countRepository.GetByID(countId);
            //盘点规则
            var inv_countrule = pubunity.Resolve<CrudRepositoryBase>().GetByID<inv_count_rule>(inv_count?.INVCOUNT_RULE_ID);
            var wms = pubunity.Resolve<UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
            var _invholdService = pubunity.Resolve<InvHoldService>();

            List<inv_count_detail> updateInvCountDetails = new List<inv_count_detail>();
            foreach (var item in ids)
            {
                var dec = decimal.Parse(item);
                // Detail lines are looked up by count id plus line number.
                var inv_count_detail = _inv_count_detailRepository.GetByID(countId, dec);
                var check = CheckInvCountStatus(inv_count, inv_count_detail);
                if (check.IS_OK == "Y")
                {
                    if (inv_count_detail.DIFF_QTY == 0)
                    {
                        check.DATA_ID = "NOT_BUILD_ORDER";
                        check.ERROR_MSG = WebUIHelper.R("InvInfoService_000499");
                        syncResults.Add(check);
                        inv_count_detail.INVCOUNT_STATUS_SC = InvCountStatus.Confirmed;
                        this.AutoFillModelData(inv_count_detail, true);
                        UpdateInvCountDetail(inv_count_detail);
                    }
                    else
                    {
                        invCountDetails.Add(inv_count_detail);
                    }
                }
                else
                {
                    syncResults.Add(check);
                }
                updateInvCountDetails.Add(inv_count_detail);
            }

            // Unlike ConfirmInvCount, this path opens the transaction with the default isolation
            // level, does not normalise MinValue dates, does not call
            // UnHolodInvsExceptInvAdjWhenTransferConfirm and writes no event log.
            using (var trans = _punitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //解冻
                    UnHolodInvs(InvCountStatus.Confirmed, _invholdService, inv_countrule, inv_count);
                    //提交库存
                    wms.ResetCommit();
                    wms.Commit();

                    if (invCountDetails.Count > 0)
                    {
                        // Only lines that passed the check with a non-zero difference get
                        // documents generated.
                        syncResults.AddRange(GenConfirmInvCount(detailType, countId, invCountDetails));
                    }
                    UpdateInvCountConfirmedStatus(inv_count, detailType);

                    wms.ResetCommit();
                    wms.Commit();
                    // Committed after both wrapper commits; any earlier exception leads to the
                    // catch below.
                    trans.Commit();
                }
                catch (Exception ec)
                {
                    try
                    {
                        // Pending wrapper work is discarded and the transaction rolled back; a
                        // failure in either is logged at debug level and the original exception is
                        // rethrown.
                        wms.Reset();
                        trans.Rollback();
                    }
                    catch (Exception ecs)
                    {
                        LogEx.LogDebug(ecs.Message);
                    }

                    throw ec;
                }
            }

            var faillist = syncResults.Where(w => w.IS_OK == "N").ToList();
            var outOrders = syncResults.Where(w => w.DATA_ID == "OutBound" && w.IS_OK == "Y").ToList();
            var inOrder = syncResults.Where(w => w.DATA_ID == "InBound" && w.IS_OK == "Y").ToList();
            var adjOrders = syncResults.Where(w => w.DATA_ID == "ADJ" && w.IS_OK == "Y").ToList();
            var nobuildorder = syncResults.Where(w => w.DATA_ID == "NOT_BUILD_ORDER" && w.IS_OK == "Y").ToList();
            // As in ConfirmInvCount, adjustments are totalled from SucCount, and an empty list
            // gives 0.
            int? adjCount = adjOrders?.Sum(a => a.SucCount);
            string res = string.Empty;
            // The summary uses the same resource texts as ConfirmInvCount; the log entry is tagged
            // as a partial submit.
            if (faillist.Count > 0)
            {
                res = string.Format(WebUIHelper.R("InvInfoService_000500"), updateInvCountDetails.Count, updateInvCountDetails.Count - faillist.Count, faillist.Count, faillist.First().ERROR_MSG, inOrder.Count, outOrders.Count, adjCount, nobuildorder.Count);
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    IsCommit = true,
                    BussnessId = countId,
                    OperationModule = Service.OperationLog.OperationModule.COUNT,
                    OperationLog = $"#部分提交##本次共执行数据#:{updateInvCountDetails.Count}#行##成功#:{updateInvCountDetails.Count - faillist.Count}#失败#:{faillist.Count}#生成##入库单#:{inOrder.Count}#出库单#:{outOrders.Count}#调整单#:{adjCount}#无需调整明细#:{nobuildorder.Count}"
                });
                //提示错误信息
            }
            else
            {
                ResultStr = string.Format(WebUIHelper.R("InvInfoService_000501"), updateInvCountDetails.Count, inOrder.Count, outOrders.Count, adjCount, nobuildorder.Count);
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    IsCommit = true,
                    BussnessId = countId,
                    OperationModule = Service.OperationLog.OperationModule.COUNT,
                    OperationLog = $"#部分提交##本次共执行数据#:{updateInvCountDetails.Count}#行##生成##入库单#:{inOrder.Count}#出库单#:{outOrders.Count}#调整单#:{adjCount}#无需调整明细#:{nobuildorder.Count}"
                });
                //生成消息
            }

            return res;
        }



        /// <summary>检查盘点单是否可以提交</summary>
        /// <param name="invcountmodel"></param>
        /// <returns></returns>
        private SyncResult CheckInvCountStatus(inv_count invcountmodel, inv_count_detail invDetailModel)
        {
            // A non-null message marks the line as failing the check; the rules depend on the
            // line's status and on the count's IS_REC_COUNT flag.
            string MsgString = null;
            // A line that is already Confirmed or Closed always fails, whatever the count type.
            if (invDetailModel.INVCOUNT_STATUS_SC == InvCountStatus.Confirmed || invDetailModel.INVCOUNT_STATUS_SC == InvCountStatus.Closed)
            {
                MsgString = WebUIHelper.R("InvInfoService_000504");
            }
            else
            {
                // For a recount count, a Counted line passes only when HasIntCountDifference
                // reports a difference on the FST lines; any other status that is not Confirmed or
                // Closed passes.
                if (invcountmodel.IS_REC_COUNT == "Y")
                {
                    if (invDetailModel.INVCOUNT_STATUS_SC == SCM.WMS7.DTO.Enum.InvCountStatus.Counted)
                    {
                        //判断有没有盘点差异 先初盘提交
                        if (!HasIntCountDifference(invcountmodel.INVCOUNT_ID, SCM.WMS7.DTO.Enum.InvCountType.FST))
                        {
                            MsgString = WebUIHelper.R("InvInfoService_000505");
                        }
                    }
                }
                else
                {
                    // Without a recount, only lines in Counted status pass.
                    if (invDetailModel.INVCOUNT_STATUS_SC != SCM.WMS7.DTO.Enum.InvCountStatus.Counted)
                    {
                        MsgString = WebUIHelper.R("InvInfoService_000506");
                    }
                }
            }

            // DATA_ID is left unset; callers tag passing results themselves.
            return new SyncResult { IS_OK = string.IsNullOrEmpty(MsgString) ? "Y" : "N", ERROR_MSG = MsgString };
        }

        /// <summary>
        /// Releases the count's holds at the step when the rule holds stock and releases it at the
        /// status transfer: UnHolodWhenTransferConfirm, which keeps them held on Confirmed once a count
        /// adjustment exists.
        /// </summary>
        private void UnHolodInvsExceptInvAdjWhenTransferConfirm(int step, InvHoldService invHoldService, inv_count_rule rule, inv_count invCount, List<decimal> detailLines)
        {
            // UNHOLD_TIME is stored as the string form of the enum's ordinal, so it is compared
            // with Transfer.Ordinal().ToString(); holds must also be enabled on the rule.
            if (rule.IS_INV_HOLD == "Y" && rule.UNHOLD_TIME == UnholdTime.Transfer.Ordinal().ToString())
            {
                // detailLines is passed through unchanged; ConfirmInvCount passes null.
                UnHolodWhenTransferConfirm(step, invHoldService, invCount, detailLines);
            }
        }
    }
}
