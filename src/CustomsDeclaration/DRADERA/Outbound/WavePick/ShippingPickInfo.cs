/*
 * Holds a pick detail and its still-open allocated quantity, which GeneratePickDataProcess lowers
 * as it hands out quantity.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound.WavePick
{
    public class ShippingPickInfo : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        public shipping_pick_detail PickDetail { get; set; }

        public decimal AllocatedQty { get; set; }

        public bool IsSplit { get; set; }

        public string LPN_ID { get; set; }

        public bool IsCompleted { get; set; }
    }
}
