/*
 * Maps task_generate_detail_excute rows for EF Core; the string GUID is the key, and EF Core does
 * not generate string keys, so callers must set it before insert.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_generate_detail_excute: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("task_generate_detail_excute")]
    public partial class task_generate_detail_excute
    {
        public string GUID { get; set; }
        /// <summary>
        /// Non-nullable, so if it is left unset it is saved as 0.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string PARENT_GUID { get; set; }
        public string TASK_GENERATION_RULE_ID { get; set; }
        public string EXECUTE_STATUS { get; set; }
    }
}
