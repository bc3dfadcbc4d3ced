/*
 * Holds one QC line's quantity split plus per-LPN damage entries in QcDamageInfos. Nothing here
 * checks that DAMAGE_QTY equals the sum of those entries' QTY values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QC
{
    public class QcProcessInfo
    {
        public decimal CONCESSION_QTY { get; set; }
        public string CONCESSION_REASON { get; set; }
        public decimal DAMAGE_QTY { get; set; }
        public string DAMAGE_REASON_SCS { get; set; }
        public decimal GOOD_QTY { get; set; }
        /// <summary>
        /// IS_SKIP_QC is text, not bool.
        /// </summary>
        public string IS_SKIP_QC { get; set; }
        public decimal? LINE_ID { get; set; }
        public string QC_ID { get; set; }
        public List<QcDamageInfo> QcDamageInfos { get; set; }
        public string REMARK { get; set; }
        public string SKU_ID { get; set; }
    }
}
