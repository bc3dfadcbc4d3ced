/*
 * Maps shipping_udf, one row per SHIPPING_ORDER_ID, holding a remark, a status and thirty-five
 * free-text SO_UDF columns. ORDER_STATUS_SC is marked NotMapped, so it is 0 on every object a
 * query loads and is never saved. It is separate from the mapped STATUS column, which is a string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_udf: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_ORDER_ID))]
    [Table("shipping_udf")]
    public partial class shipping_udf
    {
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public int ORDER_STATUS_SC { get; set; }
        /// <summary>
        /// SHIPPING_CONTAINER_ID is an ordinary column, not part of the key.
        /// </summary>
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SO_REMARK { get; set; }
        /// <summary>
        /// The SO_UDF properties are listed in text order (1, 10, 11 to 19, 2, 20, ...). This does
        /// not affect mapping, since each maps to the column of its own name, and all of them are
        /// nullable strings.
        /// </summary>
        public string SO_UDF1 { get; set; }
        public string SO_UDF10 { get; set; }
        public string SO_UDF11 { get; set; }
        public string SO_UDF12 { get; set; }
        public string SO_UDF13 { get; set; }
        public string SO_UDF14 { get; set; }
        public string SO_UDF15 { get; set; }
        public string SO_UDF16 { get; set; }
        public string SO_UDF17 { get; set; }
        public string SO_UDF18 { get; set; }
        public string SO_UDF19 { get; set; }
        public string SO_UDF2 { get; set; }
        public string SO_UDF20 { get; set; }
        public string SO_UDF21 { get; set; }
        public string SO_UDF22 { get; set; }
        public string SO_UDF23 { get; set; }
        public string SO_UDF24 { get; set; }
        public string SO_UDF25 { get; set; }
        public string SO_UDF26 { get; set; }
        public string SO_UDF27 { get; set; }
        public string SO_UDF28 { get; set; }
        public string SO_UDF29 { get; set; }
        public string SO_UDF3 { get; set; }
        public string SO_UDF30 { get; set; }
        public string SO_UDF31 { get; set; }
        public string SO_UDF32 { get; set; }
        public string SO_UDF33 { get; set; }
        public string SO_UDF34 { get; set; }
        public string SO_UDF35 { get; set; }
        public string SO_UDF4 { get; set; }
        public string SO_UDF5 { get; set; }
        public string SO_UDF6 { get; set; }
        public string SO_UDF7 { get; set; }
        public string SO_UDF8 { get; set; }
        public string SO_UDF9 { get; set; }
        /// <summary>
        /// STATUS holds text, so comparing it with the int ORDER_STATUS_SC needs a conversion.
        /// </summary>
        public string STATUS { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
