/*
 * Requests waybill information for a print id and a carrier; IsGetWayBill defaults to false.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Desk
{
    public class OutReviewWayBillInfoRequestDTO
    {
        public string CarrierId { get; set; }
        public bool IsGetWayBill { get; set; }
        public string PrintId { get; set; }
    }
}
