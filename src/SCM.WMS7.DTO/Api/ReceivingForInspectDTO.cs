/*
 * Carries one received item's identifiers and quantity; ReceivedQty is nullable, so an unset
 * quantity stays null instead of reading as 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceivingForInspectDTO
    {
        public string EXTERNAL_LOT { get; set; }
        public int RECEIVING_TYPE { get; set; }
        public string CASE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ReceivedQty { get; set; }
    }
}
