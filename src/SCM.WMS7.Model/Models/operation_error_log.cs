/*
 * Maps operation_error_log, one recorded operation failure with its module, function, interface,
 * device type, order and error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table operation_error_log: the columns the service layer reads and writes.</summary>
    [Table("operation_error_log")]
    public partial class operation_error_log
    {
        /// <summary>
        /// Unlike most tables here, this class declares no PrimaryKey attribute. Property names map
        /// to column names, so the OPEARTION_ spelling must be kept as written.
        /// </summary>
        public string OPEARTION_FUNCTION { get; set; }
        public string OPEARTION_INTERFACE_NAME { get; set; }
        public string OPEARTION_MODULE { get; set; }
        public string OPERATION_DEVICE_TYPE { get; set; }
        public string OPERATION_ERROR_CONTENT { get; set; }
        public string OPERATION_NAME { get; set; }
        public string OPERATION_TYPE { get; set; }
        public string ORDER_ID { get; set; }
    }
}
