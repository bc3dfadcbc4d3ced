/*
 * Cancels putaway work for receipts and refreshes serial-number inventory after putaway tasks are
 * created. UpdateInvSerialLoc takes the successful interface results, matches them to putaway
 * tasks by receipt and line, keeps only tasks whose SKU has a serial rule and whose owner's serial
 * control is "10" or "30", then updates serial inventory for each task. CancelPutaway resolves its
 * repositories and helpers from a container built for the given warehouse. For each receipt ID it
 * loads tasks by task GUID, by receipt line or all in-process tasks, cancels them, refreshes
 * receipt statuses and commits only if that receipt added no error text; the returned string
 * collects the error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    { 
        #region 序列号属性生成上架任务后更新序列号库存信息
        /// <summary>
        /// 序列号属性生成上架任务后更新序列号库存信息
        /// </summary>
        /// <param name="resultList">接口返回的信息</param>
        /// <param name="putawayTaskList">收货产生的上架任务</param>
        public void UpdateInvSerialLoc(List<SyncResult> resultList, List<putaway_task_detail> putawayTaskList)
        {
            try
            {
                // Nothing to do when either list is empty or no result has IS_OK "Y".
                if (putawayTaskList.Count == 0 || resultList.Count == 0 || !resultList.Any(c => c.IS_OK == "Y"))
                {
                    return;
                }
                // Maps each receipt ID to its successful line IDs; for example results (R1,"1"),
                // (R1,"2") and (R2,"5") give {R1:["1","2"], R2:["5"]}.
                Dictionary<string, List<string>> dicResultList = resultList.Where(c => c.IS_OK == "Y").Select(c => c).ToList().GroupBy(c => (string)c.DATA_ID).ToDictionary(x => x.Key, y => y.Select(c => c.DATA_LINE_ID).ToList());
                List<putaway_task_detail> putawayTaskListNew = new List<putaway_task_detail>();
                foreach (KeyValuePair<string, List<string>> item in dicResultList)
                {
                    string receiptId = item.Key;
                    putawayTaskListNew.AddRange(putawayTaskList.Where(c => c.RECEIPT_ID == receiptId && item.Value.Contains(c.PT_LINE_ID.ToString())));
                }
                if (putawayTaskListNew.Count == 0)
                {
                    return;
                }
                List<string> serialControlList = new List<string> { "10", "30" };
                // Owners whose SERIAL_CONTROL is "10" or "30"; a task is kept only if its owner is
                // in this set.
                var ownerQuery = _crud.GetQueryableByQuery<owner>(c => serialControlList.Contains(c.SERIAL_CONTROL), false);
                //查出启用了序列号管理的商品
                List<sku_rule> skuRuleList = _crud.GetQueryableByQuery<sku_rule>(c => c.IS_SERIAL == "Y", false).ToList();
                //回填上架序列号的库存信息
                List<putaway_task_detail> putawayTaskListToDo = (from tl in putawayTaskListNew
                                                                 join sq in skuRuleList on new { tl.SKU_ID, tl.OWNER_ID } equals new { sq.SKU_ID, sq.OWNER_ID }
                                                                 join oq in ownerQuery on tl.OWNER_ID equals oq.OWNER_ID
                                                                 select tl).ToList();
                // Stops when no matched task has both a serial rule for its SKU and owner and an
                // owner in the filtered set.
                if (putawayTaskListToDo.Count == 0)
                {
                    return;
                }
                foreach (var item in putawayTaskListToDo)
                {
                    // Each task is passed with its receipt, SKU, its single LPN, case and
                    // suggested location.
                    _inboundFunction.ExecutePutawayTaskUpdateInvSerial(unity, item.RECEIPT_ID, item.SKU_ID, new List<string>() { item.LPN_ID }, item.CASE_ID, item.SUGGEST_LOC, null);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged at debug level, so the caller never sees a failure from
                // this method.
                LogEx.LogDebug(ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// 撤销上架
        /// </summary>
        /// <param name="ids">撤销的上架单ID用逗号分割</param>
        /// <param name="lineids">撤销的上架任务id</param>
        /// <param name="receiptlineids">必传参数，收货单详细信息id，按收货单详细信息撤销上架</param>
        /// <returns></returns>
        public string CancelPutaway(string ids, string lineids, string receiptlineids = "0", WHConfigQueryDTO wh = null)
        {
            string result = string.Empty;
            // The same wh object is passed on to UpdateReceiptStatusAsync further down.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var putawayDetailRepository = unity.Resolve<CrudRepository<putaway_detail>>();
            var putawayTaskDetailRepository = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var skuRepository = unity.Resolve<CrudRepository<sku>>();
            var receiptRepository = unity.Resolve<CrudRepository<receipt>>();
            var inboundFunction = unity.Resolve<InboundFunction>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            // Each comma-separated receipt ID becomes a one-element array; empty entries from
            // extra commas are dropped.
            var pulls = ids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s.ToString() }).ToList();
            // lineids and receiptlineids stay the same for every receipt, so the branch chosen
            // below is the same on each pass.
            bool isNotAssignLines = false;
            try
            {
                foreach (var pull in pulls)
                {
                    var receiptid = pull[0].ToString();
                    // The length before this receipt's work lets the commit check tell whether
                    // this receipt added any error text; with result "" the length stays 0 when
                    // every cancel succeeds.
                    int resultLengthBefore = result.Length;
                    // Runs before any task is loaded; if it throws, the catch below ends
                    // processing of all remaining receipts.
                    inboundFunction.CheckReceiptStatus(unity, receiptid, ReceiptStep.Putaway, true);
                    List<putaway_task_detail> putawayTaskList = new List<putaway_task_detail>();
                    List<putaway_detail> putawayLists = new List<putaway_detail>();
                    var receipt = receiptRepository.GetByID(receiptid);
                    putawayDetailRepository.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid));
                    if (!string.IsNullOrEmpty(lineids) && !lineids.Equals("0"))
                    {
                        //按行撤销
                        List<string> ptdlinelist = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => s).ToList();
                        // Line mode matches task GUIDs against the given list and does not filter
                        // by status.
                        putawayTaskList = putawayTaskDetailRepository.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && ptdlinelist.Contains(d.GUID)).ToList();
                    }
                    else if (!string.IsNullOrEmpty(receiptlineids) && !receiptlineids.Equals("0"))
                    {
                        // Convert.ToDecimal throws on a non-numeric entry, which sends control to
                        // the catch and replaces the result with the exception message.
                        List<decimal> receiptlinelist = receiptlineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => Convert.ToDecimal(s)).ToList();
                        putawayTaskList = putawayTaskDetailRepository.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && receiptlinelist.Contains((decimal)d.RECEIPT_LINE_ID)).ToList();
                    }
                    else
                    {//全部撤销
                        isNotAssignLines = true;
                        // Full cancellation only takes tasks still in Processing status.
                        putawayTaskList = putawayTaskDetailRepository.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && d.PT_STATUS_SC == PutawayStatus.Processing).ToList();
                    }
                    if (putawayTaskList != null && putawayTaskList.Count > 0)
                    {
                        if (isNotAssignLines)
                        {
                            result += inboundFunction.CancelPutaway(putawayTaskList);
                        }
                        else
                        {
                            var resultList = inboundFunction.CancelPutawayLines(putawayTaskList);
                            // Only the first failing line's ERROR_MSG is appended, even when
                            // several lines fail.
                            if (resultList.FirstOrDefault(s => s.IS_OK == "N") != null)
                            {
                                result += resultList.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG;
                            }
                        }
                        // Putaway and receipt statuses are refreshed before the error check,
                        // whether or not this receipt failed.
                        inboundFunction.UpdateReceiptPTStatus(receipt.RECEIPT_ID, null);
                        //收货单状态更新
                        inboundCommonMethod.UpdateReceiptStatusAsync(receipt.RECEIPT_ID, ReceiptStep.Putaway, wh);
                        // Commits only when this receipt added no error text.
                        if (result.Length == resultLengthBefore)
                        {
                            AutoFillModelData(receipt);
                            // Records the operation with the cancelled receipt line IDs before the
                            // commit that saves it.
                            inboundCommonMethod.ReceiptOperationNew(receiptid, string.Empty, "BaseInfoService_000064", "{1}{2},{3}", string.Join(",",
                                putawayTaskList.Select(x => x.RECEIPT_LINE_ID).ToArray()) + ",VAS_001310,VAS_000326", unity, unitOfWork);
                            unitOfWork.Commit(true);
                        }
                    }
                    else
                    {
                        // A receipt with no matching tasks appends the C.R text for this key and
                        // is not committed.
                        result += C.R("InboundInfoService_000285");
                    }
                }

            }
            catch (Exception e)
            {
                // The exception message replaces all error text gathered so far, and receipts
                // already committed in earlier passes are not rolled back here.
                result = e.Message;
            }
            // An empty string means every receipt was cancelled and committed.
            return result;
        }
    }
}
