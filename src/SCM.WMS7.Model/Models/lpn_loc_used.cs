/*
 * Maps the lpn_loc_used table for EF Core, keyed by GUID alone, with string code columns and one
 * optional numeric limit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table lpn_loc_used: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("lpn_loc_used")]
    public partial class lpn_loc_used
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string LPN_TYPE_SC { get; set; }
        /// <summary>
        /// PALLET_LOAD_LIMIT_VAL is a nullable decimal, so a row may hold no limit at all.
        /// PALLET_LOAD_LIMIT_VAL_UOM is a separate string column that EF Core does not link to it.
        /// </summary>
        public decimal? PALLET_LOAD_LIMIT_VAL { get; set; }
        public string PALLET_LOAD_LIMIT_VAL_UOM { get; set; }
    }
}
