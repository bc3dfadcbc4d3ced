/*
 * Cancels palletizing on inbound receipts by removing receipt-to-LPN rows, reducing the palletized
 * quantities on receipt lines and deleting LPNs whose inventory quantity is zero.
 * DeletePalletizedDetail works on chosen rows of one receipt. It reduces each line's
 * PALLETIZED_QTY, resets EXPECTED_QTY and the header total, writes an operation log and commits
 * once. CancelPalletized handles one or more receipts, each checked against allowed statuses. It
 * recalculates line quantities and statuses, resets the palletizing process step, deletes rows and
 * LPNs, logs and commits, then updates the header status. Both methods resolve repositories from a
 * warehouse-specific container and stage every change in one unit of work before committing.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using Autofac;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using System.Linq;
using SCM.WMS7.DTO.Other;
using System.Transactions;
using Quantum.FrameWorkCore.Tools;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.SendAMessage;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Inventory;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 取消收货明细上的托盘码
        /// </summary>
        /// <param name="id">收货单号</param>
        /// <param name="lineids">箱码明细行号</param>
        /// <returns></returns>
        public List<SyncResult> DeletePalletizedDetail(string id, string lineids, WHConfigQueryDTO wh = null)
        {
            // Only failures are ever added here, so an empty list returned means every matching
            // unreceived row was removed.
            List<SyncResult> syncresultlist = new List<SyncResult>();
            // The warehouse settings are passed by reference, so the call may replace the caller's
            // object when choosing the container.
            var uc = UnityTool.GetUnityContainer(ref wh);
            var receiptDetailLpnRep = uc.Resolve<CrudRepository<receipt_detail_lpn>>();
            var receiptDetailRep = uc.Resolve<CrudRepository<receipt_detail>>();
            var receiptRep = uc.Resolve<CrudRepository<receipt>>();
            var lpnRep = uc.Resolve<CrudRepository<SCM.WMS7.Model.Models.lpn>>();
            // The repository changes below are held in this unit of work and are saved together by
            // the single Commit near the end.
            var unitOfWork = uc.Resolve<UnitOfWork<scmwmsContext>>();

            // Empty entries are dropped, so "1,,2," yields the keys "1" and "2"; an empty lineids
            // yields no keys, matches nothing and ends in the error result.
            List<string> listKey = lineids.Split(new char[] { ',' },
                StringSplitOptions.RemoveEmptyEntries).ToList();

            // The keys are matched against the row's own LINE_ID, not against the receipt line
            // number it points to through RECEIPT_LINE_ID.
            List<receipt_detail_lpn> detaillpnlist = receiptDetailLpnRep.GetByQuery(c => c.RECEIPT_ID == id
               && listKey.Contains(c.LINE_ID));
            if (detaillpnlist != null && detaillpnlist.Count > 0)
            {
                // The distinct LPN ids are fetched in one query so the loop can look LPNs up in
                // memory.
                List<string> lpnIds = detaillpnlist.Select(s => s.LPN_ID).Distinct().ToList();
                List<SCM.WMS7.Model.Models.lpn> lpnList = lpnRep.GetByQuery(c => lpnIds.Contains(c.LPN_ID));

                // Every line of the receipt is loaded, not just the affected ones, because the
                // header total is summed over all of them.
                List<receipt_detail> detailList = receiptDetailRep.GetByQuery(c => c.RECEIPT_ID == id);
                var receiptModel = receiptRep.GetByID(id);
                var isChange = false; //收货单、收货明细是否发生变更
                // Each row is handled on its own: received rows are reported and skipped, the rest
                // are removed, so one call can partly succeed.
                foreach (var item in detaillpnlist)
                {
                    if (!string.IsNullOrEmpty(item.IS_RECEIVED) && item.IS_RECEIVED.Equals(Quantum.Applications.LogicalStatus.Sure))
                    {
                        //如果该LPN已被收货过则提示用户不允许取消
                        syncresultlist.Add(new SyncResult
                        {
                            IS_OK = Quantum.Applications.LogicalStatus.NotSure,
                            ERROR_MSG = string.Format(C.R("InboundInfoService_000163"), item.LPN_ID)
                        });
                        continue;
                    }
                    //当前托数大于0，则明细的累计数减掉当前托数
                    if (item.PALLETIZED_QTY > 0)
                    {
                        // A row is tied to its receipt line by RECEIPT_LINE_ID; if no line
                        // matches, the row is still deleted but no quantity changes.
                        var detaileModel = detailList.FirstOrDefault(f => f.LINE_ID == item.RECEIPT_LINE_ID);
                        if (detaileModel != null)
                        {
                            detaileModel.PALLETIZED_QTY = SCM.WMS7.Service.Common.CommonMethod.GetDecReduce(detaileModel.PALLETIZED_QTY, item.PALLETIZED_QTY);
                            // EXPECTED_QTY never falls below ORIGINAL_QTY: with ORIGINAL_QTY 10, a
                            // reduced PALLETIZED_QTY of 8 gives 10, while 12 gives 12.
                            detaileModel.EXPECTED_QTY = detaileModel.PALLETIZED_QTY > detaileModel.ORIGINAL_QTY
                                ? detaileModel.PALLETIZED_QTY : detaileModel.ORIGINAL_QTY;
                            AutoFillModelData(detaileModel);
                            receiptDetailRep.Update(detaileModel);
                            // Only a quantity change marks the receipt as changed; rows deleted
                            // with zero quantity do not update the header or write a log.
                            isChange = true;//收货单或收货明细已发生变化
                        }
                    }
                    // The row is deleted whether or not it carried a positive quantity.
                    receiptDetailLpnRep.Delete(item);
                    var lpnModel = lpnList.FirstOrDefault(f => f.LPN_ID == item.LPN_ID);
                    // An LPN is deleted only when INV_QTY is exactly zero; removing it from the
                    // local list stops a second row for the same LPN from deleting it again.
                    if (lpnModel != null && lpnModel.INV_QTY == 0)
                    {
                        lpnList.Remove(lpnModel);
                        lpnRep.Delete(lpnModel);
                    }
                }
                if (isChange && receiptModel != null)
                {
                    // 收货单总跟收货明细汇总数量
                    receiptModel.TOTAL_EXPECTED_QTY = detailList.Sum(s => s.EXPECTED_QTY);
                    AutoFillModelData(receiptModel);
                    receiptRep.Update(receiptModel);
                    //生成日志
                    var inboundCommonMethod = uc.Resolve<Inbound.InboundCommonMethod>();

                    // The log call is given the same container and unit of work, so its records
                    // sit alongside the pending changes.
                    inboundCommonMethod.ReceiptOperationNew(id, string.Empty, "InboundInfoService_000155", string.Empty, "InboundInfoService_000164", uc, unitOfWork);
                }
                // The commit runs even when every row was skipped as received, in which case
                // nothing was staged.
                unitOfWork.Commit(true);
            }
            else
            {
                // No row of this receipt matched the given keys.
                syncresultlist.Add(new SyncResult
                {
                    IS_OK = Quantum.Applications.LogicalStatus.NotSure,
                    ERROR_MSG = C.R("InboundInfoService_000165")
                });
            }
            return syncresultlist;
        }
        /// <summary>
        /// 取消托盘 // 参数lineids为收货明细行号 多个用逗号分割  为空则代表整单取消
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> CancelPalletized(string ids, string lineids = "", WHConfigQueryDTO wh = null)
        {
            // Unlike DeletePalletizedDetail, each processed receipt gets one entry, success or
            // failure, unless an early return ends the call.
            List<SyncResult> syncresultlist = new List<SyncResult>();
            string result = string.Empty;
            var uc = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<receipt> receiptrep = uc.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_detail_lpn> receiptdetaillpnrep = uc.Resolve<CrudRepository<receipt_detail_lpn>>();
            CrudRepository<receipt_process> receiptprocessrep = uc.Resolve<CrudRepository<receipt_process>>();
            CrudRepository<receipt_process_list> receiptprocesslistrep = uc.Resolve<CrudRepository<receipt_process_list>>();
            CrudRepository<lpn> lpnrep = uc.Resolve<CrudRepository<lpn>>();
            UnitOfWork<scmwmsContext> unitOfWork = uc.Resolve<UnitOfWork<scmwmsContext>>();
            Inbound.InboundCommonMethod inboundCom = uc.Resolve<Inbound.InboundCommonMethod>();
            InboundFunction inboundFun = uc.Resolve<InboundFunction>();
            // A null lineids is normalized so the Split below and the empty check further down
            // both work.
            if (lineids == null)
                lineids = "";
            List<string> receiptids = ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => s).ToList();
            List<string> receiptlineids = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => s).ToList();
            Dictionary<string, List<string>> dicReceiptidAndLineid = new Dictionary<string, List<string>>();
            // With several receipt ids the line ids are ignored and each receipt gets an empty
            // list; with "R1,R2" and "3", both map to no lines.
            if (receiptids.Count > 1)
            {
                for (int i = 0; i < receiptids.Count; i++)
                {
                    dicReceiptidAndLineid.Add(receiptids[i], new List<string>());
                }
            }
            else
            {
                // A single receipt id keeps the parsed line ids as its filter.
                dicReceiptidAndLineid.Add(receiptids.FirstOrDefault(), receiptlineids);
            }
            foreach (var receiptitem in dicReceiptidAndLineid)
            {
                string receiptid = receiptitem.Key;
                // The failure count and message are reset for each receipt, so results never carry
                // text from an earlier receipt.
                int faileCount = 0;
                result = string.Empty;
                receipt receiptmodel = receiptrep.GetByID(receiptid);
                if (receiptmodel == null)
                {
                    result += C.R("VAS_000007");
                    syncresultlist.Add(new SyncResult
                    {
                        IS_OK = Quantum.Applications.LogicalStatus.NotSure,
                        ERROR_MSG = C.R("VAS_000007")
                    });
                    // A missing receipt ends the whole call; results for earlier receipts are
                    // returned and later receipts are not processed.
                    return syncresultlist;
                }
                try
                {
                    // The check runs inside the try, so any exception it raises becomes this
                    // receipt's failure message instead of ending the loop.
                    inboundFun.CheckReceiptStatus(uc, receiptmodel.RECEIPT_ID, ReceiptStep.Palletized);
                    receipt_process receiptprocessModel = new receipt_process();
                    receiptprocessModel = receiptprocessrep.GetByID(receiptmodel.RECEIPT_ID);
                    // This process-list row for the palletized step has its PROCESS_STATUS reset
                    // below.
                    receipt_process_list processlist = receiptprocesslistrep.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID && d.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized).FirstOrDefault();
                    //如果已经托盘完成就取消 托盘
                    if (receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartPalletized) || receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Palletized)
                        || receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartReceived))
                    {
                        // Only lines in these three statuses are candidates; lines in any other
                        // status are left untouched.
                        List<receipt_detail> detaillist = receiptmodel.receipt_detail.Where(c => c.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartPalletized)
                                 || c.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Palletized)
                                  || c.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartReceived)).ToList();

                        // Rows already marked as received are excluded, so their quantities are
                        // never subtracted and the rows are never deleted.
                        List<receipt_detail_lpn> receiptdetaillpnlist = receiptdetaillpnrep.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID
                        && d.IS_RECEIVED != Quantum.Applications.LogicalStatus.Sure);
                        bool isLine = false;
                        // The branch is chosen by the raw lineids argument, while the filter in
                        // the else branch uses the per-receipt list from the dictionary.
                        if (string.IsNullOrEmpty(lineids))
                        {
                            //如果没有lineid就是全部取消托盘
                            var setting = SCM.WMS7.Service.Common.CacheMethod.GetSysSetting("SYS-10039", uc);
                            // When this setting equals Sure, a whole-receipt cancel only turns
                            // Palletized lines into PartPalletized; quantities, rows and LPNs stay
                            // as they are, but logging and the header update still run.
                            isLine = Quantum.Applications.LogicalStatus.Sure.Equals(setting.VALUE);
                            if (isLine)
                            {
                                foreach (var detail in detaillist)
                                {
                                    if (detail.RECEIPT_STATUS_SC == ReceiptStatus.Palletized)
                                    {
                                        detail.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                                    }
                                }
                            }
                        }
                        else
                        {
                            var lineidlist = receiptitem.Value; //receiptlineids是前台传过来的所有明细行号
                            receiptdetaillpnlist = receiptdetaillpnlist.Where(d => lineidlist.Contains(d.LINE_ID)).ToList();
                            // No unreceived row is on the requested lines; the error result
                            // returns at once and ends the whole call.
                            if (receiptdetaillpnlist.Count == 0)
                            {
                                result += C.R("InboundInfoService_000166"); //未取消，没有可取消的托盘
                                syncresultlist.Add(new SyncResult
                                {
                                    IS_OK = Quantum.Applications.LogicalStatus.NotSure,
                                    ERROR_MSG = C.R("InboundInfoService_000166")
                                });
                                return syncresultlist;
                            }
                            //此ids即此次需要取消的箱码明细所对应的收货明细行号
                            //取消后需要根据此ID更新收货单明细
                            List<decimal> receiptLineIds = receiptdetaillpnlist.Select(n => n.RECEIPT_LINE_ID).Distinct().ToList();
                            // Only the receipt lines referenced by the selected rows are
                            // recalculated below.
                            detaillist = detaillist.Where(n => receiptLineIds.Contains(n.LINE_ID)).ToList();
                        }
                        if (!isLine)
                        {
                            // The step returns to New when the header was at a palletizing status,
                            // and to Processing when it was PartReceived.
                            if (receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartPalletized) || receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Palletized))
                            {
                                processlist.PROCESS_STATUS = ProcessStatus.New;
                            }
                            else
                            {
                                processlist.PROCESS_STATUS = ProcessStatus.Processing;
                            }

                            foreach (var detailmodel in detaillist)
                            {
                                // Sum over nullable decimals skips null quantities; a line with no
                                // rows gives 0 and is skipped by the Any check.
                                decimal? sumweighingQty = receiptdetaillpnlist.FindAll(d => d.RECEIPT_ID == detailmodel.RECEIPT_ID
                                     && d.RECEIPT_LINE_ID == detailmodel.LINE_ID).Sum(d => d.PALLETIZED_QTY);
                                if (receiptdetaillpnlist.Any(q => q.RECEIPT_ID == detailmodel.RECEIPT_ID && q.RECEIPT_LINE_ID == detailmodel.LINE_ID))
                                {
                                    // Example: PALLETIZED_QTY 10 with rows totalling 4 leaves 6;
                                    // if EXPECTED_QTY is 10, the line becomes PartPalletized.
                                    detailmodel.PALLETIZED_QTY = detailmodel.PALLETIZED_QTY - sumweighingQty;
                                    if (detailmodel.PALLETIZED_QTY > 0)
                                    {
                                        // PartReceived lines keep their status, and a line whose
                                        // remainder still reaches EXPECTED_QTY keeps its status.
                                        if (detailmodel.PALLETIZED_QTY < detailmodel.EXPECTED_QTY && detailmodel.RECEIPT_STATUS_SC != ReceiptStatus.PartReceived)
                                            detailmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                                    }
                                    else
                                    {
                                        // A remainder of zero, below zero or null is clamped to 0,
                                        // and the line returns to Arrival or New depending on the
                                        // process's arrival flag.
                                        detailmodel.PALLETIZED_QTY = 0;
                                        detailmodel.RECEIPT_STATUS_SC = receiptprocessModel.IS_RECEIPT_ARRIVAL.Equals(Quantum.Applications.LogicalStatus.Sure) ? ReceiptStatus.Arrival : ReceiptStatus.New;
                                    }
                                }
                            }
                            //处理 箱与托盘关系表
                            var lpnids = receiptdetaillpnlist.Select(s => s.LPN_ID).Distinct().ToList();
                            //获取箱码集合
                            var lpnlist = lpnrep.GetByQuery(q => lpnids.Contains(q.LPN_ID));
                            // LPNs are deleted only at zero inventory, and each is removed from
                            // the local list so a shared LPN is deleted once.
                            foreach (var detaillpn in receiptdetaillpnlist)
                            {
                                if (!string.IsNullOrEmpty(detaillpn.LPN_ID))
                                {
                                    var lpnModel = lpnlist.FirstOrDefault(f => f.LPN_ID == detaillpn.LPN_ID);
                                    if (lpnModel != null && lpnModel.INV_QTY == 0)
                                    {
                                        lpnlist.Remove(lpnModel);
                                        lpnrep.Delete(lpnModel);
                                    }
                                }
                                // The row is deleted even when its LPN_ID is empty.
                                receiptdetaillpnrep.Delete(detaillpn);
                            }
                        }
                        // In the setting-driven whole-receipt path this lists the lines of every
                        // unreceived row, although none was deleted.
                        IEnumerable<decimal> receiptLineId = receiptdetaillpnlist.Select(n => n.RECEIPT_LINE_ID).Distinct();
                        //操作记录日志
                        inboundCom.ReceiptOperationNew(receiptmodel.RECEIPT_ID, string.Empty, "InboundInfoService_000155",
                            string.Join(",", receiptLineId.ToArray()) + "{1},{2}", "VAS_001310,InboundInfoService_000168", uc, unitOfWork);
                        // The header status update runs after this commit and receives only the
                        // receipt id, the step and the warehouse settings; any text it returns is
                        // appended, and non-empty text reports the receipt as failed.
                        unitOfWork.Commit(true);

                        //更新收货头表状态
                        result += inboundCom.UpdateReceiptStatusAsync(receiptid, ReceiptStep.Palletized, wh);

                    }
                    else
                    {
                        // The message is prefixed with the receipt id so callers handling several
                        // receipts can tell which one was rejected.
                        string msg = receiptmodel.RECEIPT_ID + ",";
                        msg += C.R("InboundInfoService_000167");//只有托盘完成（部分托盘完成）状态的单号才可以取消托盘
                        result += msg;
                        faileCount = faileCount + 1;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from any step in the try, including the status check and the
                    // commit, are recorded for this receipt, and the loop moves on to the next
                    // one.
                    result += ex.Message;
                    faileCount = faileCount + 1;
                }
                // Any accumulated message marks this receipt as failed. The message text is
                // cleared at the start of each receipt, so it only holds text for this receipt.
                if (!string.IsNullOrEmpty(result))
                {
                    // A failed entry carries the receipt id, the combined message and the failure
                    // count.
                    syncresultlist.Add(new SyncResult
                    {
                        DATA_ID = receiptmodel.RECEIPT_ID,
                        IS_OK = Quantum.Applications.LogicalStatus.NotSure,
                        ERROR_MSG = result,
                        FailCount = faileCount
                    });
                }
                else
                {
                    // A successful entry has an empty message and no failure count.
                    syncresultlist.Add(new SyncResult
                    {
                        DATA_ID = receiptmodel.RECEIPT_ID,
                        IS_OK = Quantum.Applications.LogicalStatus.Sure,
                        ERROR_MSG = ""
                    });
                }
            }
            return syncresultlist;
        }
    }
}
