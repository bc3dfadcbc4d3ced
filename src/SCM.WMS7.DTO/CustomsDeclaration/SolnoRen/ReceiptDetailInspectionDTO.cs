/*
 * Inspection request for one receipt line: an INSPECTION_QTY that is not nullable, with IS_URGENT
 * and PRIORITY held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class ReceiptDetailInspectionDTO
    {
        public decimal INSPECTION_QTY { get; set; }
        public string IS_URGENT { get; set; }
        public decimal? LINE_ID { get; set; }
        public string PRIORITY { get; set; }
    }
}
