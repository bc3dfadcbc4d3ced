/*
 * Pairs an external order ID with a load ID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Base.Output
{
    public class ShippingIdDTO
    {
        public string ExTERNAL_ORDER_ID { get; set; }
        public string LOAD_ID { get; set; }
    }
}
