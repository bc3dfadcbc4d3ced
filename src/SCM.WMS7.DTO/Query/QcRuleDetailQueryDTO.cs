/*
 * One QC rule line: its RECEIPT_TYPE_SC, execution order, SKU and QC quantity bounds, percentage,
 * sampling quantity, strategy and flags.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class QcRuleDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string QC_RULE_ID { get; set; }
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_QC { get; set; }
        public string IS_REJECT_DAMAGE { get; set; }
        /// <summary>
        /// MIN_SKU_QTY and MAX_SKU_QTY are non-nullable and read 0 when unset, but MIN_QC_QTY and
        /// MAX_QC_QTY are nullable, and nothing here keeps a minimum at or below its maximum.
        /// </summary>
        public decimal? MAX_QC_QTY { get; set; }
        public decimal MAX_SKU_QTY { get; set; }
        public decimal? MIN_QC_QTY { get; set; }
        public decimal MIN_SKU_QTY { get; set; }
        public decimal QC_PERCENTAGE { get; set; }
        public string QC_STRATEGY { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public decimal SAMPLING_QTY { get; set; }
        public string WH_ID { get; set; }
    }
}
