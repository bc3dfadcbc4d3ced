using SCM.ContractFrame;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using System;

namespace SCM.WMS7.Service.Outbound.Review
{
    public class LoadDataProvideManager : ILoadDataProvideManager
    {
        private IWmsWorkContext unity;

        public LoadDataProvideManager(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The provider of a scanned id: a shipping order (its id or external id), else a shipping
        /// container (id or LPN), else a target LPN, the first whose LoadOrder finds it; an id
        /// none knows falls to the empty provider, whose ValidateAndInterceptOrder rejects it.
        /// </summary>
        public ILoadDataProvide GetProvide(string orderId)
        {
            var provides = new List<ILoadDataProvide>
            {
                new ShippingOrderLoadDataProvide(unity),
                new ShippingContainerLoadDataProvide(unity),
                new ToLpnLoadDataProvide(unity)
            };
            foreach (var provide in provides)
            {
                if (provide.LoadOrder(orderId))
                {
                    return provide;
                }
            }
            ILoadDataProvide emptyProvide = new ShippingEmptyLoadDataProvide(unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>());
            emptyProvide.LoadOrder(orderId);
            return emptyProvide;
        }

        /// <inheritdoc />
        public ILoadDataProvide CreateProvide(OutReviewOrderIdInfo orderIdInfo)
        {
            // The type name is built from the order id type, with "Id" removed from its name and
            // "LoadDataProvide" as the name part used by MakeInstance.
            var provide = CommonMethod.MakeInstance<ILoadDataProvide>("LoadDataProvide", orderIdInfo.Type.ToString().Replace("Id", string.Empty), string.Empty, unity);
            provide.Init(orderIdInfo);
            return provide;
        }

    }

    public class OrderQty
    {
        public decimal ALLOCATED_QTY { get; set; }
        public decimal PICKED_QTY { get; set; }

        public decimal REVIEWED_QTY { get; set; }
        public decimal SHIPPED_QTY { get; set; }
    }
}
