/*
 * Maps one allocation rule keyed by ALLOCATE_RULE_ID, holding its warehouse, its active and
 * default flags, and a row version string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table allocate_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ALLOCATE_RULE_ID))]
    [Table("allocate_rule")]
    public partial class allocate_rule
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        /// <summary>
        /// ROW_VERSION is a plain string property that this class does not mark as a concurrency
        /// token, so EF Core does not compare it on save.
        /// </summary>
        public string ROW_VERSION { get; set; }
        public string WH_ID { get; set; }
    }
}
