/*
 * Caches tally order data providers by order type and order id, so each provider is created only
 * once per manager. On a cache miss, GetProvide delegates to CreateProvide. CreateProvide resolves
 * the provider from the work context, initialises it with the id info, stores it under the same
 * key and returns it.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Inbound.Tally
{
    /// <summary>
    /// Keeps the tally order data providers of this scope, one per order id info: an LPN
    /// provider for LPN ids, a receipt provider otherwise.
    /// </summary>
    public class LoadDataProvideManager : ILoadDataProvideManager
    {
        private IWmsWorkContext unity;
        public LoadDataProvideManager(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        private readonly System.Collections.Generic.Dictionary<string, ILoadDataProvide> provides = new System.Collections.Generic.Dictionary<string, ILoadDataProvide>();

        public ILoadDataProvide GetProvide(SCM.WMS7.DTO.Api.Request.TallyOrderIdInfo orderId)
        {
            // Type and OrderId joined by a bar form the key, so an id used both as an LPN and as a
            // receipt maps to two different providers.
            return provides.TryGetValue(orderId.Type + "|" + orderId.OrderId, out var provide) ? provide : CreateProvide(orderId);
        }

        public ILoadDataProvide CreateProvide(SCM.WMS7.DTO.Api.Request.TallyOrderIdInfo orderIdInfo)
        {
            ILoadDataProvide provide = orderIdInfo.Type == SCM.WMS7.DTO.Enum.TallyOrderIdType.Lpn
                ? unity.Resolve<LpnLoadDataProvide>()
                : unity.Resolve<ReceiptLoadDataProvide>();
            provide.Init(orderIdInfo);
            // Storing happens after Init, so a failed Init leaves nothing cached; calling
            // CreateProvide directly overwrites an existing entry.
            provides[orderIdInfo.Type + "|" + orderIdInfo.OrderId] = provide;
            return provide;
        }
    }
}
