/*
 * Pairs a carrier's id with its name; both are strings that stay null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingOrderCarrierEditDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
    }
}
