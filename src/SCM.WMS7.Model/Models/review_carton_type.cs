/*
 * Maps each review_carton_type row to an EF Core entity keyed by the ADVISE_CARTON text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table review_carton_type: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ADVISE_CARTON))]
    [Table("review_carton_type")]
    public partial class review_carton_type
    {
        public string ADVISE_CARTON { get; set; }
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        /// <summary>
        /// USED_QTY is the one non-nullable number here. A new row writes 0 for it unless set,
        /// whereas the size and limit columns stay null when left empty.
        /// </summary>
        public decimal USED_QTY { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? VOLUME_LIMIT { get; set; }
        public decimal? WEIGHT_LIMIT { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
