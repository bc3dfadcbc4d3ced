/*
 * Maps sort entries of a count rule to inv_count_sort keyed by INVCOUNT_RULE_ID and LINE_ID, while
 * EXECUTE_SEQ_NO is a separate required decimal, so the key and EXECUTE_SEQ_NO can differ;
 * TABLE_NAME and INV_COUNT_FIELD name the sorted column as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_count_sort: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INVCOUNT_RULE_ID), nameof(LINE_ID))]
    [Table("inv_count_sort")]
    public partial class inv_count_sort
    {
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        public string INV_COUNT_FIELD { get; set; }
        public string INV_COUNT_SORT_MODE { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string TABLE_NAME { get; set; }
    }
}
