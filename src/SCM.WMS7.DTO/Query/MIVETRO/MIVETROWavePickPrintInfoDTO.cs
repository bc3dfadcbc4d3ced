/*
 * Top level of a wave pick print: one LPN and customer with a case count, a total quantity, a
 * user, two order user fields, and the per-SKU lines in PICK_DETIAL.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROWavePickPrintInfoDTO
    {
        public int CASE_COUNT { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string LPN_ID { get; set; }
        public List<MIVETROWavePickPrintPickInfoDTO> PICK_DETIAL { get; set; }
        public string SO_UDF11 { get; set; }
        public string SO_UDF12 { get; set; }
        public decimal TOTAL_QTY { get; set; }
        public string USER_ID { get; set; }
    }
}
