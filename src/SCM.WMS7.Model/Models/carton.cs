/*
 * Maps carton rows for EF Core, keyed by CARTON_ID. The non-nullable decimals (the weights, the
 * factors and USE_SEQ) read as 0 on a new instance, and a NULL stored in any of them makes EF Core
 * throw when it loads the row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table carton: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CARTON_ID))]
    [Table("carton")]
    public partial class carton
    {
        public decimal CAPACITY_FACTOR { get; set; }
        public string CARTON_GROUP { get; set; }
        public string CARTON_ID { get; set; }
        public string CARTON_TYPE { get; set; }
        public decimal GROSS_WGT { get; set; }
        /// <summary>
        /// LENGTH, WIDTH and HEIGHT are nullable. If any of them is null, a product such as LENGTH
        /// * WIDTH * HEIGHT evaluates to null, not 0, under C# lifted arithmetic.
        /// </summary>
        public decimal? HEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal NET_WGT { get; set; }
        /// <summary>
        /// Null here is distinct from a stored 0, so check HasValue before using the value.
        /// </summary>
        public decimal? QTY_LIMIT { get; set; }
        public decimal TARE_WGT { get; set; }
        public decimal USE_SEQ { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? VOLUME_LIMIT { get; set; }
        public decimal WEIGHT_FACTOR { get; set; }
        public decimal? WEIGHT_LIMIT { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
