/*
 * Fills stock-up detail DTOs with their matching detail UDF values and order fields. It also
 * re-runs quality checks from one QC history record. Starting from that record,
 * ChangeSkuPropertyByQcDetailHistory finds every completed QC detail with the same SKU, external
 * lot and owner under the receipt's entry number. It keeps only the details that have an "OK"
 * history row. It then locks those QC orders and, inside one read-committed transaction, calls
 * CreateAndOneClickConfirm for each QC against that receipt's positive "OK" inventory. Any failure
 * rolls back both the unit of work and the transaction, and the message comes back as a
 * BusinessException.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inbound.Qc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.CustomsDeclaration.ToGdwms.DataSend;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        private void SetDetailUdf(List<shipping_order> orderList, List<ShippingStockupDetailQueryDTO> list, List<shipping_detail_udf> udfs)
        {
            foreach (var item in list)
            {
                // Matches on both order ID and order line ID, so each stock-up line gets its own
                // UDF row. The row is null when none exists.
                var detailUdf = udfs.FirstOrDefault(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.LINE_ID == item.ORDER_LINE_ID);
                item.Extend(detailUdf, "SOD_");

                // Order-level fields are set only when the order is in orderList. Otherwise these
                // DTO fields keep whatever Extend or the query left.
                var order = orderList.FirstOrDefault(c => c.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (order != null)
                {
                    item.EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID;
                    item.SOD_UDF29 = order.PRODUCT_LINE;//产线
                    // A null ticket sequence number becomes the text "0", not an empty value.
                    item.SOD_UDF30 = order.PRODUCT_LINEID_TICKET_SEQ_NO != null ? order.PRODUCT_LINEID_TICKET_SEQ_NO.ToString() : "0";
                }

            }
        }

        public void ChangeSkuPropertyByQcDetailHistory(string guid)
        {
            var history = repo.GetByID<qc_detail_history>(guid);
            var qc = repo.GetByID<qc>(history.QC_ID);
            var receiptUdf = repo.GetByQuery<receipt_udf>(c => c.RECEIPT_ID == qc.RECEIPT_ID).FirstOrDefault();
            var customIdNo = receiptUdf?.R_UDF1;   //进境单号
            // QC details are loaded by the entry number from the receipt's first UDF row. This
            // lets matching reach QCs from other receipts with the same entry number.
            var qcDetails = GetQcDetail(customIdNo, "");
            var curDetail = qcDetails.FirstOrDefault(c => c.QC_ID == history.QC_ID && c.LINE_ID == history.QC_LINE_ID);
            var extLot = curDetail?.EXTERNAL_LOT;

            // The history's own QC line only supplies the external lot. The matching set is every
            // completed detail with the same SKU, lot and owner.
            var detail = qcDetails.Where(c => c.SKU_ID == history.SKU_ID && c.EXTERNAL_LOT == extLot && c.OWNER_ID == history.OWNER_ID && c.QC_STATUS_SC == QcStatus.Complete);

            if (!detail.Any())
            {
                throw new BusinessException($"未匹配到货品代码{history.SKU_ID}外部批号{extLot}质检状态的质检明细");
            }

            var qcIds = detail.Select(c => c.QC_ID).Distinct().ToList();
            // The third argument is true here, unlike most GetByQuery calls in this code.
            var qcHistoryDetail = repo.GetByQuery<qc_detail_history>(c => qcIds.Contains(c.QC_ID) && c.QC_RESULT_SC == "OK", true);
            var filterDetail = new List<qc_detail>();
            foreach (var item in detail)
            {
                if (qcHistoryDetail.Any(c => c.QC_ID == item.QC_ID && c.QC_LINE_ID == item.LINE_ID))
                {
                    filterDetail.Add(item);
                }
            }

            // qcIds is narrowed again to the QCs that still have a matching detail after the OK
            // filter, so only those orders are loaded and locked.
            qcIds = filterDetail.Select(c => c.QC_ID).Distinct().ToList();
            var qcList = repo.GetByIDs<qc>(c => c.QC_ID, qcIds);
            unity.Resolve<InboundQcService>();
            var exMessage = string.Empty;
            var group = filterDetail.GroupBy(c => c.QC_ID).ToList();

            // One lock entry is made per QC order, under the one-key QC function status. The lock
            // is released when the using scope ends, after any rethrow.
            var lockList = group.Select(x => new OrderDetailAction { OrderId = x.Key }).ToList();
            using var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                    FunctionStatusProxyService.WmsFunctionStatusEnum.OneKeyQc, lockList);
            quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
            quantumLockManager.SetExpireTime(600000);
            quantumLockManager.Lock();


            //提前开启事务,库存查询加共享锁会导致查不到最新数据
            using var tran = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                foreach (var itemDetail in group)
                {
                    //生成贱项作业单
                    var itemQc = qcList.FirstOrDefault(c => c.QC_ID == itemDetail.Key);
                    // A QC ID with no loaded qc row is skipped silently rather than failing the
                    // batch.
                    if (itemQc == null) { continue; }
                    var skuDetail = filterDetail.Where(c => c.QC_ID == itemDetail.Key).ToList();
                    var skuIds = skuDetail.Select(c => c.SKU_ID).Distinct().ToList();

                    var exLots = skuDetail.Select(c => c.EXTERNAL_LOT).Distinct().ToList();
                    // Inventory must have a positive quantity, match this QC's SKUs and lots,
                    // carry SKU property "OK" and belong to the same receipt as the QC.
                    var inv = repo.GetByQuery<vinventory>(c => c.INV_QTY > 0 && skuIds.Contains(c.SKU_ID) && c.SKU_PROPERTY == "OK"
                     && exLots.Contains(c.EXTERNAL_LOT) && c.RECEIPT_ID == itemQc.RECEIPT_ID, true
                    );
                    if (inv.Count == 0)
                    {
                        throw new BusinessException("没有匹配到库存");
                    }
                    // Each QC group is handled in turn. A missing stock throw in a later group
                    // undoes every earlier group's work through the shared transaction.
                    CreateAndOneClickConfirm(itemQc, inv, "1", "CHECK", skuDetail);
                }
                // The unit of work is committed before the database transaction, so its changes
                // stay inside the open transaction until tran.Commit.
                unitOfWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // The message is captured first, so a failure during reset or rollback is only
                    // logged and the original error is still raised below.
                    exMessage = ex.Message;
                    unitOfWork.Reset();
                    tran.Rollback();
                }
                catch (Exception rex)
                {
                    LogEx.LogDebug(rex.Message);
                }
            }
            if (!string.IsNullOrEmpty(exMessage))
            {
                throw new BusinessException(exMessage);
            }
        }
    }
}
