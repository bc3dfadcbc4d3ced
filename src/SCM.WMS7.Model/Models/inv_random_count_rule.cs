/*
 * Maps inv_random_count_rule through EF Core, one row per INV_RANDOM_COUNT_RULE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_random_count_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INV_RANDOM_COUNT_RULE_ID))]
    [Table("inv_random_count_rule")]
    public partial class inv_random_count_rule
    {
        public string INV_RANDOM_COUNT_DIGIT_TYPE { get; set; }
        public string INV_RANDOM_COUNT_DIMENSION { get; set; }
        public decimal? INV_RANDOM_COUNT_RATIO { get; set; }
        public string INV_RANDOM_COUNT_RULE_ID { get; set; }
        public string INV_RANDOM_COUNT_TYPE { get; set; }
        /// <summary>
        /// A string, not a bool, so filters must compare it with the stored text.
        /// INV_RANDOM_COUNT_RATIO above is nullable and yields null in arithmetic while unset.
        /// </summary>
        public string IS_ACTIVE { get; set; }
    }
}
