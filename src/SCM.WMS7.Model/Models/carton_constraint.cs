/*
 * Maps carton_constraint rows keyed by CARTON_ID alone. Because CARRIER_ID is an ordinary column,
 * one CARTON_ID can hold only one row and therefore one CARRIER_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table carton_constraint: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CARTON_ID))]
    [Table("carton_constraint")]
    public partial class carton_constraint
    {
        /// <summary>
        /// Not part of the key, so changing it updates the existing row in place rather than adding
        /// another.
        /// </summary>
        public string CARRIER_ID { get; set; }
        public string CARTON_ID { get; set; }
        public decimal GROSS_WGT { get; set; }
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal NET_WGT { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? VOLUME_LIMIT { get; set; }
        public decimal? WEIGHT_LIMIT { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
