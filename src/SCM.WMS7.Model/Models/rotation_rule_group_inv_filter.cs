/*
 * Maps each rotation_rule_group_inv_filter row to an EF Core entity keyed by ROTATION_RULE_ID plus
 * LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table rotation_rule_group_inv_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ROTATION_RULE_ID), nameof(LINE_ID))]
    [Table("rotation_rule_group_inv_filter")]
    public partial class rotation_rule_group_inv_filter
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string INV_FIELD { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// OPERATOR and the table and field names are stored as free text. Nothing in this class
        /// checks them against real tables or columns.
        /// </summary>
        public string OPERATOR { get; set; }
        public string ROTATION_RULE_ID { get; set; }
    }
}
