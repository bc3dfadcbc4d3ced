/*
 * Maps rows of shipping_container_fbdetail through Entity Framework Core, keyed by the string ID
 * alone, which the caller sets before adding. SHIPPING_CONTAINER_ID and FB_NO are plain columns,
 * not parts of the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_container_fbdetail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("shipping_container_fbdetail")]
    public partial class shipping_container_fbdetail
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string FB_NO { get; set; }
        public string ID { get; set; }
        public string LINE { get; set; }
        /// <summary>
        /// SCONTAINER_QTY is a non-nullable decimal, unlike its nullable namesake in
        /// shipping_container_detail. It defaults to 0, and a NULL column fails on read.
        /// </summary>
        public decimal SCONTAINER_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
