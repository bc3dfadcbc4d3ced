/*
 * Prepares stock only from the inventory handed in through SetAssignInv, so SetAssignInv must be
 * called before Generate. Generate reads that inventory for the record's SKU under the record's
 * owner. It fails unless the total available quantity covers WAIT_DISTRIBUTE_QTY. It then takes
 * quantities from the rows in list order and passes them to GenerateDetails.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor.Strategy
{
    /// <summary>
    /// 按库存备货
    /// </summary>
    public partial class OrderStockupByInv : OrderStockupBaseStrategy
    {
        private Inv.IAssignInv assignInv;

        public OrderStockupByInv(IWmsWorkContext workContext, CacheOwnerInfo ownerInfo, ISkuPackService skuPackService, BaseService fillService) : base(workContext, ownerInfo, skuPackService, fillService)
        {

        }

        public void SetAssignInv(Inv.IAssignInv assignInv)
        {
            this.assignInv = assignInv;
        }

        /// <summary>
        /// 生成处理
        /// </summary>
        public override List<production_stockup_detail> Generate(WaveOrderDistributeInfo processData)
        {
            var skuId = processData.SKU_ID;
            var provide = GetAllocationInvProvide(processData);
            var skuIds = new List<string>() { skuId };
            var skuInvs = provide.GetInvs(skuIds);
            CheckInvQtyEnough(skuId, skuInvs, processData);

            var datas = AllocateInv(skuInvs, processData);

            return GenerateDetails(processData, datas);
        }

        /// <summary>
        /// The stock to prepare from is the assigned stock set by SetAssignInv, of the line's owner.
        /// </summary>
        private IAllocationInvProvide GetAllocationInvProvide(WaveOrderDistributeInfo processData)
        {
            var provide = new DummyAllocationInvProvide();
            provide.SetAssignInv(assignInv);
            provide.Init(processData.OWNER_ID);
            return provide;
        }

        private void CheckInvQtyEnough(string skuId, List<vinventory> skuInvs, WaveOrderDistributeInfo processData)
        {
            var invQty = skuInvs.Sum(x => x.AVAILABLE_QTY).GetValueOrDefault();
            // Null available quantities count as 0. For example, rows with 4 and 3 available
            // against 10 wanted raise the error, so nothing is generated from partial stock.
            if (invQty < processData.WAIT_DISTRIBUTE_QTY)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]可用库存[{2}]不满足备货量[{3}]"), C.R("SKU_ID"), skuId, invQty, processData.WAIT_DISTRIBUTE_QTY));
            }
        }

        /// <summary>
        /// Allocates greedily in list order. Wanting 5 from rows with 3, 0 and 4 available takes 3,
        /// skips the empty row, takes 2 and stops. Every allocation is tagged with the EAPack of
        /// the SKU's PACK_ID.
        /// </summary>
        private List<AllocateInvData> AllocateInv(List<vinventory> skuInvs, WaveOrderDistributeInfo processData)
        {
            List<AllocateInvData> datas = new List<AllocateInvData>();
            this.skuPackService.Init(processData.PACK_ID);
            var eaPack = skuPackService.EAPack;

            decimal pickableQty = processData.WAIT_DISTRIBUTE_QTY;
            foreach (var inv in skuInvs)
            {
                decimal allocatedQty = Math.Min(pickableQty, inv.AVAILABLE_QTY.GetValueOrDefault());

                if (allocatedQty == 0)
                    continue;

                AllocateInvData allocationData = new AllocateInvData();
                allocationData.Inv = inv;
                allocationData.AllocatedQty = allocatedQty;
                allocationData.PackDetail = eaPack;

                pickableQty -= allocatedQty;
                datas.Add(allocationData);
                if (pickableQty == 0)
                {
                    break;
                }
            }
            return datas;
        }
    }
}
