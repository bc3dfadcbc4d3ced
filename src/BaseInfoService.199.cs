/*
 * Records QC rejection results for inbound receipt lines. QcRejection takes the edited history
 * DTOs, loads the matching qc_detail and receipt_detail rows, and inserts one qc_detail_history
 * row per DTO. It adds each DTO's rejected quantity to the QC line and its receipt line, and
 * builds a localized summary message. It then saves everything in one database transaction and
 * runs a confirm step or a status update. The result goes back to the caller as a serialized
 * WebApiResult rather than as an exception. GetPalletizedDetail is a thin wrapper over
 * GetPalletizedDetailGeneral.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using AutoMapper.Configuration.Conventions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Expression;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.EsService.EntityMapping;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public List<ReceiptDetailLpnQueryDTO> GetPalletizedDetail(SearchParameters queryparameters, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // Passes true and null as the last two arguments of the general routine and returns
            // its list unchanged.
            return GetPalletizedDetailGeneral(queryparameters, wh, true, null);
        }

        /// <summary>
        /// qcDetailHistoryDto must not be empty: its first element supplies QC_ID, WH_ID and the
        /// receipt ids for the whole batch, and First() throws on an empty list. The return value
        /// is JSON, with EXEC_RESULT "Y" or "N".
        /// </summary>
        public string QcRejection(List<QcDetailHistoryEditDTO> qcDetailHistoryDto, bool IsCaseRejection, IWmsWorkContext unity, bool isWeightSku, validation_in_rule_detail inRuleDetail)
        {
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            InvTransRecord invTransRecord = unity.Resolve<InvTransRecord>();
            var qcid = qcDetailHistoryDto.First().QC_ID;
            QcDetailHistoryEditDTO tempqc = qcDetailHistoryDto.First();
            // The external receipt id is preferred for display in messages when present, but the
            // receipt_detail lookup below still uses RECEIPT_ID.
            var receiptid = string.IsNullOrEmpty(tempqc.EXTERNAL_RECEIPT_ID) ? tempqc.RECEIPT_ID : tempqc.EXTERNAL_RECEIPT_ID;

            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var skuids = qcDetailHistoryDto.Select(n => n.SKU_ID).Distinct();
            var qclineids = qcDetailHistoryDto.Select(n => n.QC_LINE_ID).Distinct();

            // Change tracking is switched on so that edits made below to the loaded qc_detail and
            // receipt_detail entities are detected and written by unitOfWork.Commit.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            // Matches on SKU, QC id and QC line together, so only the lines named in the input are
            // loaded.
            List<qc_detail> qc_detailInfos = crudRepository.GetByQuery<qc_detail>(n => skuids.Contains(n.SKU_ID) && qcid.Equals(n.QC_ID) && qclineids.Contains(n.LINE_ID));

            var receiptDetailLineids = qc_detailInfos.Select(n => n.RECEIPT_LINE_ID).Distinct();
            List<receipt_detail> receiptDetailInfos = crudRepository.GetByQuery<receipt_detail>(n => n.RECEIPT_ID.Equals(tempqc.RECEIPT_ID) && receiptDetailLineids.Contains(n.LINE_ID));

            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            var session = UserContext.GetUserSessionID();

            var whid = qcDetailHistoryDto.First().WH_ID;
            List<DTO_WMS_WAREHOUSE_INFO> kv = SCMRoleManageClinet.GetInstance().GetWmsWareHouses(userInfo.UserID);
            string warehouse = string.Empty;
            // If the user has no warehouse with this id, or its name is empty, warehouse stays
            // empty in every message and remark.
            DTO_WMS_WAREHOUSE_INFO whInfo = kv.Find(n => n.WH_GID == whid);
            if (whInfo != null && !string.IsNullOrEmpty(whInfo.WH_NAME))
            {
                warehouse = whInfo.WH_NAME;
            }

            List<qc_detail_history> qcDetailHistoryCollection = new List<qc_detail_history>();

            // Throws if no qc_detail row matched. The LPN, case, produce and expire dates in the
            // message header all come from this first row.
            var qcDetailFirst = qc_detailInfos.First();
            var message = string.Format(C.R("WebApiService_000070,"),
                warehouse, receiptid, qcDetailFirst.LPN_ID);
            if (IsCaseRejection)
            {
                message = message + C.R("WebApiService_000071") + qcDetailFirst.CASE_ID + ",";
            }

            // Groups by SKU so each SKU adds one segment to the summary message before its lines
            // are processed.
            foreach (KeyValuePair<string, List<qc_detail>> pair in qc_detailInfos.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()))
            {
                string skuid = pair.Key;
                if (IsCaseRejection)
                {
                    message = message + C.R("VAS_000027") + ":" + skuid + ",";
                }
                else
                {
                    message = message + string.Format("{0}:{1},{2}:{3},{4}:{5},", C.R("VAS_000027"), skuid,
                        C.R("WebApiService_000072"), qcDetailFirst.PRODUCE_DATE, C.R("WebApiService_000073"),
                        qcDetailFirst.EXPIRE_DATE);
                }

                foreach (var detailModel in pair.Value)
                {
                    decimal? receiptQty = 0;
                    // For weight SKUs the allowed receipt quantity includes the excess that the
                    // inbound rule permits. For example, an expected 100 with an excess of 5 gives
                    // 105.
                    if (isWeightSku)
                    {
                        var receiptService = unity.Resolve<IReceiptService>();

                        decimal? excessQty = receiptService.GetReceiptExcessQty(detailModel.EXPECTED_QTY ?? 0, inRuleDetail);

                        receiptQty = detailModel.EXPECTED_QTY + excessQty;
                    }
                    else
                    {
                        receiptQty = detailModel.EXPECTED_QTY;
                    }
                    // This is the quantity still open for QC. For example, with 105 allowed and 40
                    // already QC'd, validQty is 65. Lines with nothing open are skipped entirely.
                    decimal? validQty = receiptQty - detailModel.QCD_QTY;

                    if (validQty > 0)
                    {
                        // The receipt line whose REJECTED_QTY is raised for every rejected row of
                        // this QC line.
                        var targetReceiptDto = receiptDetailInfos.FirstOrDefault(n =>
                            n.LINE_ID == detailModel.RECEIPT_LINE_ID);

                        var detailDtoList = qcDetailHistoryDto.Where(n =>
                            n.QC_ID.Equals(detailModel.QC_ID) && n.QC_LINE_ID.Equals(detailModel.LINE_ID));

                        if (detailDtoList.Count() != 0)
                        {
                            decimal? qtySum = 0;
                            foreach (var detailDto in detailDtoList)
                            {
                                qc_detail_history historyDetail = WmsAutoMapper.Mapper.Map<QcDetailHistoryEditDTO, qc_detail_history>(detailDto);
                                // Case-unit quantity used only in message and remark text. For
                                // example, a QC_QTY of 24 with a PACK_QTY of 12 gives 2.
                                decimal? cusqty = historyDetail.QC_QTY / historyDetail.PACK_QTY;

                                historyDetail.IS_SKIP_QC = "N";
                                historyDetail.QC_RESULT_SC = "DAMAGE";

                                historyDetail.TO_CASE_ID = historyDetail.CASE_ID;
                                historyDetail.TO_KEY_LOT = historyDetail.KEY_LOT;
                                historyDetail.TO_LOC = historyDetail.LOC;
                                historyDetail.TO_LOT = historyDetail.LOT;
                                historyDetail.TO_LPN_ID = historyDetail.LPN_ID;
                                historyDetail.QC_BY = userInfo.UserID;
                                historyDetail.QC_DATE = DateTime.Now;
                                historyDetail.CREATED_BY = userInfo.UserID;
                                historyDetail.CREATED_DATE = DateTime.Now;

                                // Only rows whose UDF1 equals this resource text count as complete
                                // and add to qtySum. Any other row stays Processing and is listed
                                // in the summary message.
                                if (historyDetail.UDF1.Equals(C.R("WebApiService_000074")))
                                {
                                    historyDetail.STATUS_SC = QcStatus.Complete;
                                    qtySum = qtySum + historyDetail.QC_QTY;
                                }
                                else
                                {
                                    historyDetail.STATUS_SC = QcStatus.Processing;
                                    message = message + detailDto.UDF1 + C.R("WebApiService_000075") + cusqty + detailDto.UOM_ID + ",";
                                }
                                
                                // Case rejections get an empty per-row remark, because the summary
                                // message is written onto the first history row instead.
                                if (!IsCaseRejection)
                                {
                                    historyDetail.REMARK = historyDetail.REMARK + string.Format(C.R("WebApiService_000076！"),
                                        historyDetail.UDF1, warehouse, receiptid, detailDto.LPN_ID, detailDto.SKU_ID,
                                        detailDto.PRODUCE_DATE, detailDto.EXPIRE_DATE, detailDto.UDF1, cusqty, detailDto.UOM_ID);
                                }
                                else
                                {
                                    historyDetail.REMARK = string.Empty;
                                }
                                // Each history row gets a fresh GUID, independent of the GUID
                                // carried by the DTO.
                                historyDetail.GUID = Guid.NewGuid().ToString("N");
                                historyDetail.ConvertNULL();
                                this.AutoFillModelData(historyDetail);
                                qcDetailHistoryCollection.Add(historyDetail);
                                // The insert is staged in the repository and is only written when
                                // unitOfWork.Commit runs inside the transaction below.
                                crudRepository.Insert(historyDetail);

                                detailDto.CheckQty();

                                // These three fields are assigned, not appended, on each row, so
                                // after the loop they hold the last row's values. The trailing
                                // commas are trimmed at the end.
                                detailModel.QCD_UDF1 = historyDetail.UDF1 + ",";
                                detailModel.QCD_UDF2 = cusqty + ",";
                                detailModel.QCD_REMARK = historyDetail.DAMAGE_REASON_SC + ",";

                                // QCD_QTY grows before the check below, so the comparison uses the
                                // quantity that was left before these rows.
                                detailModel.QCD_QTY = detailModel.QCD_QTY + historyDetail.QC_QTY;
                                detailModel.DAMAGE_QTY = detailModel.DAMAGE_QTY + historyDetail.QC_QTY;
                                targetReceiptDto.REJECTED_QTY = targetReceiptDto.REJECTED_QTY + historyDetail.QC_QTY;
                                // The line is marked Complete only when UDF1 equals this literal
                                // and the confirmed quantity summed so far equals validQty. For
                                // example, with validQty 10 and rows of 4 and 6, only the second
                                // row can meet it. Every other row falls through and sets
                                // Processing, so the final status follows the last row.
                                if ("物流" == historyDetail.UDF1)
                                {
                                    if (qtySum == validQty)
                                    {
                                        detailModel.QC_STATUS_SC = QcStatus.Complete;
                                        continue;
                                    }
                                }
                                detailModel.QC_STATUS_SC = QcStatus.Processing;
                            }
                            // Removes the comma each field picked up on the last assignment above.
                            detailModel.QCD_UDF1 = detailModel.QCD_UDF1.TrimEnd(',');
                            detailModel.QCD_UDF2 = detailModel.QCD_UDF2.TrimEnd(',');
                            detailModel.QCD_REMARK = detailModel.QCD_REMARK.TrimEnd(',');
                            detailModel.CheckQty();
                        }
                    }
                }
            }
            message += C.R("WebApiService_000077!");
            // Throws InvalidOperationException if no history row was built. This happens before
            // the try block, so it reaches the caller as an exception rather than as an "N"
            // result.
            var history = qcDetailHistoryCollection.First();
            if (IsCaseRejection)
            {
                history.REMARK = message;
            }
            // The tracked changes are saved and committed first. The confirm or status step then
            // runs, and its failure is reported as an "N" result.
            using (var transaction = unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    unitOfWork.Commit();
                    transaction.Commit();
                    // The DTOs selected by the same resource text as at 145 are sent to
                    // DetailQcConfirm. If none qualify, only the QC header status is recalculated.
                    List<QcDetailHistoryEditDTO> datas = qcDetailHistoryDto.Where(n => n.UDF1.Equals(C.R("WebApiService_000074"))).ToList();
                    if (datas.Count > 0)
                    {
                        // Uses the GUIDs from the input DTOs, joined by commas, not the new GUIDs
                        // given to the history rows.
                        string guids = string.Join(",", datas.Select(n => n.GUID));
                        var result = unity.Resolve<InboundInfoService>().DetailQcConfirm(guids, qcid, null, null);
                        // Any result row with IS_OK "N" fails the call, and the first such row's
                        // ERROR_MSG is returned.
                        if (result.Count > 0 && result.FirstOrDefault(s => s.IS_OK == "N") != null)
                        {
                            transaction.Rollback();
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000078:") + result.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG }.JsonSerializer();
                        }
                    }
                    else
                    {
                        // A non-empty string from UpdateQcStatus is treated as an error message.
                        string s = unity.Resolve<InboundFunction>().UpdateQcStatus(qcid, null, false, true);
                        if (!string.IsNullOrEmpty(s))
                        {
                            transaction.Rollback();
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000078:") + s }.JsonSerializer();
                        }
                    }

                    // Compares UDF1 with this literal key text as written, without a C.R lookup.
                    if (qcDetailHistoryDto.Where(n => n.UDF1.Equals("WebApiService_000080")).ToList().Count > 0)
                    {
                        var messageObj = WmsAutoMapper.Mapper.Map<qc_detail_history, QcDetailHistoryEditDTO>(history);
                        unity.Resolve<InboundFunction>().FullMessageInfo(unity, messageObj, userInfo.TTID);
                        messageObj.REMARK = message;
                        // The event log is written on a separate scoped task, using the mapped
                        // first history row with the full summary message as its remark. The
                        // method returns without waiting for it.
                        ScopedTask.Run((taskUnity) =>
                        {
                            MessageTool.SaveEventLog("CustomizationWebApiService_000010", C.R("WebApiService_000079"), messageObj.JsonSerializer(), userInfo,
                              session);

                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the save, confirm or status step is caught here and
                    // returned as an "N" result with the exception message.
                    transaction.Rollback();
                    return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000078:") + ex.Message }.JsonSerializer();
                }
            }
            // Reached only when none of the checks above returned early.
            return new WebApiResult() { EXEC_RESULT = "Y", ERROR_MSG = C.R("WebApiService_000081") }.JsonSerializer();
        }
    }
}
