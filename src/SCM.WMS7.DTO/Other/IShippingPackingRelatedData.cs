using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public interface IShippingPackingRelatedData
    {
        string ShippingPackingId { get; }
        List<shipping_packing_detail> GetDetails();
        void Register(string shippingPackingId);
        /// <summary>Registers a packing order already read (null clears the registration).</summary>
        void Register(shipping_packing order);
        shipping_packing GetOrder();
        shipping_packing GetPacking(string shippingOrderId);
        List<shipping_packing> GetPackings(List<string> shippingOrderIds);
        List<shipping_packing_detail_list> GetDetailList();
        /// <summary>The packing orders that hold a carton with this number.</summary>
        List<string> GetShippingPackingIds(string cartonNo);
    }
}
