/*
 * Maps rows of serial_intercept to objects through Entity Framework Core. The string GUID is the
 * whole key, and EF does not generate string keys, so it must be filled before the row is added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table serial_intercept: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("serial_intercept")]
    public partial class serial_intercept
    {
        public string GUID { get; set; }
        public DateTime? INTERCEPT_DATE { get; set; }
        public string INTERCEPT_ORDER_ID { get; set; }
        public string INTERCEPT_TYPE_SC { get; set; }
        public string IS_INTERCEPT { get; set; }
        public string OPERATOR_BY { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// STATUS is text here, unlike the int STATUS of seal, so its values compare as strings.
        /// </summary>
        public string STATUS { get; set; }
    }
}
