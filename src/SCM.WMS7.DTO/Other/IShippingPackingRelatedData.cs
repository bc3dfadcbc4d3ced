using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public interface IShippingPackingRelatedData
    {
        string ShippingPackingId { get; set; }
        object GetDetails();
        void Register(string shippingPackingId);
        shipping_packing GetOrder();
        object GetPacking(string orderId);
        List<shipping_packing> GetPackings(List<string> shippingOrderIds);
        object GetDetailList();
    }
}
