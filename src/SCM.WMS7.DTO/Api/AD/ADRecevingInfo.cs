/*
 * Receiving confirmation: who confirmed it and when, a GUID, the operating equipment, the putaway
 * quantity and the receipt id; the date and quantity are nullable.
 */
using System;
namespace SCM.WMS7.DTO.Api.AD
{
    public class ADRecevingInfo
    {
        public string CONFIRM_BY { get; set; }
        public DateTime? CONFIRM_DATE { get; set; }
        public string GUID { get; set; }
        public string OPERATING_EQUIPMENT { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
