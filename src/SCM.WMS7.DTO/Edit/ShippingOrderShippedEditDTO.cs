/*
 * Carries a shipped state: an int ORDER_STATUS_SC that reads 0 when unset and a nullable
 * TOTAL_SIGN_QTY.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingOrderShippedEditDTO
    {
        public int ORDER_STATUS_SC { get; set; }
        public decimal? TOTAL_SIGN_QTY { get; set; }
    }
}
