/*
 * Shipping order variant of the SKU check. Prepare registers the order in the shared shipping
 * cache before the base Prepare reads the owner id, so GetOrderOwnerId sees this order's
 * SKU_OWNER_ID. SKU ids come from whichever process list the data provider currently holds.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using System.Linq;

namespace SCM.WMS7.Service.Common.OrderInterception.Sku
{
    public class OutboundSkuInterception : OrderSkuInterception
    {
        private CacheShippingOrderRelatedData relatedData;

        public OutboundSkuInterception(CacheOwnerInfo ownerInfo, CacheShippingOrderRelatedData relatedData)
            : base(ownerInfo)
        {
            this.relatedData = relatedData;
        }

        protected override Module Module
        {
            get
            {
                return Module.SHIPPING_ORDER;
            }
        }

        protected override void Prepare()
        {
            // Must come before base.Prepare, which calls GetOrderOwnerId and so reads the order
            // registered here.
            this.relatedData.Register(base.OrderId, null);
            base.Prepare();
        }

        /// <summary>
        /// The SKU owner of the order registered by Prepare.
        /// </summary>
        protected override string GetOrderOwnerId()
        {
            // A missing order gives a null owner id rather than an exception.
            return this.relatedData.GetOrder()?.SKU_OWNER_ID;
        }

        private IOutboundProcessDataProvide DataProvide
        {
            get
            {
                return base.DataProvide as IOutboundProcessDataProvide;
            }
        }

        protected override List<string> GetOrderProcessSkuIds()
        {
            List<string> a = null;
            // Lists are tried in the order details, picks, then histories, and the first non-null
            // one is used. With the default provider only one is set at a time.
            if (DataProvide.ProcessDetails != null)
            {
                a = (from n in DataProvide.ProcessDetails.Where<shipping_order_detail>(delegate (shipping_order_detail n)
                {
                    // Null rows are skipped, and each SKU id appears once in the result.
                    return n != null;
                })
                     select n.SKU_ID).Distinct().ToList();
            }
            else if (DataProvide.ProcessPicks != null)
            {
                a = (from n in DataProvide.ProcessPicks.Where<shipping_pick_detail>(delegate (shipping_pick_detail n)
                {
                    return n != null;
                })
                     select n.SKU_ID).Distinct().ToList();
            }
            else if (DataProvide.ProcessHistories != null)
            {
                a = (from n in DataProvide.ProcessHistories.Where<shipping_detail_history>(delegate (shipping_detail_history n)
                {
                    return n != null;
                })
                     select n.SKU_ID).Distinct().ToList();
            }
            // With no list set, the result is an empty list rather than null.
            return a ?? new List<string>();
        }
    }
}
