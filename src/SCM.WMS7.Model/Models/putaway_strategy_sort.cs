/*
 * Holds one putaway_strategy_sort row for EF Core, keyed on PUTAWAY_STRATEGY_ID then LINE_ID in
 * the same way as putaway_strategy_detail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table putaway_strategy_sort: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PUTAWAY_STRATEGY_ID), nameof(LINE_ID))]
    [Table("putaway_strategy_sort")]
    public partial class putaway_strategy_sort
    {
        /// <summary>
        /// EXECUTE_SEQ_NO, LINE_ID, SORT_FUNCTION and SORT_WEIGHT are non-nullable decimals. An
        /// unset value is saved as 0, and a NULL in any of these columns fails when the row is
        /// read.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string FIELD_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string PUTAWAY_STRATEGY_FIELD { get; set; }
        public string PUTAWAY_STRATEGY_FIELD_DES { get; set; }
        public string PUTAWAY_STRATEGY_ID { get; set; }
        public string PUTAWAY_STRATEGY_SORT_MODE { get; set; }
        public decimal SORT_FUNCTION { get; set; }
        public decimal SORT_WEIGHT { get; set; }
        public string TABLE_NAME { get; set; }
        public string TABLE_NAME_DESC { get; set; }
    }
}
