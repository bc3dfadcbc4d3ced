/*
 * Identifies a receipt line by external receipt id, PO_ID, PO_LINE_ID and SKU.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROReveivingUpdateDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string PO_ID { get; set; }
        public decimal? PO_LINE_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
