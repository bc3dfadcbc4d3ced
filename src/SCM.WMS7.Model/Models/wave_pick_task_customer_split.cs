/*
 * Maps rows of the wave_pick_task_customer_split table to objects keyed by a GUID string. Wave,
 * customer and order ids are plain columns, so one order can appear on many rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_pick_task_customer_split: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("wave_pick_task_customer_split")]
    public partial class wave_pick_task_customer_split
    {
        public string AREA_ID { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string GRID_PORT_ID { get; set; }
        public string GRID_PORT_ID_50 { get; set; }
        /// <summary>
        /// This is non-nullable, unlike the other grid-port fields, so an unset line id saves as 0.
        /// </summary>
        public decimal GRID_PORT_LINE_ID { get; set; }
        public string GRID_PORT_RULE_ID { get; set; }
        public string GRID_PORT_TYPE { get; set; }
        public string GUID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// This is a nullable int here, unlike STATUS in wave_pick_task_customer_loc_cg. An unset
        /// status stays NULL rather than becoming 0.
        /// </summary>
        public int? STATUS { get; set; }
        public string UPDATED_BY { get; set; }
        /// <summary>
        /// UPDATED_BY and UPDATED_DATE are not filled by this class, so a row keeps whatever values
        /// the code that saves it writes.
        /// </summary>
        public DateTime? UPDATED_DATE { get; set; }
        public string WAVE_ID { get; set; }
        public string WPTCS_UDF1 { get; set; }
        public string WPTCS_UDF3 { get; set; }
    }
}
