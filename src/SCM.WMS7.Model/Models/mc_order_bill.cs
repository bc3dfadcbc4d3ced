/*
 * Maps the mc_order_bill table for EF Core as a keyless entity. Rows can be read through queries,
 * but EF Core does not track them, so edits to loaded objects are not saved, and adding or
 * removing one through the context is rejected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table mc_order_bill: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("mc_order_bill")]
    public partial class mc_order_bill
    {
        public DateTime? ADD_DATE { get; set; }
        public string ADD_WHO { get; set; }
        /// <summary>
        /// BATCH_NUMBER, CASE_QTY, EACH_QTY and ORDER_PRI are nullable decimals, so missing values
        /// load as null.
        /// </summary>
        public decimal? BATCH_NUMBER { get; set; }
        public decimal? CASE_QTY { get; set; }
        public string CITY_ID { get; set; }
        public string DIVISION_ID { get; set; }
        public decimal? EACH_QTY { get; set; }
        public DateTime? EXPIRY_DUE_DATE { get; set; }
        /// <summary>
        /// FLAG is a non-nullable int and ORDER_NUMBER a non-nullable decimal, so a database null
        /// in either column cannot be loaded into these properties.
        /// </summary>
        public int FLAG { get; set; }
        public string INV_KEY_ID { get; set; }
        public string MC_CC_ID { get; set; }
        public string MC_ID { get; set; }
        public string ORDER_ID { get; set; }
        public decimal ORDER_NUMBER { get; set; }
        public decimal? ORDER_PRI { get; set; }
        public string PROVINCE_ID { get; set; }
        public string SEED_LOC_ID { get; set; }
        public string SEED_WALL_ID { get; set; }
        public string SKU_ID { get; set; }
        public string STORER_ID { get; set; }
        /// <summary>
        /// WCS_CREATE_TIME, ADD_DATE and EXPIRY_DUE_DATE are nullable dates, read as null when the
        /// column is empty.
        /// </summary>
        public DateTime? WCS_CREATE_TIME { get; set; }
        public string WH_ID { get; set; }
    }
}
