/*
 * Maps each review_carton_type_detail row to an EF Core entity keyed by the GUID text column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table review_carton_type_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("review_carton_type_detail")]
    public partial class review_carton_type_detail
    {
        public string ADVISE_CARTON { get; set; }
        public string CARTON_NO { get; set; }
        public string CARTON_RULE_ID { get; set; }
        public string CARTON_TYPE { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        /// <summary>
        /// The key is a single string, so one context cannot track two details with the same GUID
        /// text together, whatever shipping order or carton they belong to.
        /// </summary>
        public string GUID { get; set; }
        public decimal? HEIGHT { get; set; }
        public string IS_VIRTUAL_CARTON { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal? MAX_HEIGHT { get; set; }
        public decimal? MAX_LENGTH { get; set; }
        public decimal? MAX_WIDTH { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// THEORY_WEIGHT is required and is 0 in a new instance. CARTON_WEIGHT and TOTAL_GROSS_WGT
        /// beside it may be null, so the two kinds do not behave alike in sums.
        /// </summary>
        public decimal THEORY_WEIGHT { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? VOLUME_LIMIT { get; set; }
        public decimal? WEIGHT_LIMIT { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
