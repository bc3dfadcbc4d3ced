/*
 * Maps batch_edit_model rows keyed by MODEL_ID. Each row names a target table, its key column and
 * type names, all as plain strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table batch_edit_model: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MODEL_ID))]
    [Table("batch_edit_model")]
    public partial class batch_edit_model
    {
        public string MODEL_DTO { get; set; }
        public string MODEL_ID { get; set; }
        public string PR_REMARK { get; set; }
        public string TABLE_NAME { get; set; }
        /// <summary>
        /// A single string, not a list. How several key columns would be written is left to the
        /// code that reads it.
        /// </summary>
        public string TABLE_PRIMARY_KEY { get; set; }
        public string TYPE_NAME { get; set; }
    }
}
