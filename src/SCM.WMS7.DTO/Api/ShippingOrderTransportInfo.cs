/*
 * Carries the transport data of a shipping order: appointment id, carrier, door, driver, trailer
 * number, waybill number and remark, all strings that stay null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingOrderTransportInfo
    {
        public string APPOINTMENT_ORDER_ID { get; set; }
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string DOOR { get; set; }
        public string DRIVER_NAME { get; set; }
        public string SO_REMARK { get; set; }
        public string TRAILER_NUMBER { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
