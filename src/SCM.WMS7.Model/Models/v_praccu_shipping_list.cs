/*
 * Maps the keyless view v_praccu_shipping_list for EF Core, one property per column of the same
 * name. Rows are read untracked with no key. Status is an int while type and count-like columns
 * are strings, so a maintainer must match each property's CLR type when filtering or sorting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_praccu_shipping_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_praccu_shipping_list")]
    public partial class v_praccu_shipping_list
    {
        public string CARRIER_NAME { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ADDRESS { get; set; }
        public string CUSTOMER_COUNTY { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string CUSTOMER_STATE { get; set; }
        /// <summary>
        /// Held as a string, so sorting is textual: "10" orders before "9". Arithmetic needs
        /// parsing first.
        /// </summary>
        public string DETAIL_CNT { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// HAS_INJECT and IS_CANCEL are string flags with no bool conversion here, so tests must
        /// compare text.
        /// </summary>
        public string HAS_INJECT { get; set; }
        public string IS_CANCEL { get; set; }
        /// <summary>
        /// Non-nullable int, whereas ORDER_TYPE_SC is a string. A NULL status makes materialization
        /// throw.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        /// <summary>
        /// Nullable; filters on it in C# must allow for rows without a requested date.
        /// </summary>
        public DateTime? REQUEST_SHIP_DATE { get; set; }
        public string RETURN_VENDOR_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SO_REMARK { get; set; }
        public string SO_UDF1 { get; set; }
        public string SO_UDF11 { get; set; }
        public string SO_UDF13 { get; set; }
        public string SO_UDF15 { get; set; }
        public string SO_UDF16 { get; set; }
        public string SO_UDF2 { get; set; }
        public string SO_UDF25 { get; set; }
        public string SO_UDF7 { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
    }
}
