/*
 * Splits one picked quantity across the open stock-up detail lines of several orders in a wave.
 * Init only stores the requested order/line pairs, the order ids, line ids, SKU and quantity, and
 * nothing is read until GetProcessData runs. GetProcessData queries the repository for open
 * details (status New or PartStockup) on those orders and lines. It keeps the first match for each
 * requested pair, in the order the pairs were given, then validates and allocates greedily. The
 * result pairs each detail with the quantity taken from it, and the extra-data hooks contribute
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR;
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
    // 创建波次拣货时, 根据当前订单明细的单品单独备货记录中备货量, 自动修改为备货状态
    public class WaveStockupPickGenerateDataProcess : IGenerateShippingStockupDetail, IShippingStockupDetailExtra
    {
        public WaveStockupPickGenerateDataProcess(CrudRepositoryBase repo, CacheShippingOrderRelatedData shippingRelatedData)
        {
            this.repo = repo;
            this.shippingRelatedData = shippingRelatedData;
        }

        private List<string> orderIds;

        private string skuId;

        private decimal pickedQty;

        private List<decimal> lineIds;

        private List<shipping_stockup_detail> stockups;

        /// <summary>
        /// Requested order/line pairs; their order sets the order in which details receive
        /// quantity.
        /// </summary>
        private List<StockupPickDTO> stockupIds;

        private CrudRepositoryBase repo;

        private CacheShippingOrderRelatedData shippingRelatedData;

        private AssignInvDefault assignInv;

        /// <summary>
        /// Statuses counted as not yet fully stocked up.
        /// </summary>
        private int[] uncompletedStatus = new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

        public void Init(List<StockupPickDTO> stockupIds,List<string> orderIds, List<decimal> LineIds, string skuId, decimal pickedQty)
        {
            this.stockupIds = stockupIds;
            this.pickedQty = pickedQty;
            this.orderIds = orderIds;
            this.skuId = skuId;
            lineIds = LineIds;

        }

        public IAssignInv AssignInv => assignInv;

        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData()
        {
            // Filled in the order of stockupIds, not the order the query returns rows.
            var stockupsList = new List<shipping_stockup_detail>();
            // 获取所有未完成的备货明细
            var allStockups = repo.GetQueryableByQuery<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID) && uncompletedStatus.Contains(q.STOCKUP_STATUS_SC),false).ToList();
            stockupIds.ForEach(a => {
                
                // The query filters order ids and line ids separately, so it can return
                // combinations that were not requested. This exact pair match narrows it down, and
                // a pair with no open detail is skipped, which lowers the available sum.
                var stosp = allStockups.Where(s => s.SHIPPING_ORDER_ID == a.OrderId && s.LINE_ID == a.LineId).FirstOrDefault();

                if (stosp != null)
                {
                    stockupsList.Add(stosp);
                }
            });
            // 获取所有未完成的备货明细
            stockups = stockupsList;

            // Validation sees only the matched details, so a missing pair can make the quantity
            // check fail.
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
                if (assignQty == decimal.Zero)
                {
                    break;
                }
                // Example: 10 picked over matched details with 4 and 9 pickable gives 4 then 6,
                // leaving nothing.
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
            // Because this sum must cover pickedQty, the allocation loop places the full picked
            // quantity.
            var sum = stockups.Sum(n => n.GetCanPickQty());
            if (sum < pickedQty)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("备货量[{0}]小于拣货量[{1}]"), sum, pickedQty));
            }
        }

        /// <summary>
        /// Returns null, so no extra inventory condition is added for a detail.
        /// </summary>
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
