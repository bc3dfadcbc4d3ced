/*
 * Maps the v_maintenance_detail_list view with a composite key of MAINTENANCE_ORDER_ID and
 * LINE_ID. Unlike the keyless views, EF Core can therefore track these rows and identifies each
 * one by that pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_maintenance_detail_list: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MAINTENANCE_ORDER_ID), nameof(LINE_ID))]
    [Table("v_maintenance_detail_list")]
    public partial class v_maintenance_detail_list
    {
        /// <summary>
        /// Part of the key, so it must be unique within one maintenance order.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
        public int MAINTENANCE_ORDER_STATUS_SC { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
    }
}
