/*
 * Maps arrangement headers to inv_arrange keyed by ARRANGE_ID alone, and pairs the entity with
 * InvArrangeQueryDTO through the EfEntityToDtoMapping attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_arrange: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ARRANGE_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.InvArrangeQueryDTO))]
    [Table("inv_arrange")]
    public partial class inv_arrange
    {
        public decimal? ARRANGE_COUNT { get; set; }
        public string ARRANGE_ID { get; set; }
        public decimal? ARRANGE_QTY { get; set; }
        /// <summary>
        /// Non-nullable int, so a new header holds 0 until set, while ARRANGE_COUNT and ARRANGE_QTY
        /// may stay null.
        /// </summary>
        public int ARRANGE_STATUS { get; set; }
        public string CONFIRM_BY { get; set; }
        public DateTime? CONFIRM_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
