/*
 * Reports VASED_QTY of a SKU at a given location, LPN and case, with its lot attributes held in
 * LotInfo; the quantity is nullable.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class VasOrderReceivedReqeustDTO
    {
        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public LotAttributeDTO LotInfo { get; set; }
        public string SKU_ID { get; set; }
        public decimal? VASED_QTY { get; set; }
    }
}
