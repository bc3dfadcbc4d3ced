/*
 * Carries a container id and its nullable total case quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingContainerApiEditDTO
    {
        public string SHIPPING_CONTAINER_ID { get; set; }
        public decimal? TOTAL_CASE_QTY { get; set; }
    }
}
