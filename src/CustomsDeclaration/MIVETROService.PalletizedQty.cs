/*
 * Records a new palletized quantity for one pallet row of a receipt and rolls the change up
 * through the receipt line, the receipt header, the per-step process records and the receipt's
 * operation flow, then commits everything in one unit of work. UpdatePalletizedQty drives the
 * flow: CheckPalletizedData validates the input first, and GetReceiptDetailStatusByStep derives
 * each process step's status from the receipt's detail lines. The same detailData list is shared
 * by the header status, step status and flow calculations, so they all see the line that was just
 * updated. A separate paged query returns stock totals for one SKU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query.Inbound;
using SCM.WMS7.DTO.Query.MIVETRO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 模式服务
    /// </summary>
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 更新已码盘的数量
        /// </summary>
        /// <param name="data"></param>
        public void UpdatePalletizedQty(ReceiptDetailLpnEditDTO data)
        {
            // Validation runs before any lookup, so missing ids or a null or negative quantity
            // fail before anything is read or written.
            CheckPalletizedData(data);
            var palletData = _repo.Get<receipt_detail_lpn>(q => q.RECEIPT_ID == data.RECEIPT_ID && q.LINE_ID == data.LINE_ID);
            if (palletData == null)
            {
                throw new BusinessException(C.R("码盘信息") + C.R("不存在"));
            }

            // When the quantity is unchanged the method returns here, so no rollup runs and
            // nothing is committed.
            if(palletData.PALLETIZED_QTY == data.PALLETIZED_QTY) return;

            palletData.PALLETIZED_QTY = data.PALLETIZED_QTY;

            _repo.Update(palletData);

            // The line's palletized quantity becomes the sum over every pallet row sharing its
            // receipt line id, for example rows of 10, 5 and 0 give 15.
            var lpnData = _repo.GetByQuery<receipt_detail_lpn>(q => q.RECEIPT_ID == data.RECEIPT_ID && q.RECEIPT_LINE_ID == palletData.RECEIPT_LINE_ID);
            var detailData = _repo.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == data.RECEIPT_ID);
            // First throws if no detail row matches the pallet row's receipt line.
            var receiptDetailData = detailData.First(q => q.RECEIPT_LINE_ID == palletData.RECEIPT_LINE_ID);
            receiptDetailData.PALLETIZED_QTY = lpnData.Sum(s => s.PALLETIZED_QTY);
            // The line status is computed after its new quantity is set, so the status reflects
            // the new total.
            receiptDetailData.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(data.RECEIPT_ID, palletData.RECEIPT_LINE_ID, _unity, receiptDetailData);
            _repo.Update(receiptDetailData);

            #region 更新receipt
            var receipt = _repo.GetByID<receipt>(data.RECEIPT_ID);
            // detailData holds the same object modified above, so the header status is derived
            // from the updated line quantity and status.
            receipt.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptStatus(data.RECEIPT_ID, _unity, detailData);
            _repo.Update(receipt);
            #endregion

            #region 更新Receipt_Process 表内容

            var process = _repo.Get<receipt_process>(q => q.RECEIPT_ID == receipt.RECEIPT_ID);

            var receiptprocessData = _repo.GetByQuery<receipt_process_list>(q => q.RECEIPT_ID == receipt.RECEIPT_ID);

            foreach (var item in receiptprocessData)
            {
                if (!string.IsNullOrEmpty(item.PROCESS_STATUS.ToString()))
                {
                    // Closed and cancelled steps are left as they are.
                    if (item.EXECUTE_RPSTEP_SC.Equals(CommonStatus.Closed) || item.EXECUTE_RPSTEP_SC.Equals(CommonStatus.Cancelled)) continue;
                }

                // The New step is never recalculated or saved.
                if (!item.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.New))
                {
                    var receiptdetailstatus = GetReceiptDetailStatusByStep(detailData, item.EXECUTE_RPSTEP_SC);

                    if ((receiptdetailstatus == CommonStatus.Closed && item.EXECUTE_RPSTEP_SC < receiptdetailstatus) && item.PROCESS_STATUS == ProcessStatus.New) continue;

                    // A step with no progress is reset to New and both of its timestamps are
                    // cleared.
                    if (receiptdetailstatus.Equals(OrderStatus.New))
                    {
                        item.PROCESS_STATUS = ProcessStatus.New;
                        item.EXECUTE_B_DATE = null;
                        item.EXECUTE_E_DATE = null;
                    }
                    else if (((receiptdetailstatus == ReceiptStatus.PartArrival && item.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival)
                           || (receiptdetailstatus == ReceiptStatus.PartPalletized && item.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized)
                           || (receiptdetailstatus == ReceiptStatus.PartReceived && item.EXECUTE_RPSTEP_SC == ReceiptStep.Receiving)))
                    {
                        item.PROCESS_STATUS = ProcessStatus.Processing;
                        // An existing start time is kept, so repeated updates do not move the
                        // start of a step already in progress.
                        item.EXECUTE_B_DATE = item.EXECUTE_B_DATE == null ? DateTime.Now : item.EXECUTE_B_DATE;
                        item.EXECUTE_E_DATE = null;
                    }
                    else if (((receiptdetailstatus != ReceiptStatus.PartArrival && item.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival)
                           || (receiptdetailstatus != ReceiptStatus.PartPalletized && item.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized)
                           || (receiptdetailstatus != ReceiptStatus.PartReceived && item.EXECUTE_RPSTEP_SC == ReceiptStep.Receiving)))
                    {
                        // Reached when the step's derived status is not its partial one, which
                        // marks the step complete and fills only the timestamps that are still
                        // empty.
                        item.PROCESS_STATUS = ProcessStatus.Complete;
                        item.EXECUTE_E_DATE = item.EXECUTE_E_DATE == null ? DateTime.Now : item.EXECUTE_E_DATE;
                        item.EXECUTE_B_DATE = item.EXECUTE_B_DATE == null ? DateTime.Now : item.EXECUTE_B_DATE;
                    }
                    else
                    {
                        // No status branch matched, so the timestamps are cleared but
                        // PROCESS_STATUS keeps its current value.
                        item.EXECUTE_B_DATE = null;
                        item.EXECUTE_E_DATE = null;
                    }

                    AutoFillModelData(item);
                    _repo.Update(item);
                }

            }

            // The flow is rebuilt from receiptprocessData, whose items were changed in the loop
            // above, so it reflects the new step statuses.
            process.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receipt.RECEIPT_ID, process.RECEIPT_OPERATION_FLOW, receiptprocessData, "IN", false);
            _repo.Update(process);

            #endregion

            // All updates from this method are committed together in this one call.
            _unitofWork.Commit(true);
        }

        private int GetReceiptDetailStatusByStep(List<receipt_detail> details, int step)
        {
            // Quantities count only lines that are not closed or cancelled, while the status list
            // below uses every line.
            var validDetails = details.Where(n => n.RECEIPT_STATUS_SC != CommonStatus.Closed && n.RECEIPT_STATUS_SC != CommonStatus.Cancelled).ToList();
            var expectedqty = validDetails.Sum(s => s.EXPECTED_QTY ?? 0);
            var plateqty = validDetails.Sum(s => s.PALLETIZED_QTY ?? 0);
            var receivedqty = validDetails.Sum(s => s.RECEIVED_QTY ?? 0);
            // A step counts as reached only when every distinct line status is at or beyond it; if
            // at least one line is at or beyond the partial status, the partial status is returned
            // instead.
            var receiptstatus = details.Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();
            switch (step)
            {
                case ReceiptStep.Arrival:
                    if ((receiptstatus.Count == 1 && receiptstatus.FirstOrDefault() >= ReceiptStatus.Arrival)
                        || receiptstatus.Where(f => f >= ReceiptStatus.Arrival).Count()== receiptstatus.Count()) return ReceiptStatus.Arrival;
                    if (receiptstatus.Any(f => f >= ReceiptStatus.PartArrival)) return ReceiptStatus.PartArrival;
                    break;
                case ReceiptStep.Palletized:
                    if ((receiptstatus.Count == 1 && receiptstatus.FirstOrDefault() >= ReceiptStatus.Palletized)
                        || receiptstatus.Where(f => f >= ReceiptStatus.Palletized).Count() == receiptstatus.Count())
                    {
                        // Even when all lines are at or beyond Palletized, one line with a
                        // palletized quantity below its expected quantity, for example 5 of 8,
                        // makes the step PartPalletized.
                        if (plateqty > 0 && validDetails.Any(n => n.PALLETIZED_QTY > 0 && n.EXPECTED_QTY > n.PALLETIZED_QTY)) return ReceiptStatus.PartPalletized;
                        return ReceiptStatus.Palletized;
                    }
                    if (receiptstatus.Any(f => f >= ReceiptStatus.PartPalletized)) return ReceiptStatus.PartPalletized;
                    break;
                case ReceiptStep.Receiving:
                    if ((receiptstatus.Count == 1 && receiptstatus.FirstOrDefault() >= ReceiptStatus.Received)
                        || receiptstatus.Where(f => f >= ReceiptStatus.Received).Count() == receiptstatus.Count())
                    {
                        // This check uses the palletized total as its gate and then looks for any
                        // line whose received quantity is positive but below its expected
                        // quantity.
                        if (plateqty > 0 && validDetails.Any(n => n.RECEIVED_QTY > 0 && n.EXPECTED_QTY > n.RECEIVED_QTY)) return ReceiptStatus.PartReceived;
                        return ReceiptStatus.Received;
                    }
                    if (receiptstatus.Any(f => f >= ReceiptStatus.PartReceived)) return ReceiptStatus.PartReceived;
                    break;
            }

            // Reached when no line has reached even the partial status of the step, or when the
            // step is none of the three handled here.
            return CommonStatus.New;
        }

        private void CheckPalletizedData(ReceiptDetailLpnEditDTO data)
        {
            if (data == null)
                throw new BusinessException(C.R("码盘信息") + C.R("不能为空"));
            if (string.IsNullOrEmpty(data.RECEIPT_ID))
                throw new BusinessException(C.R("RECEIPT_ID") + C.R("不能为空"));
            if (string.IsNullOrEmpty(data.LINE_ID))
                throw new BusinessException(C.R("LINE_ID") + C.R("不能为空"));
            // Null and negative quantities are rejected, while zero passes and can clear a pallet
            // row.
            if (!data.PALLETIZED_QTY.HasValue || data.PALLETIZED_QTY < 0)
                throw new BusinessException(C.R("PALLETIZED_QTY") + C.R("必须大于0"));
        }

        /// <summary>
        /// 获取SKU库存汇总
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public List<MIVETROSkuInvSumDTO> GetSkuInvSumData(string skuId, PageInfo page)
        {
            if (string.IsNullOrEmpty(skuId))
                throw new BusinessException(C.R("SKU_ID") + C.R("不能为空"));
            if (page == null)
                page = new PageInfo { CurrentPage = 1, PageSize = 20 };
            // Backslashes and single quotes are doubled before the SKU id is formatted into the
            // SQL text.
            var safeSkuId = skuId.Replace("\\", "\\\\").Replace("'", "''");
            // The row offset is (CurrentPage - 1) * PageSize, so page 3 with size 20 skips 40 rows
            // and returns up to 20.
            return _repo.SqlQuery<MIVETROSkuInvSumDTO>(string.Format(MivetroSql.MIVETRO_SKU_INV_SUM_QUERY, safeSkuId, (page.CurrentPage - 1) * page.PageSize, page.PageSize));
        }

    }
}
