/*
 * Confirms quality-check (QC) orders given as a comma-separated list of ids and reports each
 * outcome as a SyncResult. CheckQcInvLot runs first as a pre-check: under one system setting, it
 * verifies that each lot has exactly one QC result and is checked against positive carrier
 * inventory. QC ids that fail the pre-check are dropped. The rest have their Processing detail
 * rows grouped by SKU and saved in parallel through SaveQcConfirmInfo. Each saved row then gets
 * putaway details, and each QC order that had a success gets a receipt operation, a status update
 * and a background inventory log entry.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;

using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;  //业务异常处理抛出
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;

using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Extend;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 质检
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 质检确认接口
        /// </summary>
        /// <param name="qcids">质检单id列表（,分割）</param>
        /// <param name="isOneKeyQc">是否为一键质检</param>
        /// <returns></returns>
        public List<SyncResult> QcConfirm(string qcids, WHConfigQueryDTO wh = null, bool isOneKeyQc = false)
        {
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // wh is passed by reference to the container lookup, and that same wh is later passed
            // to putaway generation.
            var unity = Tools.UnityTool.GetUnityContainer(ref wh);
            var crudQc_detail_history = unity.Resolve<CrudRepository<qc_detail_history>>();
            var inboundFunction = unity.Resolve<InboundFunction>();
            var unitycrudRepository = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var inboundCommon = unity.Resolve<InboundCommonMethod>();
            var results = new List<SyncResult>();
            string message = string.Empty;
            var listKey = qcids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s).ToList();
            // This call sits outside the try block, so a BusinessException it throws for a missing
            // QC header or receipt process reaches the caller rather than becoming a result.
            results = CheckQcInvLot(unity, qcids);
            if (results.Any())
            {
                // Ids that failed the pre-check are dropped from listKey, but their failure
                // entries stay in results and are returned with the save results; for "A,B" with B
                // failing, only A goes on.
                var ids = results.Where(x => x.IS_OK == "N").Select(x => x.DATA_ID).ToList();
                listKey = listKey.Where(x => !ids.Contains(x)).ToList();
                if (!listKey.Any())
                {
                    return results;
                }
            }
            try
            {
                // Only detail rows still in Processing status are confirmed, so finished or
                // cancelled lines are skipped.
                var models = crudQc_detail_history.GetByQuery(q => listKey.Contains(q.QC_ID) && q.STATUS_SC.Equals(QcStatus.Processing), true, false);

                if (models == null || models.Count <= 0)
                {
                    message = C.R("InboundInfoService_000258");//质检单不存在或者已经完成或者取消
                    // This failure is reported against the whole qcids string, not against each
                    // id.
                    results.Add(new SyncResult() { WH_ID = "", DATA_ID = qcids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = message });
                    return results;
                }
                // One batch per distinct SKU, each holding that SKU's rows from every QC order in
                // the request.
                var qcdetailItemIds = models.Select(s => s.SKU_ID).Distinct().ToList();
                var ltItems = new List<SaveOneKeyQcDelegate>();
                var argvsItemIds = new List<object>();
                var whConfig = unity.Resolve<WHConfigQueryDTO>();
                foreach (var item in qcdetailItemIds)
                {
                    var ids = models.Where(w => w.SKU_ID == item)
                        .OrderByDescending(o => o.QC_ID + o.QC_LINE_ID.ToString()).ToList();//SKU相同的
                    SaveOneKeyQcDelegate saveOneKeyQc = new SaveOneKeyQcDelegate(SaveQcConfirmInfo);
                    argvsItemIds.Add(ids);
                    ltItems.Add(saveOneKeyQc);
                }

                // Each batch list is handed to SaveQcConfirmInfo with the user and whConfig taken
                // once on this thread, and the save results are appended after any pre-check
                // failures.
                var valList = CommonMethod.ThreadExecLimit<qc_detail_history>(argvsItemIds, true);
                results.AddRange(MultiTaskFactory.GetResult<object, SyncResult>(valList, (wtitem, argleft) => SaveQcConfirmInfo(wtitem as List<qc_detail_history>, user, whConfig, isOneKeyQc)));
                // Only save results are taken here, since the pre-check adds only "N" entries.
                var wtSuccesslist = results.Where(n => n.IS_OK == "Y").ToList();
                foreach (var item in wtSuccesslist)
                {
                    // A success is matched back to its detail row by QC_ID and by the GUID
                    // returned in NEW_ID; if none matches, First throws and the outer catch
                    // reports the whole request.
                    var result = models.First(n => n.QC_ID == item.DATA_ID && n.GUID == item.NEW_ID);
                    try
                    {
                        inboundFunction.GeneratePutawayDetailAfterQc(result, wh);
                    }
                    catch (Exception ex)
                    {
                        // A putaway failure adds an "N" entry but leaves the earlier "Y" entry in
                        // place, so one line can show both.
                        results.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.DATA_ID, DATA_LINE_ID = item.DATA_LINE_ID, IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000276"), item.DATA_ID
                           , item.DATA_LINE_ID, ex.Message) });
                    }

                }
                var crudqc_master = unity.Resolve<CrudRepository<qc>>();
                // Only ids that passed the pre-check and had at least one successful line get the
                // follow-up steps below.
                foreach (var qcid in listKey)
                {
                    if (wtSuccesslist.Any(x => x.DATA_ID == qcid))
                    {
                        var mmodel = crudqc_master.GetByID(qcid);
                        if (mmodel != null)
                        {
                            // The receipt operation is recorded only when the QC header exists,
                            // while UpdateQcStatus runs either way.
                            this.ReceiptOperationNew(mmodel.RECEIPT_ID, "InboundInfoService_000210", string.Empty, "InboundInfoService_000274");
                        }
                        // Any text UpdateQcStatus returns is added to message, and a non-empty
                        // message becomes one failure entry after the loop.
                        message += inboundFunction.UpdateQcStatus(qcid);
                        // DATA_LINE_ID joins the distinct successful line ids, for example "1,2";
                        // WH_ID is null if no loaded row has this QC id.
                        var recordMessage = new
                        {
                            WH_ID = models.FirstOrDefault(a => a.QC_ID == qcid)?.WH_ID,
                            QC_ID = qcid,
                            DATA_LINE_ID = string.Join(",", wtSuccesslist.Where(a => a.DATA_ID == qcid).Select(a => a.DATA_LINE_ID).Distinct().ToArray())
                        };
                        // The log write goes to ScopedTask.Run, and the workContext parameter goes
                        // unused in the body.
                        ScopedTask.Run(workContext =>
                        {
                            InventoryOperationRecord(recordMessage.WH_ID, Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000180"), string.Concat(Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000156"), recordMessage.QC_ID, ",", Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000157"), recordMessage.DATA_LINE_ID));
                        });

                    }
                }
                if (!string.IsNullOrEmpty(message))
                {
                    results.Add(new SyncResult() { WH_ID = "", DATA_ID = qcids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000021") + ":" + message });//质检结果
                }
            }
            catch (Exception ex)
            {
                // Any error in the try block adds one failure for the whole qcids string, and
                // results gathered before it are still returned.
                results.Add(new SyncResult() { WH_ID = "", DATA_ID = qcids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000021") + ":" + ex.Message });//质检结果
            }
            return results;
        }
        /// <summary>
        /// 验证质检单质检头档及明细的LOT数据存在于载体库存中
        /// </summary>
        /// <param name="unity">工作区</param>
        /// <param name="qcids">质检单号</param>
        /// <param name="guids">明细GUIDS</param>
        /// <param name="lineIds">明细行号</param>
        /// <returns></returns>
        public List<SyncResult> CheckQcInvLot(IWmsWorkContext unity, string qcids, string guids = null, decimal[] lineIds = null)
        {
            var results = new List<SyncResult>();
            var crudQc_detail_history = unity.Resolve<CrudRepository<qc_detail_history>>();
            var crudqc_lpn = unity.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>();
            var crudqc_master = unity.Resolve<CrudRepository<qc>>();
            var crudqc_receipt = unity.Resolve<CrudRepository<receipt_process_list>>();
            List<string> QcidlistKey = qcids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s).ToList();
            // Rows of every status are loaded here, and the Processing filter is applied per mode
            // below.
            var qcdetail = crudQc_detail_history.GetByQuery(q => QcidlistKey.Contains(q.QC_ID), true, true);
            if (qcdetail.Any())
            {
                // Only the first loaded row's QC id is used for the header and receipt-process
                // lookups, so the step check reflects that one order's receipt.
                var qcid = qcdetail.FirstOrDefault().QC_ID;
                var qcModel = crudqc_master.GetByID(qcid);
                if (qcModel == null)
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_Check30"), qcid));
                }
                var models = crudqc_receipt.GetByQuery(r => r.RECEIPT_ID == qcModel.RECEIPT_ID, true, false);
                if (!models.Any())
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_Check31"), qcid, qcModel.RECEIPT_ID));
                }
                var resultlist = models.Select(r => r.EXECUTE_RPSTEP_SC).ToList();
                // Checks run only when setting SYS-10205 is on and the receipt's process has no Qc
                // step; otherwise the list comes back empty.
                if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10205") && !resultlist.Contains(ReceiptStep.Qc))
                {
                    if (lineIds != null)
                    {
                        qcdetail = qcdetail.Where(w => lineIds.Contains(w.QC_LINE_ID)).ToList();
                    }
                    // Rows without a lot are left out of the inventory query.
                    var lots = qcdetail.Where(a => !string.IsNullOrEmpty(a.LOT)).Select(x => x.LOT).Distinct().ToList();
                    // Only inventory rows with positive quantity for the lots in question are
                    // loaded, once, and shared by both modes.
                    var vlpnCases = crudqc_lpn.GetByQuery(x => lots.Contains(x.LOT) && (x.INV_QTY > 0), true, true);
                    if (string.IsNullOrEmpty(guids))
                    {
                        // Without guids, each QC order is checked as a whole, and its first
                        // failing lot ends the checks for that order.
                        foreach (var qc_item in qcdetail.Where(c => c.STATUS_SC.Equals(QcStatus.Processing)).GroupBy(c => c.QC_ID))
                        {
                            try
                            {
                                // Each lot maps to its total QC_QTY, for example rows of 5 and 3
                                // both with one result give 8; if the lot's rows have two
                                // different results, CheckLotCount throws first.
                                var lotQtys = qc_item.ToList().GroupBy(x => x.LOT).ToDictionary(x => x.Key, y => { CheckLotCount(y.ToList().FirstOrDefault().LOT, y.ToList().Select(x => x.QC_RESULT_SC).Distinct().Count()); return y.ToList().Sum(x => x.QC_QTY); });
                                foreach (var lotitem in lotQtys)
                                {
                                    var invLot = lotitem.Key; var invLpnList = vlpnCases.Where(x => x.LOT == invLot).ToList();
                                    CheckInvQty(lotitem.Key, invLpnList, Convert.ToDecimal(lotitem.Value));
                                }
                            }
                            catch (Exception ex)
                            {
                                // The failure is keyed by the QC id, which QcConfirm uses to drop
                                // that order.
                                results.Add(new SyncResult() { WH_ID = "", DATA_ID = qc_item.Key, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                            }
                        }
                    }
                    else
                    {
                        var GuidlistKey = guids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => s).ToList();
                        // With guids, only the listed detail rows are checked, and each one is
                        // checked on its own.
                        foreach (var detailitem in qcdetail.Where(q => GuidlistKey.Contains(q.GUID)))
                        {
                            try
                            {
                                // The sum takes in every Processing row of the same lot across all
                                // loaded orders, not just the listed row's order.
                                var details = qcdetail.Where(x => x.LOT == detailitem.LOT && x.STATUS_SC.Equals(QcStatus.Processing));
                                CheckLotCount(detailitem.LOT, details.Select(x => x.QC_RESULT_SC).Distinct().Count());
                                var invLpnList = vlpnCases.Where(x => x.LOT == detailitem.LOT).ToList();
                                CheckInvQty(detailitem.LOT, invLpnList, Convert.ToDecimal(details.Sum(x => x.QC_QTY)));
                            }
                            catch (Exception ex)
                            {
                                // DATA_ID holds the whole qcids string and DATA_LINE_ID the detail
                                // GUID.
                                results.Add(new SyncResult() { WH_ID = detailitem.WH_ID, DATA_ID = qcids, DATA_LINE_ID = detailitem.GUID, IS_OK = "N", ERROR_MSG = ex.Message });
                            }
                        }

                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Throws a BusinessException naming the lot unless its rows carry exactly one distinct QC
        /// result; a lot with both a pass and a fail result gives a count of 2 and fails.
        /// </summary>
        private void CheckLotCount(string Lot, int Count)
        {
            if (Count!=1)
            {
                throw new BusinessException(string.Format(C.R("InboundInfoService_Check32"), Lot));
            }
        }
       
    }
}
