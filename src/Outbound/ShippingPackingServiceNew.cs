using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>The packing service of review: a packing order (shipping_packing) and its cartons.</summary>
    public class ShippingPackingServiceNew : ShippingPackingServiceAbstract
    {
        public ShippingPackingServiceNew(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>The packing order is reviewed: its status has reached Reviewed (packed total equal to the order total) or a later step.</summary>
        public bool IsReviewedCompleted
        {
            get { return Order != null && Order.PACKING_STATUS_SC >= OrderStatus.Reviewed; }
        }

        /// <summary>Every active carton of the packing order is closed (CARTON_STATUS Complete); false when it has none.</summary>
        public bool IsDeatailAllSealPackingCompleted
        {
            get
            {
                if (Order == null)
                {
                    return false;
                }
                var cartons = (shippingPackingRelatedData != null && shippingPackingRelatedData.ShippingPackingId == Order.SHIPPING_PACKING_ID
                        ? shippingPackingRelatedData.GetDetails()
                        : repo.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == Order.SHIPPING_PACKING_ID))
                    .Where(n => n.IS_ACTIVE != "N").ToList();
                return cartons.Count > 0 && cartons.All(n => n.CARTON_STATUS == CartonStatus.Complete);
            }
        }

        /// <summary>The carton rows (shipping_packing_detail) that match the search, one page of them.</summary>
        public List<shipping_packing_detail> SearchPackingDetails(SearchParameters searchParameters)
        {
            return repo.GetByPage<shipping_packing_detail>(searchParameters).ToList();
        }

        /// <summary>The packed lines (shipping_packing_detail_list) that match the search, one page of them.</summary>
        public List<shipping_packing_detail_list> SearchPackingDetailList(SearchParameters searchParameters)
        {
            return repo.GetByPage<shipping_packing_detail_list>(searchParameters).ToList();
        }

        /// <summary>The carton numbers packed for a shipping order, in carton number order.</summary>
        public List<string> GetCartonNosByShippingOrderId(string shippingOrderId)
        {
            return repo.GetQueryableByQuery<shipping_packing_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                .Select(n => n.CARTON_NO).Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>The packing order that holds the carton; null when no packing order has it.</summary>
        public string GetShippingPackingIdByCartonNo(string cartonNo)
        {
            return GetShippingPackingIds(cartonNo).FirstOrDefault();
        }
    }
}
