/*
 * Pairs an order ID with a shipment ID, both held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class TMSOrderReqeustDTO
    {
        public string ORDER_ID { get; set; }
        public string SHIPMENT_ID { get; set; }
    }
}
