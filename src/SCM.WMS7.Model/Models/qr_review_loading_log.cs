/*
 * Maps one qr_review_loading_log row for EF Core, keyed on GUID alone, so many rows may share one
 * SHIPPING_ORDER_ID and SKU_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table qr_review_loading_log: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("qr_review_loading_log")]
    public partial class qr_review_loading_log
    {
        public string CARRIER { get; set; }
        /// <summary>
        /// The audit columns here are spelled CREATE_BY, CREATE_DATE, UPDATE_BY and UPDATE_DATE,
        /// not CREATED_BY and UPDATED_BY as in the other tables, so code that sets audit fields by
        /// name must handle both spellings.
        /// </summary>
        public string CREATE_BY { get; set; }
        public DateTime? CREATE_DATE { get; set; }
        public string GUID { get; set; }
        public string NUMBER_PLATE { get; set; }
        public DateTime? OPERATOR_DATE { get; set; }
        public string OPERATOR_TYPE { get; set; }
        public string OPERATOR_USER { get; set; }
        public string SCAN_ORDER_NUMBER { get; set; }
        public decimal? SCAN_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string UPDATE_BY { get; set; }
        public DateTime? UPDATE_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
