/*
 * Maps each rotation_rule_detail row to an EF Core entity keyed by ROTATION_RULE_ID plus LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table rotation_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ROTATION_RULE_ID), nameof(LINE_ID))]
    [Table("rotation_rule_detail")]
    public partial class rotation_rule_detail
    {
        /// <summary>
        /// EXECUTE_SEQ_NO is a required decimal kept apart from LINE_ID, so a line's key and its
        /// place in the sequence are separate values. New lines write 0 for it unless set.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string ROTATION_FIELD { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string SORT_MODE_SC { get; set; }
        public string TABLE_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
