/*
 * Records plan status entries in inv_count_plan_status, keyed by INV_COUNT_PLAN_ID together with
 * STATUS, so a plan holds at most one row per status value; adding status 2 twice for the same
 * plan collides on the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_count_plan_status: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INV_COUNT_PLAN_ID), nameof(STATUS))]
    [Table("inv_count_plan_status")]
    public partial class inv_count_plan_status
    {
        public DateTime? EXECUTE_DATE { get; set; }
        public string INV_COUNT_PLAN_ID { get; set; }
        public decimal SEQ_NO { get; set; }
        public int STATUS { get; set; }
        public string STATUS_NAME { get; set; }
        public string UPDATED_BY { get; set; }
    }
}
