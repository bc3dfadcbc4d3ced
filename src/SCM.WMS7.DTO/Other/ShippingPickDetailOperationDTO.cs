/*
 * Bundles a pick id, owner and shipping order with the list of pick detail rows it applies to.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ShippingPickDetailOperationDTO
    {
        public string OWNER_ID { get; set; }
        public string PICK_ID { get; set; }
        public ShippingOrderEditDTO SHIPPING_ORDER { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// Written with global:: since the row type lives in the Query namespace.
        /// </summary>
        public List<global::SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> SHIPPING_PICK_DETAIL { get; set; }
    }
}
