/*
 * Supplies a caller-chosen set of order lines, inventory rows and target quantity to the inherited
 * SKU stockup strategy through its overridable hooks. SetProcessData must run first.
 * GetWaveOrderStockupDetails then returns one aggregated stockup line, and GetSkuInvs returns one
 * inventory list. Both are keyed by the first line's SKU, and a line map passed in is kept in
 * place of the inherited one. The file also declares three plain row shapes: SKU availability, SKU
 * quantity usage and SKU/customer grouping keys.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupProcessor;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using SCM.WMS7.Service.Outbound;
using System.Linq;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Quantum.Toolkits;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Toolkits;
using System.Linq.Expressions;
using SCM.WMS7.Service.Dto;
using SCM.WMS7.Service.Common.Processor;
using static SCM.WMS7.Service.Common.CacheConfigExtensions;
using SCM.WMS7.Service.Common.EFEx;
using static SCM.WMS7.Service.Common.Cache.CacheLocationData;
using SCM.WMS7.DTO.Strategy.ShippingWaveSkuStockupStrategy;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public class SkuInv
    {
        public string SKU_ID { get; set; }

        public decimal? AVAILABLE_QTY { get; set; }
    }

    public class SkuUsed
    {
        public string SKU_ID { get; set; }

        public decimal? ORIGINAL_QTY { get; set; }

        public decimal? STOCKUP_QTY { get; set; }

        public decimal? DISTRIBUTED_QTY { get; set; }
    }

    public class GroupInfo
    {
        public string SKU_ID { get; set; }

        public string SOD_UDF3 { get; set; }

        public string SOD_UDF2 { get; set; }

        public string CUSTOMER_ID { get; set; }

        public string CUSTOMER_NAME { get; set; }
    }

    // 波次转批 备货模式 SKU
    public class ShippingWaveManualSkuStockupStrategy : ShippingWaveSkuStockupStrategy
    {
        public ShippingWaveManualSkuStockupStrategy(IWmsWorkContext unity) : base(unity)
        {
        }

        private SCM.WMS7.Model.Models.shipping_order order;

        private List<shipping_order_detail> details;

        private List<vinventory> invs;

        /// <summary>
        /// Reads the first detail, so it throws if details is null or empty; every line in the list
        /// is treated as this one SKU.
        /// </summary>
        private string SkuId { get => details.First().SKU_ID; }

        private decimal stockupQty;

        protected override bool IsCommit => false;
        protected override bool IsForceSettingAllocatedRule => false;

        public void SetProcessData(shipping_order order, shipping_order_detail detail, List<vinventory> invs, decimal stockupQty, Dictionary<string, decimal> lineIdMap)
        {
            // A single line is wrapped in a one-element list, so both overloads share one storage
            // path.
            SetProcessData(order, new List<shipping_order_detail> { detail }, invs, stockupQty, lineIdMap);
        }

        public void SetProcessData(shipping_order order, List<shipping_order_detail> details, List<vinventory> invs, decimal stockupQty, Dictionary<string, decimal> lineIdMap)
        {
            this.order = order;
            this.details = details;
            this.invs = invs;
            this.stockupQty = stockupQty;
            // Stored in the inherited property that SetOrderLineMap checks below.
            this.LineIdMap = lineIdMap;
        }

        protected override void SetOrderLineMap(List<string> orderIds)
        {
            // The base builds a map from orderIds only when none was passed to SetProcessData, so
            // a caller-supplied map is never overwritten.
            if (this.LineIdMap == null)
            {
                base.SetOrderLineMap(orderIds);
            }
        }

        protected override List<WaveOrderStockupDetail> GetWaveOrderStockupDetails(string waveId)
        {
            List<WaveOrderStockupDetail> waveOrderStockupDetails = new();
            // This guard returns an empty list before SkuId is read, so SkuId's First() cannot
            // throw on an empty list.
            if (this.details == null || this.details.Count == 0)
            {
                return waveOrderStockupDetails;
            }

            // The inherited skuOrderDetails is replaced with a single entry, so only these lines
            // are visible under the SKU key.
            this.skuOrderDetails = new Dictionary<string, List<v_shipping_detail_list>>()
            {
                { this.SkuId, this.details.Map<List<v_shipping_detail_list>>() }
            };

            // Nullable sums skip nulls. For example, lines with ORDER_QTY 10 and 5 and STOCKUP_QTY
            // 4 and null give ORIGINAL_QTY 15 and STOCKUP_QTY 4. DISTRIBUTE_QTY is then set
            // straight from the caller's stockupQty, for example 6, and is not derived from these
            // sums.
            WaveOrderStockupDetail detailDto = new()
            {
                SKU_ID = this.SkuId,
                ORIGINAL_QTY = this.details.Sum(m => m.ORDER_QTY),
                STOCKUP_QTY = this.details.Sum(m => m.STOCKUP_QTY),
                DISTRIBUTED_QTY = 0,
                PALLET_QTY = 0
            };

            // 更新为备货数量
            detailDto.DISTRIBUTE_QTY = this.stockupQty;

            waveOrderStockupDetails.Add(detailDto);
            return waveOrderStockupDetails;
        }

        /// <summary>
        /// The allocate-rule detail is not consulted; the same caller-supplied inventory is
        /// returned under the SKU key. Non-empty inventory still requires non-empty details,
        /// because SkuId reads the first line.
        /// </summary>
        protected override Dictionary<string, List<vinventory>> GetSkuInvs(allocate_rule_detail allocatedRuleDetail)
        {
            var result = new Dictionary<string, List<vinventory>>();
            if (this.invs == null || this.invs.Count == 0)
            {
                return result;
            }
            result.Add(this.SkuId, this.invs);
            return result;
        }
    }
}
