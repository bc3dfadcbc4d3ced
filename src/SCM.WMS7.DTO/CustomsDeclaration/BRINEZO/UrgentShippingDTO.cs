/*
 * Carries an urgent shipping request: an inventory search, the order lines to ship, and a required
 * total quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public class UrgentShippingDTO
    {
        public UrgentShippingInventorySearchDTO INVENTORY_SEARCH { get; set; }
        public List<UrgentShippingOrderDetailDTO> SHIPPING_ORDER_DETAIL_LIST { get; set; }
        public decimal SHIPPING_QTY { get; set; }
    }
}
