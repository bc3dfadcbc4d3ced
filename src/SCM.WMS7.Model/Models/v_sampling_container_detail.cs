/*
 * Maps the keyless view v_sampling_container_detail for EF Core, with rows read untracked. The
 * line number and both quantities are non-nullable, so the view must never return NULL in them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_sampling_container_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_sampling_container_detail")]
    public partial class v_sampling_container_detail
    {
        public string CASE_ID { get; set; }
        /// <summary>
        /// Non-nullable decimal; a NULL throws on read.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SAMPLING_RESULT { get; set; }
        /// <summary>
        /// SAMPLING_SKU_QTY and SCONTAINER_QTY are non-nullable decimals; nothing here relates one
        /// to the other.
        /// </summary>
        public decimal SAMPLING_SKU_QTY { get; set; }
        public decimal SCONTAINER_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
