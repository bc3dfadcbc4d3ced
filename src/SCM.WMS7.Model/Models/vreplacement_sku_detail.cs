/*
 * Maps the vreplacement_sku_detail view as a keyless Entity Framework Core type, read without
 * tracking. Each row pairs a replacement order with an order and line (RORDER_ID, RLINE_ID), a SKU
 * and CORDER_QTY.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vreplacement_sku_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vreplacement_sku_detail")]
    public partial class vreplacement_sku_detail
    {
        /// <summary>
        /// CORDER_QTY is non-nullable, so every row the view returns must carry a quantity.
        /// </summary>
        public decimal CORDER_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string REPLACEMENT_ORDER_ID { get; set; }
        public string REPLACEMENT_TYPE { get; set; }
        public string RLINE_ID { get; set; }
        public string RORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
