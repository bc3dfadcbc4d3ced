/*
 * Stores one logged operation on a shipping order, keyed by OPERATION_ID. It records the
 * operation's type, status, parameters, log text and the user who ran it, and every column except
 * the date is a string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_operation: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OPERATION_ID))]
    [Table("shipping_operation")]
    public partial class shipping_operation
    {
        public DateTime? OPERATION_DATE { get; set; }
        public string OPERATION_ID { get; set; }
        public string OPERATION_LOG { get; set; }
        public string OPERATION_NAME { get; set; }
        /// <summary>
        /// OPERATION_PAR and OPERATION_LOG are free strings; the class sets no length or format on
        /// them.
        /// </summary>
        public string OPERATION_PAR { get; set; }
        public string OPERATION_STATUS { get; set; }
        public string OPERATION_TYPE { get; set; }
        public string OPERATION_TYPE_MEMO { get; set; }
        public string OPERATION_USER { get; set; }
        public string OPERATION_USER_NAME { get; set; }
        public string REFERRAL_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
