/*
 * Splits one picked quantity across the open stock-up detail lines of a single order. Init records
 * the order, line ids, SKU and quantity, and registers the order with the shared order cache.
 * GetProcessData then takes the cached stock-up details whose line id is listed and whose status
 * is New or PartStockup, validates the quantity, and allocates it greedily in list order. The
 * result pairs each detail with the quantity taken from it. The extra-data hooks return null or do
 * nothing, so they add no inventory key, UDF or pack data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    // 创建拣货单时, 根据当前订单明细的单品单独备货记录中备货量, 自动修改为备货状态
    public class StockupPickGenerateDataProcess : IGenerateShippingStockupDetail, IShippingStockupDetailExtra
    {
        public StockupPickGenerateDataProcess(CrudRepositoryBase repo, CacheShippingOrderRelatedData shippingRelatedData)
        {
            this.repo = repo;
            this.shippingRelatedData = shippingRelatedData;
        }

        private string orderId;

        private string skuId;

        private decimal pickedQty;

        private List<decimal> lineIds;

        private List<shipping_stockup_detail> stockups;

        private CrudRepositoryBase repo;

        private CacheShippingOrderRelatedData shippingRelatedData;

        private AssignInvDefault assignInv;

        /// <summary>
        /// Statuses counted as not yet fully stocked up; details in any other status are ignored.
        /// </summary>
        private int[] uncompletedStatus = new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

        public void Init(string orderId, List<decimal> LineIds, string skuId, decimal pickedQty)
        {
            this.pickedQty = pickedQty;
            this.orderId = orderId;
            this.skuId = skuId;
            lineIds = LineIds;

            // Registers the order with the cache here, before GetProcessData reads its stock-up
            // details from that cache.
            shippingRelatedData.Register(orderId);
        }

        public IAssignInv AssignInv => assignInv;

        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData()
        {
            // 获取所有未完成的备货明细
            stockups = shippingRelatedData.GetStockupDetails().Where(q => lineIds.Contains(q.LINE_ID) && uncompletedStatus.Contains(q.STOCKUP_STATUS_SC)).ToList();

            // Validation runs on the filtered list, so only open details on the listed lines count
            // toward the available quantity.
            Validation();
            return CalcStockupQty();
        }

        private List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> CalcStockupQty()
        {
            // 已分配量
            var assignQty = pickedQty;

            // 计算各行分配量
            var res = new List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>();
            foreach (var stockup in stockups)
            {
                // Stops once everything is allocated, so later details get no zero-quantity pair.
                if (assignQty == decimal.Zero)
                {
                    break;
                }
                // Each detail takes the smaller of its pickable quantity and what is left.
                // Example: 10 picked against details with 6 and 8 pickable gives pairs of 6 and 4,
                // and the loop ends.
                var qty = Math.Min(stockup.GetCanPickQty(), assignQty);
                res.Add(new RepeatKeyValuePair<shipping_stockup_detail, decimal>(stockup, qty));
                assignQty -= qty;
            }

            return res;
        }

        private void Validation()
        {
            CheckPickedQty();
            CheckStockupQtyEnough();
        }

        // 校验拣货量
        private void CheckPickedQty()
        {
            // Zero and negative quantities are rejected before allocation.
            if (pickedQty <= decimal.Zero)
            {
                throw new BusinessException("拣货量必须大于0");
            }
        }

        // 校验备货量是否足够
        private void CheckStockupQtyEnough()
        {
            // Because the sum must cover pickedQty, the allocation loop always places the full
            // picked quantity.
            var sum = stockups.Sum(n => n.GetCanPickQty());
            if (sum < pickedQty)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("备货量[{0}]小于拣货量[{1}]"), sum, pickedQty));
            }
        }

        public InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        public void GetExtraMethod(List<shipping_pick_detail> pickDetails)
        {
        }

        public UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        public PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }
    }
}
