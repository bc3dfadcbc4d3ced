/*
 * Carries one recorded QC input line. Its quantity is split into GOOD_QTY, DAMAGE_QTY and
 * CONCESSION_QTY, each with matching reasons, and the line is tied to a receipt line, an LPN, a
 * case and a SKU.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class QcInputDetailHistoryDTO
    {
        /// <summary>
        /// Every quantity here is decimal?, so a missing quantity stays null, and only LINE_ID
        /// reads 0 until set. Nothing on this type checks that the split quantities add up to
        /// QC_QTY or QCD_QTY.
        /// </summary>
        public decimal? CONCESSION_QTY { get; set; }
        public string CONCESSION_REASON { get; set; }
        public decimal? DAMAGE_QTY { get; set; }
        public string DAMAGE_REASON_SC { get; set; }
        public decimal? GOOD_QTY { get; set; }
        public decimal LINE_ID { get; set; }
        public string LPN_ID { get; set; }
        public decimal? QCD_QTY { get; set; }
        public string QCD_REMARK { get; set; }
        public string QCD_UDF2 { get; set; }
        public string QC_BY { get; set; }
        public DateTime? QC_DATE { get; set; }
        public string QC_ID { get; set; }
        public decimal? QC_QTY { get; set; }
        public string QC_RESULT_SC { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SKU_ID { get; set; }
        public string CASE_ID { get; set; }
    }
}
