/*
 * Confirm input for one tally packing scan: case and child case, SKU, package number, a serial
 * number with its type, NINE_CODE, a GUID and a nullable scanned quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class TallyPackingConfirmDTO
    {
        public string CASE_ID { get; set; }
        public string CHILD_CASE_ID { get; set; }
        public string GUID { get; set; }
        public string NINE_CODE { get; set; }
        public string PKG_NO { get; set; }
        public decimal? SCANNING_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SN { get; set; }
        public string SN_TYPE { get; set; }
    }
}
