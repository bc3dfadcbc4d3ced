/*
 * Maps one allocation component keyed by COMPONENT_ID, holding its code and strategy settings as
 * strings, plus one nullable decimal difference quantity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table allocate_component: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(COMPONENT_ID))]
    [Table("allocate_component")]
    public partial class allocate_component
    {
        public decimal? ALLOCATE_DIFF_QTY { get; set; }
        public string ALLOCATE_STRATEGY { get; set; }
        public string ALLOCATE_STOP_CONDITION { get; set; }
        public string COMPONENT_CODE { get; set; }
        public string COMPONENT_ID { get; set; }
        public string GROUP_MODE { get; set; }
        /// <summary>
        /// ORDER_DIFF_QTY is a string, while ALLOCATE_DIFF_QTY is a nullable decimal, so the two
        /// must be read and compared differently.
        /// </summary>
        public string ORDER_DIFF_QTY { get; set; }
        public string PACK_LEVEL { get; set; }
        public string SORT_STRATEGY { get; set; }
    }
}
