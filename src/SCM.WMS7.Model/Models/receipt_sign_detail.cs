/*
 * Entity Framework Core maps this class onto receipt_sign_detail; it carries no [PrimaryKey]
 * attribute and none of its properties is named Id, so EF Core's key conventions find no key among
 * the shown members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_sign_detail: the columns the service layer reads and writes.</summary>
    [Table("receipt_sign_detail")]
    public partial class receipt_sign_detail
    {
        public string GUID { get; set; }
        public string RECEIPT_HISTORY_GUID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SIGNER { get; set; }
        public DateTime? SIGN_DATE { get; set; }
        public string SIGN_NUM { get; set; }
        /// <summary>
        /// Non-nullable decimal, stored as 0 when unset.
        /// </summary>
        public decimal SIGN_QTY { get; set; }
        public string WH_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
