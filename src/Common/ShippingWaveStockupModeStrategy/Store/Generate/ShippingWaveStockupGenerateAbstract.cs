/*
 * Base of the stock-up generator chain. It holds the wave template, customers, the order-detail
 * map and services resolved once from the work context, and each subclass implements Generate. It
 * also hands out stock-up line ids per order line through LineIdMap and lazily builds an order-id
 * map of distinct ids.
 */
using Quantum.Framework;
using SCM.WMS7.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    public abstract partial class ShippingWaveStockupGenerateAbstract
    {
        protected IWmsWorkContext unity;
        private Dictionary<string, List<string>> customerOrderIdMap;
        private CacheOwnerInfo ownerData;
        private LocationRelatedData locData;
        private ISkuPackService skuPackService;

        protected ShippingWaveStockupGenerateAbstract(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.locData = unity.Resolve<Cache.CacheLocationData>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
        }

        public wave_template Template { get; set; }

        public List<customer> Customers { get; set; }

        public abstract List<shipping_stockup_detail> Generate();

        public Dictionary<string, List<SCM.WMS7.Model.Models.v_shipping_detail_list>> CustomerOrderDetailMap { get; set; }

        public virtual Dictionary<string, List<string>> CustomerOrderIdMap
        {
            get
            {
                if (customerOrderIdMap == null)
                {
                    // Built on first read and cached, so later changes to CustomerOrderDetailMap
                    // are not seen; a null map throws here.
                    customerOrderIdMap = CustomerOrderDetailMap.ToDictionary(n => n.Key, n => n.Value.Select(m => m.SHIPPING_ORDER_ID).Distinct().ToList());
                }
                return customerOrderIdMap;
            }
        }

        public Dictionary<string, decimal> LineIdMap { get; set; }

        /// <summary>
        /// The next stock-up line id of the stock-up's order line: one past the highest so far
        /// (kept in LineIdMap under "|order|line|"), starting at order line id * 10000 + 1.
        /// </summary>
        public virtual decimal GetLineMaxLineId(shipping_stockup_detail stockup)
        {
            LineIdMap ??= new Dictionary<string, decimal>();
            var orderLineId = stockup.ORDER_LINE_ID.GetValueOrDefault();
            // The order id is part of the key, so the same line id on different orders is counted
            // separately.
            var key = $"|{stockup.SHIPPING_ORDER_ID}|{orderLineId}|";
            // A missing key leaves lineId at 0, which restarts from the base just as a stored 0
            // would.
            LineIdMap.TryGetValue(key, out var lineId);
            if (lineId == 0)
            {
                lineId = orderLineId * 10000;
            }
            lineId++;
            LineIdMap[key] = lineId;
            return lineId;
        }


        protected CacheOwnerInfo OwnerData
        {
            get
            {
                return ownerData;
            }
        }

        protected LocationRelatedData LocData
        {
            get
            {
                return locData;
            }
        }

        protected ISkuPackService SkuPackService
        {
            get
            {
                return skuPackService;
            }
        }

        protected List<shipping_stockup_detail> Data { get; set; }
    }
}
