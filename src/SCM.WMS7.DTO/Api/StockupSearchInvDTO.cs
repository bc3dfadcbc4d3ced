/*
 * Filters inventory by owner, SKU, LPN and case. LOC is a list, so several locations can be given
 * at once.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class StockupSearchInvDTO
    {
        public string CASE_ID { get; set; }
        public List<string> LOC { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
