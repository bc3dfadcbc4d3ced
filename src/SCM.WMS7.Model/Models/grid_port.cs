/*
 * Maps grid_port rows through EF Core, keyed by GUID, and carries an EfEntityToDtoMapping
 * attribute naming GridPortQueryDTO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table grid_port: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.GridPortQueryDTO))]
    [Table("grid_port")]
    public partial class grid_port
    {
        public string CUSTOMER_ID { get; set; }
        public string GRID_PORT_AREA_ID { get; set; }
        /// <summary>
        /// Not the key; GUID is, so Find takes the GUID.
        /// </summary>
        public string GRID_PORT_ID { get; set; }
        /// <summary>
        /// Nullable decimal, as STATUS is a nullable int, so either may be null in results and
        /// needs a fallback in arithmetic or comparisons.
        /// </summary>
        public decimal? GRID_PORT_SORT { get; set; }
        public string GRID_PORT_TYPE { get; set; }
        public string GRID_PORT_UDF1 { get; set; }
        public string GRID_PORT_ZONE_ID { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Flag held as a string.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string OPERATION_ORDER_ID { get; set; }
        public int? STATUS { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
