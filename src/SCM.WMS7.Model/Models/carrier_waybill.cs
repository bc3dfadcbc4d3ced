/*
 * Maps carrier_waybill rows for EF Core with a two-part key, CARRIER_ID then WAYBILL_NO. Because
 * of this key, the same WAYBILL_NO can appear once under each CARRIER_ID but only once per
 * carrier.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table carrier_waybill: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CARRIER_ID), nameof(WAYBILL_NO))]
    [Table("carrier_waybill")]
    public partial class carrier_waybill
    {
        public string CARRIER_ID { get; set; }
        public string CARTON_NO { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CW_UDF10 { get; set; }
        public string CW_UDF5 { get; set; }
        public string CW_UDF6 { get; set; }
        public string CW_UDF7 { get; set; }
        public string CW_UDF8 { get; set; }
        public string CW_UDF9 { get; set; }
        /// <summary>
        /// A string column, not bool, so its values are compared as text.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string PRINT_TEMPLATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SUB_ORDER { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// Second key part. DbSet.Find takes key values in the order the PrimaryKey attribute lists
        /// them, not the order of the properties, so the call is Find(carrierId, waybillNo).
        /// </summary>
        public string WAYBILL_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
