/*
 * Maps data_default_rule_detail rows keyed by DATA_DEFAULT_RULE_ID then LINE_ID, so one rule holds
 * many lines, each with its own CONSTRAINT_ID, ORDER_TYPE_SC and IS_ACTIVE.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table data_default_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DATA_DEFAULT_RULE_ID), nameof(LINE_ID))]
    [Table("data_default_rule_detail")]
    public partial class data_default_rule_detail
    {
        public string CONSTRAINT_ID { get; set; }
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_TYPE_SC { get; set; }
    }
}
