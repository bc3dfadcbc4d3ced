/*
 * One detail line of a ValidationIn rule, keyed by VALIDATION_IN_RULE_ID and LINE_ID, with its
 * checks held as settings. Most switches are string flags rather than bools.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ValidationInRuleDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// The order, RDH and SKU filters are three plain strings, and nothing here parses or
        /// checks them.
        /// </summary>
        public string OrderFilter { get; set; }
        public string RdhFilter { get; set; }
        public string SkuFilter { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
        public string API_ADDRESS { get; set; }
        public string APPROACHING_EXPIRE_SC { get; set; }
        public string BUYOUT_VALIDATION_SC { get; set; }
        public string CONSTRAINTS_EXCUTE_MODEL { get; set; }
        /// <summary>
        /// EXPIRE_DATE_FLOAT_DAYS is a nullable count that sits beside the string flag
        /// IS_EXPIRE_DATE_FLOAT_DAYS. The two are stored separately, and nothing here keeps them
        /// consistent.
        /// </summary>
        public decimal? EXPIRE_DATE_FLOAT_DAYS { get; set; }
        public string GUID { get; set; }
        public string IS_ENABLE_ASN { get; set; }
        public string IS_EXPIRE_DATE_FLOAT_DAYS { get; set; }
        public string IS_GENERATE_EXTERNAL_LOT { get; set; }
        public string IS_GENERATE_LPN { get; set; }
        public string IS_OVERAGE_VALIDATION_ASN { get; set; }
        public string IS_OVERAGE_VALIDATION_REJECTED { get; set; }
        public string IS_SKU_SUMMARY { get; set; }
        public string IS_VALIDATION_SHELF_LIFE { get; set; }
        public string LIEF_CYCLE_NO_RECEIPT { get; set; }
        public string NONE_CASE_SC { get; set; }
        public string NONE_LPN_SC { get; set; }
        public string OVERAGE_BENCHMAKE { get; set; }
        /// <summary>
        /// PERCENT_OVERAGE_ASN is a nullable int, so a line with no percent set stays null instead
        /// of reading 0.
        /// </summary>
        public int? PERCENT_OVERAGE_ASN { get; set; }
        public string RECEIVING_STRATEGY { get; set; }
        public string RULE_CALL_NAME { get; set; }
        public string TEMPLATE_MSG { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
