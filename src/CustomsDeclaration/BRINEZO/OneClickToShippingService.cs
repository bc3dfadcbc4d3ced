using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO
{
    public class OneClickToShippingService : AppServiceBase
    {
        private CrudRepositoryBase repository;
        /// <summary>
        /// 拣货分配过程管理
        /// </summary>
        private AllocationProcessor allocationProcessor;
        /// <summary>
        /// 拣货过程管理
        /// </summary>
        private PickProcessor pickProcessor;
        /// <summary>
        /// 出货过程管理
        /// </summary>
        private ShippingProcessor shippingProcessor;
        private MessageTool MessageTool => Unity.Resolve<MessageTool>();

        public OneClickToShippingService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repository = unity.Resolve<CrudRepositoryBase>();
            this.allocationProcessor = unity.Resolve<AllocationProcessor>();
            this.pickProcessor = unity.Resolve<PickProcessor>();
            this.shippingProcessor = unity.Resolve<ShippingProcessor>();
        }
#if CANNOT_COMPILE // never called (the class is used nowhere); the ORDER_STATUS_SC code of ShippingStatus.Delivering is shown nowhere in the tree
        /// <summary>
        /// 一键出货
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        public void Execute(List<string> shippingOrderIds)
        {
            // The three async reads are blocked on with Result and done once for all orders; each
            // order then filters the shared lists in memory.
            var orderInfos = repository.GetByIDsAsync<shipping_order>(c => c.SHIPPING_ORDER_ID, shippingOrderIds).Result;
            // Only detail lines in Delivering status take part; an order with none of them has
            // empty SKU and location lists and finds no inventory.
            var orderDetails = repository.GetByQueryAsync<shipping_order_detail>(d => shippingOrderIds.Contains(d.SHIPPING_ORDER_ID)
                                                                                                    && d.ORDER_STATUS_SC == ShippingStatus.Delivering
                                                                                                    , true).Result;
            var orderLots = repository.GetByQueryAsync<shipping_detail_lot>(d => shippingOrderIds.Contains(d.SHIPPING_ORDER_ID)
                                                                                                    , true).Result;
            foreach (var orderInfo in orderInfos)
            {
                var itemDetails = orderDetails.Where(c => c.SHIPPING_ORDER_ID == orderInfo.SHIPPING_ORDER_ID).ToList();
                var itemDetailLot = orderLots.Where(c => c.SHIPPING_ORDER_ID == orderInfo.SHIPPING_ORDER_ID).Select(c => c.EXTERNAL_LOT).ToList();
                var skuIds = itemDetails.Select(c=>c.SKU_ID).ToList();
                var locs = itemDetails.Select(c => c.LOC).ToList();
                var receiptIds = itemDetails.Where(c => !string.IsNullOrEmpty(c.RECEIPT_ID)).Select(c => c.RECEIPT_ID).Distinct().ToList();
                #region 分配
                // Inventory must match owner, SKU, receipt, external lot and location of this
                // order's lines, tying outbound stock back to the receipts it came in on.
                var invs = repository.GetByQuery<vinventory>(x => x.OWNER_ID == orderInfo.OWNER_ID
                && skuIds.Contains(x.SKU_ID)
                && receiptIds.Contains(x.RECEIPT_ID)
                 && itemDetailLot.Contains(x.EXTERNAL_LOT)
                 && locs.Contains(x.LOC)
                , true, true);
                // The requested total is the sum of ORDER_QTY over the selected lines; a null
                // ORDER_QTY throws here.
                var datas = allocationProcessor.GenerateShippingPickDetails(itemDetails, invs, itemDetails.Sum(x => x.ORDER_QTY.Value), false);
                allocationProcessor.SetProcessData(datas);
                allocationProcessor.Exceute(orderInfo.SHIPPING_ORDER_ID);
                #endregion

                #region 拣货
                pickProcessor.Init(orderInfo.SHIPPING_ORDER_ID);
                // Picking consumes the pick details produced by allocation, and shipping consumes
                // those from picking, so the three stages must stay in this order.
                pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                pickProcessor.Exceute(orderInfo.SHIPPING_ORDER_ID);
                #endregion

                #region 出货
                // The shipping processor is reused across orders and is cleared so data from the
                // previous order is not shipped again.
                shippingProcessor.Clear();
                shippingProcessor.Init(orderInfo.SHIPPING_ORDER_ID);
                shippingProcessor.SetProcessData(pickProcessor.PickDetails);
                shippingProcessor.Exceute(orderInfo.SHIPPING_ORDER_ID);
                #endregion
            }
            //commit
            AppServiceCommon.Commit(this, () => { MessageTool.SendEventLog(this.Unity, null); });
        }
#endif
    }
}
