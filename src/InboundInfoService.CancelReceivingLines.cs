/*
 * Cancels the receipt of a batch of receipt history rows from one receipt and returns a success or
 * failure result for each row. The method loads, in one shared scope, every related record it will
 * need: receipt lines and lots, putaway details and tasks, QC details, locations, LPN lines,
 * process steps and validation details. It then cancels each history row in its own child scope
 * and transaction, so one failing row does not undo the others. After the loop it queues the event
 * logs for async sending and records a receipt operation whose message depends on how many rows
 * succeeded. GetValidateDetails and CancelValidateDetail load, and then per row delete, the
 * receipt validation rows for the row's SKU.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.ExceptionHandling;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WebAppIndexData;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Dapper.SqlMapper;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 收货管理--取消收货

        /// <summary>
        /// 取消收货(返回取消收货结果)
        /// </summary>
        /// <param name="obj"></param>
        private List<SyncResult> CancelReceivingLines(
            object obj,
            DTO_LOGIN_USER_INFO loginUser,
            string userssid,
            List<putaway_task_detail> cancelTasks,
            WHConfigQueryDTO wh = null)
        {
            // Sets the login user for this call before any work context is resolved.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> result = new List<SyncResult>();
            // obj must be a non-empty List<receipt_detail_history> for a single receipt: the
            // receipt id and owner are taken from its first row only.
            List<receipt_detail_history> data = obj as List<receipt_detail_history>;
            // wh is passed by ref so the call can fill it in. The same wh is then used for every
            // child scope and for ReceiptOperationNew.
            using (IWorkContextScope scope =
                UnityTool.GetCreateChildContainer(ref wh))
            {
                IWmsWorkContext workContext = scope.WorkContext as IWmsWorkContext;
                UnitOfWork<scmwmsContext> unitOfWork =
                    workContext.Resolve<UnitOfWork<scmwmsContext>>();
                string receiptid = data.First().RECEIPT_ID;
                // The owner's SYS-10055 setting is read once here and handed to every per-row
                // cancel.
                owner_work_setting cancelReceivingLineSetting = CacheMethod.
                    GetSetting("SYS-10055", data.First().OWNER_ID, workContext);
                // Only process steps from Receiving through Putaway, ordered by SEQ_NO, are loaded
                // and shared by all rows.
                List<receipt_process_list> processList = unitOfWork.DataContext.
                    receipt_process_list.AsNoTracking().
                    Where(n => n.RECEIPT_ID == receiptid &&
                    n.EXECUTE_RPSTEP_SC >= ReceiptStep.Receiving &&
                    n.EXECUTE_RPSTEP_SC <= ReceiptStep.Putaway).OrderBy(n => n.SEQ_NO).ToList();
                List<decimal> receiptlineids = data.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
                List<receipt_detail> pos = unitOfWork.DataContext.receipt_detail.AsNoTracking().
                    Where(w => w.RECEIPT_ID == receiptid && receiptlineids.Contains(w.LINE_ID)).ToList();
                List<receipt_detail_lot> posLots = unitOfWork.DataContext.receipt_detail_lot.AsNoTracking().
                    Where(w => w.RECEIPT_ID == receiptid && receiptlineids.Contains(w.LINE_ID)).ToList();
                // Putaway data is looked up only for rows flagged IS_GENERATE_PT = "Y". Putaway
                // details match on FROM_GUID = row GUID, and tasks are then found through the
                // details' LINE_ID values.
                List<string> ptguids = data.Where(w => w.IS_GENERATE_PT == "Y").Select(s => s.GUID).ToList();
                List<putaway_detail> ptdetails = new List<putaway_detail>();
                List<putaway_task_detail> pttasks = new List<putaway_task_detail>();
                if (ptguids.Count > 0)
                {
                    ptdetails = unitOfWork.DataContext.putaway_detail.AsNoTracking().
                        Where(w => ptguids.Contains(w.FROM_GUID)).ToList();
                    List<decimal> ptlineids = ptdetails.Select(s => s.LINE_ID).Distinct().ToList();
                    pttasks = unitOfWork.DataContext.putaway_task_detail.AsNoTracking().
                        Where(w => w.RECEIPT_ID == receiptid && ptlineids.Contains(w.PT_LINE_ID)).ToList();
                }
                // QC details are loaded only for rows flagged IS_GENERATE_QC = "Y", matched by
                // RECEIVED_ID = row GUID.
                List<string> qcguids = data.Where(w => w.IS_GENERATE_QC == "Y").Select(s => s.GUID).ToList();
                List<qc_detail> qcdetails = new List<qc_detail>();
                if (qcguids.Count > 0)
                {
                    qcdetails = unitOfWork.DataContext.qc_detail.AsNoTracking().
                        Where(w => w.RECEIPT_ID == receiptid && qcguids.Contains(w.RECEIVED_ID)).ToList();
                }
                List<string> locs = data.Select(s => s.LOC).Distinct().ToList();
                List<location> locations = unitOfWork.DataContext.locations.AsNoTracking().
                    Where(w => locs.Contains(w.LOC)).ToList();

                // Only rows that carry an RDL_LINE_ID have a receipt_detail_lpn line to pass on,
                // so the query is skipped when there are none.
                List<receipt_detail_history> rdlDatas = data.
                Where(w => !string.IsNullOrEmpty(w.RDL_LINE_ID)).ToList();
                List<string> rdlLineids = rdlDatas.Select(s => s.RDL_LINE_ID).ToList();
                List<receipt_detail_lpn> rdls = new List<receipt_detail_lpn>();
                if (rdlDatas.Count > 0)
                {
                    rdls = unitOfWork.DataContext.receipt_detail_lpn.AsNoTracking().
                        Where(w => w.RECEIPT_ID == receiptid && rdlLineids.Contains(w.LINE_ID)).ToList();
                }
                List<string> guids = data.Select(s => s.GUID).ToList();
                List<string> skuids = pos.Select(n => n.SKU_ID).Distinct().ToList();
                // Validation details are loaded once for all SKUs of the affected receipt lines.
                // CancelValidateDetail then removes entries from this list as rows are processed.
                List<receipt_validation_detail> validateDetails = GetValidateDetails(receiptid, skuids, unitOfWork);

                foreach (var item in data)
                {
                    // Each row gets its own child container, unit of work and ReadCommitted
                    // transaction, so a failure rolls back only that row and the loop moves on.
                    using (IWorkContextScope childscope =
                        UnityTool.GetCreateChildContainer(ref wh))
                    {
                        IWmsWorkContext childworkContext = childscope.WorkContext as IWmsWorkContext;
                        IInboundReceivingFunction childinboundReceivingFunction =
                            childworkContext.Resolve<IInboundReceivingFunction>();
                        UnitOfWork<scmwmsContext> childunitOfWork =
                            childworkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        MessageTool childmessageTool = childworkContext.Resolve<MessageTool>();
                        childmessageTool.RegisterStandardPostEventCode(
                            StandardPostEventCode.IN_POST_CANCEL_RECEIVING_HISTORY);
                        using (var childtran = childunitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                // The preloaded lists are filtered per row in memory. For example,
                                // a row with GUID g gets only the putaway details with FROM_GUID g
                                // and the tasks whose PT_LINE_ID is one of those details'
                                // LINE_IDs.
                                receipt_detail po = pos.FirstOrDefault(f => f.LINE_ID == item.RECEIPT_LINE_ID);
                                List<putaway_detail> ptDs =
                                    ptdetails.Where(w => w.FROM_GUID == item.GUID).ToList();
                                List<decimal> ptlineids = ptDs.Select(s => s.LINE_ID).ToList();
                                List<receipt_serial_detail_history> rsdsList = childunitOfWork.DataContext.
                                    receipt_serial_detail_history.
                                    Where(n => guids.Contains(n.RDH_GUID)).ToList();
                                childinboundReceivingFunction.
                                    CancelReceiving(
                                    childworkContext,
                                    childunitOfWork,
                                    item,
                                    cancelTasks,
                                    po,
                                    posLots.FirstOrDefault(f => f.LINE_ID == item.RECEIPT_LINE_ID),
                                    ptDs,
                                    pttasks.Where(w => ptlineids.Contains(w.PT_LINE_ID)).ToList(),
                                    qcdetails.FirstOrDefault(f => f.RECEIVED_ID == item.GUID),
                                    locations.FirstOrDefault(f => f.LOC == item.LOC),
                                    cancelReceivingLineSetting,
                                    processList,
                                    rsdsList,
                                    rdls.FirstOrDefault(f => f.LINE_ID == item.RDL_LINE_ID),
                                    wh);
                                // The event log is saved inside the transaction, so it is
                                // committed or rolled back together with the cancel.
                                childmessageTool.SaveStandardPostEventLog(
                                item.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(),
                                item.GUID, item.RECEIPT_ID);
                                childunitOfWork.Commit(true);
                                CancelValidateDetail(item, validateDetails, unitOfWork);
                                childunitOfWork.Commit(true);

                                childtran.Commit();
                                // The in-memory receipt line is reduced by the cancelled quantity,
                                // so a later history row on the same line is handed the lowered
                                // RECEIVED_QTY. For example, 10 received with 4 cancelled leaves
                                // 6.
                                po.RECEIVED_QTY = CommonMethod.GetDecReduce(po.RECEIVED_QTY, item.RECEIVED_QTY);

                                result.Add(new SyncResult()
                                {
                                    DATA_ID = item.RECEIPT_ID,
                                    DATA_LINE_ID = item.RECEIPT_LINE_ID.ToString(),
                                    IS_OK = "Y",
                                    ERROR_MSG = ""
                                });
                            }
                            catch (Exception ex)
                            {
                                // The exception is written to the text log before rollback. Its
                                // message is returned in the row's result instead of being
                                // rethrown.
                                CommonMethod.InsertTxt(ex.JsonSerializer(), "", true);
                                childtran.Rollback();
                                result.Add(new SyncResult()
                                {
                                    DATA_ID = item.RECEIPT_ID,
                                    DATA_LINE_ID = item.RECEIPT_LINE_ID.ToString(),
                                    IS_OK = "N",
                                    ERROR_MSG = ex.Message
                                });
                            }
                        }
                    }
                }

                //异步发送日志
                TaskContextExtensions.RunAsync(new TaskContextWithWh(workContext), (IWmsWorkContext taskUnity) =>
                {
                    MessageTool messageToolAsyn = taskUnity.Resolve<MessageTool>();
                    messageToolAsyn.SendEventLog(taskUnity);
                });

                if (data.Count > 0)
                {
                    // Picks the operation message from the results. For example, with 3 rows: 3
                    // succeeding adds no extra key, 1 or 2 succeeding adds the partial-success
                    // key, and 0 adds the failure key.
                    if (result.Any() && result.All(a => a.IS_OK == "Y"))
                    {
                        ReceiptOperationNew(data.First().RECEIPT_ID, "BaseInfoService_000062", string.Empty,
                            "InboundInfoService_000227", wh);
                    }
                    else if (result.Any() && result.Any(a => a.IS_OK == "Y"))
                    {
                        ReceiptOperationNew(data.First().RECEIPT_ID, "BaseInfoService_000062", string.Empty,
                            "InboundInfoService_000227", wh, "WaveController_000027");
                    }
                    else
                    {
                        ReceiptOperationNew(data.First().RECEIPT_ID, "BaseInfoService_000062", string.Empty,
                            "InboundInfoService_000227", wh, "BaseInfoService_000216");
                    }
                }
            }

            return result;
        }

        #region 内部方法

        /// <summary>
        /// Loaded without AsNoTracking, so the rows are tracked by the given context, through which
        /// CancelValidateDetail later deletes them.
        /// </summary>
        private List<receipt_validation_detail> GetValidateDetails(string receiptId, List<string> skuIds,
            UnitOfWork<scmwmsContext> unitOfWork)
        {
            return unitOfWork.DataContext.receipt_validation_detail
                .Where(n => n.RECEIPT_ID == receiptId && skuIds.Contains(n.SKU_ID)).ToList();
        }

        private void CancelValidateDetail(SCM.WMS7.Model.Models.receipt_detail_history data,
            List<receipt_validation_detail> validateDetails, UnitOfWork<scmwmsContext> unitOfWork)
        {
            if (validateDetails.Count == 0)
            {
                if (data.PRODUCE_DATE != null) return;
            }
            // Only validation rows for this history row's SKU are affected. With no matches
            // nothing is deleted.
            List<receipt_validation_detail> current = validateDetails.Where(n => n.SKU_ID == data.SKU_ID).ToList();
            if (current.Count == 0) return;
            // Removing the matches from the shared list means a later row with the same SKU finds
            // none and deletes nothing again.
            validateDetails.RemoveAll(current);
            unitOfWork.DataContext.receipt_validation_detail.RemoveRange(current);
            unitOfWork.Commit(true);
        }

        #endregion

        #endregion
    }
}
