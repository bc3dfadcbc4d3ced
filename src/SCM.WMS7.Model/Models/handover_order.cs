/*
 * Maps handover_order rows through EF Core, one per HANDOVER_ID, and carries an
 * EfEntityToDtoMapping attribute naming HandoverOrderQueryDTO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table handover_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(HANDOVER_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.HandoverOrderQueryDTO))]
    [Table("handover_order")]
    public partial class handover_order
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CREATED_TYPE { get; set; }
        public string HANDOVER_BY { get; set; }
        public DateTime? HANDOVER_DATE { get; set; }
        /// <summary>
        /// The key, and also the first key part of handover_order_detail.
        /// </summary>
        public string HANDOVER_ID { get; set; }
        public string HANDOVER_STATUS { get; set; }
        public string H_UDF1 { get; set; }
        /// <summary>
        /// TOTAL_ORDER_COUNT, TOTAL_PACKAGE_COUNT and TOTAL_SKU_COUNT are non-nullable decimals
        /// that save 0 unless set; they are plain columns and are not computed here.
        /// </summary>
        public decimal TOTAL_ORDER_COUNT { get; set; }
        public decimal TOTAL_PACKAGE_COUNT { get; set; }
        public decimal TOTAL_SKU_COUNT { get; set; }
        /// <summary>
        /// Nullable, unlike the counts above.
        /// </summary>
        public decimal? TOTAL_WEIGHT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
