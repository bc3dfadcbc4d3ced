/*
 * Maps the location_converge table keyed by LOC_CONVERGE and pairs it with
 * LocationConvergeQueryDTO through EfEntityToDtoMapping. Each row holds a single LOAD_ID,
 * CUSTOMER_ID and OWNER_ID, so a row links to at most one load at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table location_converge: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOC_CONVERGE))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.LocationConvergeQueryDTO))]
    [Table("location_converge")]
    public partial class location_converge
    {
        public decimal CARGO_ORDER { get; set; }
        public string CARRIER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LOAD_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LOC_CONVERGE_Mode { get; set; }
        /// <summary>
        /// Non-nullable int, as are the decimals CARGO_ORDER and MAX_SKU_VOLUME, so each inserts 0
        /// when unset.
        /// </summary>
        public int LOC_CONVERGE_STATUS { get; set; }
        public string LOC_UDF1 { get; set; }
        public string LOC_UDF2 { get; set; }
        public decimal MAX_SKU_VOLUME { get; set; }
        public string OWNER_ID { get; set; }
        public string ROUTE { get; set; }
        public string STOP { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
