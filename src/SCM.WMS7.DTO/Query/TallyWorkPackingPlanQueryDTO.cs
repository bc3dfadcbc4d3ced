/*
 * Carries one case of a work-order packing plan: case IDs and parent links, planned and actual
 * quantities, weights and dimensions, and who packed, weighed, checked and reviewed it and when.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class TallyWorkPackingPlanQueryDTO
    {
        public decimal? ACTUAL_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string CASE_TYPE { get; set; }
        public string CREATE_MODE { get; set; }
        public string FQC_BY { get; set; }
        public DateTime? FQC_DATE { get; set; }
        /// <summary>
        /// GROSS_WGT, NET_WGT and TARE_WGT are plain decimals set independently; nothing here
        /// derives one from the others, so gross 12 and tare 2 leave NET_WGT at 0 until it is set.
        /// </summary>
        public decimal GROSS_WGT { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// The dimensions and VOLUME are nullable and separate; VOLUME is not computed from LENGTH,
        /// WIDTH and HEIGHT here.
        /// </summary>
        public decimal? HEIGHT { get; set; }
        public string IS_CHILD_CASE_ID { get; set; }
        public string IS_PACKING { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal NET_WGT { get; set; }
        public string PACKING_BY { get; set; }
        public DateTime? PACKING_DATE { get; set; }
        public string PARENT_CASE_ID { get; set; }
        public string PARENT_ID { get; set; }
        public decimal? PLAN_QTY { get; set; }
        public string REVIEW_BY { get; set; }
        public DateTime? REVIEW_DATE { get; set; }
        /// <summary>
        /// SEQ_NO and WORK_STATUS are ints that read 0 when unset.
        /// </summary>
        public int SEQ_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal TARE_WGT { get; set; }
        public string TWPP_UDF1 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? VOLUME { get; set; }
        public string WEIGH_BY { get; set; }
        public DateTime? WEIGH_DATE { get; set; }
        public decimal? WIDTH { get; set; }
        public string WORK_ORDER_ID { get; set; }
        public int WORK_STATUS { get; set; }
    }
}
