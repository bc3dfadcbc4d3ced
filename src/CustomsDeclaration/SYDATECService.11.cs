/*
 * Reads and updates quality-check and initial-inspection records through the shared _repo.
 * GetQcDetailBySkuLot totals the open QC quantity, in packs, for a set of order lines.
 * GetInitialInspects pages the receipt view and attaches inspected totals summed from
 * receipt_detail_udf.RD_UDF3. SaveRejectQty and SaveReceiveQty spread an entered quantity over
 * receipt lines in LINE_ID order: each line is topped up to its expected quantity and the rest
 * goes on the last line. SaveReceiveQty then recomputes the receipt's inspection status.
 */
using SCM.WMS7.DTO.Api;
using AutoMapper;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.SYDATEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using static FunctionStatusProxyService.QuantumLockManagerProxy;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {
        public QcEmergencyUseEditDTO GetQcDetailBySkuLot(List<OrderIdInfo> orderInfos)
        {
            var qcIds = orderInfos.Select(s => s.QC_ID).Distinct().ToList();
            var lineIds = orderInfos.SelectMany(s => s.LINE_IDS).Distinct().ToList();
            // The database filter accepts any mix of the listed QC_IDs and LINE_IDs, so the loop
            // below keeps only each order's own pairs, in memory.
            var qcDetailQuery = _repo.GetQueryableByQuery<qc_detail>(g => qcIds.Contains(g.QC_ID) && lineIds.Contains(g.LINE_ID), true);
            var qcDetails = qcDetailQuery.Select(s => new { s.QC_ID, s.SKU_ID, s.LINE_ID, s.LOT_ATTR01, s.EXTERNAL_LOT, s.QC_QTY, s.QCD_QTY, s.PACK_QTY, s.SKU_NAME }).ToList();
            decimal? expectedQty = 0;
            foreach (var orderInfo in orderInfos)
            {
                // Open packs per line are (QC_QTY - QCD_QTY) / PACK_QTY, with a missing QC_QTY or
                // QCD_QTY read as 0. For example, 100 ordered, 40 done and a pack of 10 gives 6.
                // An order listed twice is counted twice.
                expectedQty += qcDetails.Where(w => w.QC_ID == orderInfo.QC_ID && orderInfo.LINE_IDS.Contains(w.LINE_ID)).Sum(s => (s.QC_QTY.GetValueOrDefault() - s.QCD_QTY.GetValueOrDefault()) / s.PACK_QTY);
            }
            // Only the first matched detail supplies the SKU and lot fields, so other SKUs or lots
            // among the rows are not reflected.
            var qcInfo = qcDetails.FirstOrDefault();
            return new QcEmergencyUseEditDTO()
            {
                SKU_ID = qcInfo.SKU_ID,
                SKU_NAME = qcInfo.SKU_NAME,
                LOT_ATTR01 = qcInfo.LOT_ATTR01,
                EXTERNAL_LOT = qcInfo.EXTERNAL_LOT,
                EXPECTED_QTY = expectedQty,
            };
        }

        /// <summary>
        /// 获取初检单
        /// </summary>
        public List<InitialInspectQueryDTO> GetInitialInspects(SearchParameters search)
        {
            var receipts = _repo.GetByPage<v_receipt_list>(search).ToList();
            var receiptQueries = new List<InitialInspectQueryDTO>();
            if (receipts.Any())
            {
                WmsAutoMapper.Mapper.Map(receipts, receiptQueries);
                var receiptIds = receipts.Select(x => x.RECEIPT_ID);
                // For each receipt, every detail line's RD_UDF3 is parsed by ConverDecimal with 0
                // as the fallback, and the results are summed.
                var receiptUdfs = _repo.GetQueryableByQuery<receipt_detail_udf>(x => receiptIds.Contains(x.RECEIPT_ID))
                    .Select(x => new { x.RECEIPT_ID, x.RD_UDF3 }).ToList().GroupBy(x => x.RECEIPT_ID)
                    .ToDictionary(x => x.Key, x => x.Sum(n => CommonMethod.ConverDecimal(n.RD_UDF3, 0)));
                foreach (var receipt in receiptQueries)
                {
                    // Receipts with no UDF rows keep whatever InitialInspectQty the mapper set.
                    if (receiptUdfs.ContainsKey(receipt.RECEIPT_ID))
                    {
                        receipt.InitialInspectQty = receiptUdfs[receipt.RECEIPT_ID];
                    }
                }
                CommonMethod.SetConvertDescription(receiptQueries, unity, "_SC");
            }
            return receiptQueries;
        }


        private void SaveRejectQty(InitialInspectEditDTO editDTO, IEnumerable<receipt_detail> details)
        {
            // Only results "2" and "3" record rejects. Any other result leaves the details
            // untouched and sends no email.
            if (editDTO.CheckAcceptResult.IsIn("2", "3"))
            {
                // Result "2" rejects the entered RejectQty, while "3" rejects the whole
                // ReceiveQty. The chosen amount is written back before SendRejectEmail receives
                // editDTO.
                decimal? rejectQty = editDTO.CheckAcceptResult == "2" ? editDTO.RejectQty : editDTO.ReceiveQty;
                editDTO.RejectQty = rejectQty;
                var orderedDetails = details.OrderBy(x => x.LINE_ID).ToList();
                var lastDetail = orderedDetails.Last();
                foreach (var detail in orderedDetails)
                {
                    // The last line by LINE_ID takes whatever remains, even if that goes past its
                    // expected quantity.
                    if (detail.Equals(lastDetail))
                    {
                        detail.REJECTED_QTY = detail.REJECTED_QTY + rejectQty;
                        break;
                    }
                    // A line gets nothing if its rejected or expected quantity is null or if it is
                    // already fully rejected. For example, with expected 10 and 10, rejected 8 and
                    // 0, and a reject of 5, the first line takes 2 and the last takes 3.
                    if (detail.REJECTED_QTY < detail.EXPECTED_QTY && detail.REJECTED_QTY.HasValue && detail.EXPECTED_QTY.HasValue)
                    {
                        var thisRejectQty = Math.Min(detail.EXPECTED_QTY.Value - detail.REJECTED_QTY.Value, rejectQty.Value);
                        detail.REJECTED_QTY = detail.REJECTED_QTY + thisRejectQty;
                        rejectQty = rejectQty - thisRejectQty;
                        if (rejectQty == 0)
                        {
                            break;
                        }
                    }
                }
                SendRejectEmail(editDTO);
            }
        }

        private void SaveReceiveQty(InitialInspectEditDTO editDTO, List<receipt_detail> details)
        {
            var detailUdfs = _repo.GetByQuery<receipt_detail_udf>(x => x.RECEIPT_ID == editDTO.ReceiptId);
            // Only the udf rows of lines carrying the edited SKU receive the quantity.
            var lineIds = details.Where(x => x.SKU_ID == editDTO.SkuId).Select(x => x.LINE_ID);
            var orderedUdfs = detailUdfs.Where(x => lineIds.Contains(x.LINE_ID)).OrderBy(x => x.LINE_ID).ToList();
            var receiveQty = editDTO.ReceiveQty;
            var lastDetailUdf = orderedUdfs.Last();
            foreach (var detailUdf in orderedUdfs)
            {
                // RD_UDF3 stores the inspected quantity as text. It is read with 0 as the fallback
                // and written back through Convert.ToString.
                var udf3 = CommonMethod.ConverDecimal(detailUdf.RD_UDF3, 0);
                // As with rejects, the last line absorbs the remainder. Every row that is changed
                // is stamped with the user ID and the current time.
                if (detailUdf.Equals(lastDetailUdf))
                {
                    detailUdf.RD_UDF3 = Convert.ToString(udf3 + receiveQty);
                    detailUdf.RD_UDF4 = LoginUser.UserID;
                    detailUdf.RD_UDF5 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    break;
                }
                var expectedQty = details.Find(x => x.LINE_ID == detailUdf.LINE_ID)?.EXPECTED_QTY;
                // A udf row with no matching detail has a null expected quantity, so this
                // comparison is false and the row is skipped.
                if (udf3 < expectedQty)
                {
                    var thisReceiveQty = Math.Min((decimal)expectedQty - udf3, (decimal)receiveQty);
                    detailUdf.RD_UDF3 = Convert.ToString(udf3 + thisReceiveQty);
                    detailUdf.RD_UDF4 = LoginUser.UserID;
                    detailUdf.RD_UDF5 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    receiveQty = receiveQty - thisReceiveQty;
                    if (receiveQty == 0)
                    {
                        break;
                    }
                }
            }
            _repo.GetByID<receipt>(editDTO.ReceiptId);
            var receiptUdf = _repo.GetByID<receipt_udf>(editDTO.ReceiptId);
            // The status check covers every detail line of the receipt, not just this SKU. If any
            // line's RD_UDF3 is below its expected quantity the status is "初检中"; otherwise it is
            // "初检完成".
            receiptUdf.R_UDF3 = details.Any(x => detailUdfs.Any(n => n.LINE_ID == x.LINE_ID && CommonMethod.ConverDecimal(n.RD_UDF3, 0) < x.EXPECTED_QTY)) ? "初检中" : "初检完成";
        }

    }
}
