using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS
{
    /// <summary>
    /// Value-added-service charges raised outside the order flow (manual and timed), in the given work context.
    /// </summary>
    public class ChargeVasJob
    {
        private readonly IWmsWorkContext unity;

        public ChargeVasJob(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The free-storage charge of a shipped order: the storage history of its shipped lines (days in stock past the
        /// owner's free storage days, BaseInfoService.ShipCreatInventoryHistory), once per order - an order already
        /// flagged IS_BILLING "Y" or with nothing shipped is left alone.
        /// </summary>
        public void FreeStorageCharge(string shippingOrderId)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var order = repo.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            if (order == null || order.IS_BILLING == "Y")
            {
                return;
            }
            var shipped = repo.GetByQuery<shipping_detail_history>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.SHIPPED_QTY > 0);
            if (!shipped.Any())
            {
                return;
            }
            var details = WmsAutoMapper.Mapper.Map<List<shipping_detail_history>, List<ShippingDetailHistoryQueryDTO>>(shipped);
            unity.Resolve<BaseInfoService>().ShipCreatInventoryHistory(details);
        }
    }
}
