/*
 * Pairs an LPN with a receiving type, a suggested location and its receipt detail lines in
 * DETAILS.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class ReceiptSearchSuggestLoc
    {
        public List<ReceiptUdfDetailDTO> DETAILS { get; set; }
        public string LPN_ID { get; set; }
        public string RECEIVING_TYPE { get; set; }
        public string SUGGEST_LOC { get; set; }
    }
}
