/*
 * Maps rows of the wave_pick_task_customer_loc_cg table to objects keyed by a GUID string, which
 * must be set before insert because no value is generated for it. Several rows may therefore share
 * WAVE_ID, CUSTOMER_ID or SHIPPING_ORDER_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_pick_task_customer_loc_cg: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("wave_pick_task_customer_loc_cg")]
    public partial class wave_pick_task_customer_loc_cg
    {
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string GUID { get; set; }
        public string IS_ALLOCATION_COMPLETED { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string PICK_MODE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// This is a non-nullable int, so a row created without a status is saved as 0.
        /// </summary>
        public int STATUS { get; set; }
        /// <summary>
        /// This is non-nullable, so an unset volume is stored as 0.
        /// </summary>
        public decimal VOLUME { get; set; }
        public string WAVE_ID { get; set; }
    }
}
