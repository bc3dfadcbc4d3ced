/*
 * Reports a pick's order status for one shipping order and its external order, with two pick UDFs,
 * one order UDF and an update time. ORDER_STATUS_SC is an int that defaults to 0.
 */
using System;
namespace SCM.WMS7.DTO.Api.SonyApiDTO
{
    public class B2CPickInfo
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string PICK_UDF3 { get; set; }
        public string PICK_UDF4 { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SO_UDF15 { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
