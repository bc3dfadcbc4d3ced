/*
 * Holds the shared part of the stock-up strategies. Subclasses pick inventory and produce
 * AllocateInvData rows. GenerateDetails spreads those quantities over the order's assignment lines
 * and turns each piece into a production_stockup_detail. Init must be called first, because
 * GenerateStockups writes the stored type onto every detail. GenerateDetails also changes the
 * caller's WaveOrderDistributeInfo: it creates the assignment list when it is absent and raises
 * DISTRIBUTED_QTY on its lines.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI.Manager.UserManager;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor.Strategy
{
    /// <summary>
    /// 备货策略基类
    /// </summary>
    public abstract class OrderStockupBaseStrategy : IOrderStockupStrategy
    {
        protected readonly IWmsWorkContext workContext;
        protected CacheOwnerInfo ownerInfo;
        protected ISkuPackService skuPackService;
        private BaseService fillService;
        /// <summary>
        /// Set by Init and exposed to subclasses through TrackFields.
        /// </summary>
        private List<string> trackFields;
        private string type;

        protected List<string> TrackFields
        {
            get { return trackFields; }
        }

        protected OrderStockupBaseStrategy(IWmsWorkContext workContext, CacheOwnerInfo ownerInfo, ISkuPackService skuPackService, BaseService fillService)
        {
            this.workContext = workContext;
            this.ownerInfo = ownerInfo;
            this.skuPackService = skuPackService;
            this.fillService = fillService;
        }

        public void Init(string type, List<string> trackFields)
        {
            this.type = type;
            this.trackFields = trackFields;
        }

        /// <summary>
        /// 生成详细
        /// </summary>
        protected List<production_stockup_detail> GenerateDetails(WaveOrderDistributeInfo data, List<AllocateInvData> allocationDatas)
        {
            // With no assignment lines, the whole record acts as a single line built from its own
            // order and distributed quantities.
            if (data.ORDER_ASSIGN_INFO_LIST == null)
            {
                data.ORDER_ASSIGN_INFO_LIST = new List<WaveOrderDistributeAssignInfo>()
                {
                    new WaveOrderDistributeAssignInfo()
                    {
                        SHIPPING_ORDER_ID=data.SHIPPING_ORDER_ID,
                        LINE_ID = data.LINE_ID.GetValueOrDefault(),
                        ORDER_QTY=data.ORDER_QTY,
                        DISTRIBUTED_QTY=data.DISTRIBUTED_QTY
                    }
                };
            }

            // Starts at the first line that is not yet completed; if every line is completed, the
            // last line takes everything.
            var assignIndex = data.ORDER_ASSIGN_INFO_LIST.FindIndex(n => !n.IsDistributedCompleted());

            assignIndex = assignIndex >= 0 ? assignIndex : (data.ORDER_ASSIGN_INFO_LIST.Count - 1);

            var lastAssign = data.ORDER_ASSIGN_INFO_LIST[data.ORDER_ASSIGN_INFO_LIST.Count - 1];
            List<production_stockup_detail> details = new List<production_stockup_detail>();
            foreach (var skuInv in allocationDatas)
            {
                decimal waitAllocateQty = skuInv.AllocatedQty;
                while (waitAllocateQty > 0)
                {
                    var assign = data.ORDER_ASSIGN_INFO_LIST[assignIndex];
                    decimal distributeQty = 0;
                    // The last line takes all that remains, even beyond its order quantity, so the
                    // while loop always ends. Example: two lines with 3 and 5 open and an
                    // allocation of 4. The first line gets min(4,3)=3. The index then moves to the
                    // second line, either on completion or through the zero case below, and as the
                    // last line it gets the remaining 1.
                    if (assign == lastAssign)
                    {
                        distributeQty = waitAllocateQty; //最后一个明细分配，剩下有多少分配多少
                    }
                    else
                    {
                        distributeQty = Math.Min(waitAllocateQty, assign.ORDER_QTY - assign.DISTRIBUTED_QTY);
                    }
                    // A non-last line with nothing open yields zero here; the index moves on to
                    // the next line.
                    if (distributeQty <= 0)
                    {
                        assignIndex += 1;
                        continue;
                    }
                    assign.DISTRIBUTED_QTY += distributeQty;
                    waitAllocateQty -= distributeQty;

                    if (assign.IsDistributedCompleted() && assign != lastAssign)
                    {
                        assignIndex += 1;
                    }

                    // Each distributed piece makes its own detail, so one allocation split over
                    // two lines yields two details; all of them carry this record's
                    // SHIPPING_ORDER_ID and LINE_ID.
                    details.AddRange(this.GenerateStockups(data, skuInv.Inv, distributeQty, skuInv));
                }
            }

            return details;
        }

        public List<production_stockup_detail> GenerateStockups(WaveOrderDistributeInfo data, vinventory inv, decimal stockupQty, AllocateInvData allocateData)
        {
            List<production_stockup_detail> details = new List<production_stockup_detail>();
            // A zero quantity gives an empty list. Otherwise the result is one detail whose
            // STOCKUP_QTY is capped at the inventory row's available quantity; asking for 5
            // against 3 available records 3.
            var requiredQty = stockupQty;
            var invAllocatedQty = Math.Min(stockupQty, inv.AVAILABLE_QTY.GetValueOrDefault());
            if (requiredQty == 0)
                return details;
            production_stockup_detail stockup = new production_stockup_detail();
            stockup.Extend(inv);
            stockup.GUID = GenerateId();
            stockup.OWNER_ID = data.OWNER_ID;
            stockup.SKU_OWNER_ID = data.SKU_OWNER_ID;
            stockup.SKU_ID = data.SKU_ID;
            stockup.SKU_NAME = ownerInfo.GetSku(data.SKU_OWNER_ID, data.SKU_ID)?.SKU_NAME;

            stockup.PRODUCTION_ORDER_ID = data.SHIPPING_ORDER_ID;
            stockup.PRODUCTION_TYPE = this.type;
            stockup.ORDER_LINE_ID = data.LINE_ID.GetValueOrDefault(); //要传订单明细的行号
            stockup.STOCKUP_STATUS_SC = OrderStockupStatus.New;

            var inventoryPack = allocateData.PackDetail;
            // Init runs while PACK_ID still holds what Extend put there, before the allocation's
            // pack replaces it below; EA_UOM_ID is read from the pack service as initialised here.
            skuPackService.Init(stockup.PACK_ID);// 库存备货明细的包装始终为商品的包装
            stockup.PACK_ID = inventoryPack.PACK_ID;
            stockup.PACK_QTY = inventoryPack.PACK_QTY.GetValueOrDefault();
            stockup.PACK_LEVEL = inventoryPack.PACK_LEVEL;
            stockup.UOM_ID = inventoryPack.UOM_ID;
            stockup.EA_UOM_ID = this.skuPackService.EAPack.UOM_ID;
            stockup.PICKED_QTY = 0;

            //如果备货量>库存可用量,取库存可用量
            stockup.STOCKUP_QTY = invAllocatedQty;
            stockup.FCL_LOGO = allocateData.WholeCaseFlag;
            // Runs after every value above is set, so it only fills the fields left over.
            fillService.AutoFillModelData(stockup);
            details.Add(stockup);
            return details;
        }

        private string GenerateId()
        {
            return CommonMethod.GenerateGUID();
        }

        public abstract List<production_stockup_detail> Generate(WaveOrderDistributeInfo processData);

    }
}
