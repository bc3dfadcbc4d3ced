/*
 * Carries a single SHIPPING_ORDER_ID string and nothing else, with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TALNEDORShippingOrderEditDTO
    {
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
