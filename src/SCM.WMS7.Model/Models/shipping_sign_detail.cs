/*
 * Maps shipping_sign_detail with the long Id as its single key. SHIPPING_SIGN_DETAIL_ID is a plain
 * column, so this mapping does not make it unique.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_sign_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(Id))]
    [Table("shipping_sign_detail")]
    public partial class shipping_sign_detail
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string REMARK { get; set; }
        public string SHIPPING_HISTORY_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_SIGN_DETAIL_ID { get; set; }
        public string SIGN_NUM { get; set; }
        /// <summary>
        /// SIGN_QTY is a non-nullable decimal, so it is 0 on a new object until set, while SIGN_NUM
        /// is held as text.
        /// </summary>
        public decimal SIGN_QTY { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// By EF Core convention a single long key is generated on add, so a new object left at Id
        /// 0 gets its value from the database when saved.
        /// </summary>
        public long Id { get; set; }
    }
}
