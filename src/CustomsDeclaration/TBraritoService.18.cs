/*
 * Runs three warehouse operations for the service: detail picking, receiving against open receipt
 * lines, and stock-up picking. YLDetailPick locks the order lines, runs an allocation processor
 * for the requested quantities, stamps pick ids onto the resulting pick details, and then feeds
 * the same details to a pick processor. YLDcodReceiving first turns incoming quantities into
 * receipt history rows spread over open receipt lines, then locks those lines and runs the
 * receiving processor once per receipt. StockupTotalPick converts a picked quantity by its pack
 * size and passes matching open stock-up details to StockupAllocate. Processors have auto-commit
 * turned off, so each operation ends with a single Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Dal.CustomEx.IDal;
using SCM.WMS7.DTO.Api.TBrarito;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.ShippingOrderHandler;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Log;
using Quantum.Framework.Infrastructure.Configration.Settings;
using SCM.Contract.Log.IService;
using Autofac;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models.Procedure;
using Quantum.FrameWorkCore.Authorization.Users;
using FunctionStatusProxyService;
using SCM.WMS7.Dal.Procedure.IDal;
using Quantum.FrameWorkCore.WebUI;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        public void YLDetailPick(string shippingOrderId, List<YLPickDetailDTO> detailDTOs)
        {
            // Keys are order line ids and values are the requested quantities, which may be null;
            // a repeated LineId makes ToDictionary throw before anything is locked.
            Dictionary<decimal, decimal?> lineIdActualQty = detailDTOs.ToDictionary(x => x.LineId, n => n.Qty);

            List<OrderDetailAction> details = new List<OrderDetailAction>()
            {
                new OrderDetailAction
                {
                    OrderId =  shippingOrderId,
                    LineIds = lineIdActualQty.Keys.ToList(),
                }
            };

            // The lock covers this order and every requested line and is taken before either
            // processor runs; the using block releases it after Commit.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Pick", details))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();

                var allocationProcessor = _unity.Resolve<AllocationProcessor>();
                var pickProcessor = _unity.Resolve<PickProcessor>();
                // Allocation does not reload details, does not skip lines lacking inventory, and
                // records the inventory it allocates; with auto-commit off, its changes wait for
                // the Commit below.
                allocationProcessor.SetOptions(new ShippingOrderAllocationOptions { IsNotReloadDetail = true, IsSkipNoInventory = false, IsRecordAlreadyAllocateInvs = true });
                allocationProcessor.SkipStep = OrderOptionStep.Pick;
                allocationProcessor.IsUsedNewUpdateOrder = true;
                allocationProcessor.DisabledAutoCommit();

                pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
                pickProcessor.SkipStep = OrderOptionStep.Pick;
                pickProcessor.IsUsedNewUpdateOrder = true;
                pickProcessor.DisabledAutoCommit();
                // The line-to-quantity map must be set before Exceute so allocation receives the
                // requested lines and quantities.
                allocationProcessor.SetLineIdData(lineIdActualQty);
                allocationProcessor.Exceute(shippingOrderId);

                //拣货时将PickId写入shipping_pick_detail，供DCCODE生成使用
                foreach (var item in allocationProcessor.PickDetails)
                {
                    // PICK_UDF1 is overwritten only when the matching request carries a non-blank
                    // PickId, so an existing value stays otherwise.
                    var pickId = detailDTOs.Find(x => x.LineId == item.ORDER_LINE_ID)?.PickId;
                    if (!string.IsNullOrWhiteSpace(pickId))
                    {
                        item.PICK_UDF1 = pickId;
                    }
                }

                // The pick processor receives the same PickDetails objects that allocation
                // produced, so the PICK_UDF1 values set above reach it.
                pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                pickProcessor.Exceute(shippingOrderId);

                // Commit runs only after both allocation and pick have executed.
                Commit();
            }
        }

        public void YLDcodReceiving(string lpnId, List<YLDcodReceivingDetailDTO> details)
        {
            // History rows are built before the lock is taken, then grouped by receipt so each
            // receipt is processed in one Exceute call.
            var groupDetails = GetYLDcodReceiptDetailHistoryEditDTO(lpnId, details).GroupBy(x => x.RECEIPT_ID);
            List<OrderDetailAction> orderDetailsActions = groupDetails.Select(x => new OrderDetailAction
            {
                OrderId = x.Key,
                LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList()
            }).ToList();

            var processor = _unity.Resolve<ReceivingProcessor>();
            // The lock covers each receipt and the receipt line ids found in its history rows.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", orderDetailsActions))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();

                // Auto-commit is off so every receipt in the loop is saved by the one Commit after
                // it.
                processor.SetIsAutoCommit(false);
                processor.SetLotAttributeInfo(new LotAttributeInfo { NoUsedLot = true });
                foreach (var item in groupDetails)
                {
                    processor.SetProcessData(item.ToList());
                    processor.Exceute(item.Key);
                }
                Commit();
            }
        }


        #region 私有

        /// <summary>
        /// Spreads each incoming quantity over open receipt lines with the same receipt and SKU, in
        /// SEED_NO order. For example, qty 10 against lines with 4 and 8 still to receive gives 4
        /// to the first line and 6 to the second.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GetYLDcodReceiptDetailHistoryEditDTO(string lpnId, List<YLDcodReceivingDetailDTO> dcodDetails)
        {
            List<ReceiptDetailHistoryEditDTO> hists = new List<ReceiptDetailHistoryEditDTO>();
            var processor = _unity.Resolve<ReceivingProcessor>();
            var receiptIds = dcodDetails.Select(x => x.ReceiptId).Distinct();
            var skuIds = dcodDetails.Select(x => x.SkuId).Distinct();

            // Loads lines for any requested receipt and any requested SKU that are not yet
            // Received; the inner loop narrows them to each exact receipt and SKU pair.
            List<receipt_detail> receiptDetails = _repo.GetByQuery<receipt_detail>(x => receiptIds.Contains(x.RECEIPT_ID) && skuIds.Contains(x.SKU_ID) && x.RECEIPT_STATUS_SC < ReceiptStatus.Received, true, true);

            foreach (var item in dcodDetails)
            {
                // A null quantity is treated as zero.
                decimal qty = item.Qty ?? 0;
                foreach (var detail in receiptDetails.Where(x => x.SKU_ID == item.SkuId && x.RECEIPT_ID == item.ReceiptId).OrderBy(n => n.SEED_NO))
                {
                    // Quantity still receivable on this line, taken from its expected and received
                    // quantities.
                    var rcvQty = CommonMethod.GetDecReduce(detail.EXPECTED_QTY, detail.RECEIVED_QTY);
                    decimal currentQty = default;
                    if (rcvQty >= qty)
                    {
                        currentQty = qty;
                        qty = default;
                    }
                    else
                    {
                        currentQty = rcvQty;
                        qty -= rcvQty;
                    }

                    //收货，生成rdh
                    var rdh = processor.GenerateRDH(detail, currentQty);
                    foreach (var rdhItem in rdh)
                    {
                        rdhItem.LPN_ID = lpnId;
                        if (!string.IsNullOrWhiteSpace(item.SkuProperty))
                        {
                            rdhItem.SKU_PROPERTY = item.SkuProperty;
                        }

                        if (item.ProduceDate.HasValue)
                        {
                            rdhItem.PRODUCE_DATE = item.ProduceDate;
                        }

                        if (item.ExpireDate.HasValue)
                        {
                            rdhItem.EXPIRE_DATE = item.ExpireDate;
                        }
                    }

                    hists.AddRange(rdh);
                    // The shared line is updated in memory, so a later request for the same
                    // receipt and SKU sees less left to receive.
                    detail.RECEIVED_QTY += currentQty;

                    // Stops once the whole request quantity has been placed.
                    if (qty == decimal.Zero)
                    {
                        break;
                    }
                }
            }

            // Throws when no open line produced any history rows.
            if (!hists.Any())
            {
                throw new BusinessException("没有可收货的明细");
            }

            return hists;
        }


        /// <summary>
        /// Converts the picked quantity by pack size and allocates it over open stock-up details
        /// for the same owner, SKU, location, target LPN and pack.
        /// </summary>
        public void StockupTotalPick(ShippingStockupPickInfo pickInfo, decimal pickedQty)
        {

            var packDetail = CacheMethod.GetPackDetailByUom(pickInfo.PACK_ID, pickInfo.UOM_ID, _unity);
            if (packDetail == default)
            {
                throw new BusinessException(C.R("包装明细不存在！"));
            }

            // Multiplies only when the pack quantity is positive: PACK_QTY 12 and pickedQty 2 give
            // 24. A null or non-positive PACK_QTY leaves pickedQty unchanged.
            if (packDetail.PACK_QTY > default(decimal))
            {
                pickedQty = packDetail.PACK_QTY.Value * pickedQty;
            }

            // Only stock-up details in New or PartStockup status that still have stock-up quantity
            // above picked quantity are eligible.
            int[] stockupStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            var details = _repo.GetByQuery<shipping_stockup_detail>(n =>
                    n.OWNER_ID == pickInfo.OWNER_ID &&
                    n.SKU_ID == pickInfo.SKU_ID &&
                    n.LOC == pickInfo.LOC &&
                    n.TO_LPN_ID == pickInfo.TO_LPN_ID &&
                    n.PACK_ID == pickInfo.PACK_ID &&
                    n.STOCKUP_QTY > n.PICKED_QTY &&
                    stockupStatus.Contains(n.STOCKUP_STATUS_SC)
                , true, false);
            // Passes the matching details and the converted quantity to StockupAllocate.
            StockupAllocate(details, pickedQty);

        }
        #endregion
    }
}
