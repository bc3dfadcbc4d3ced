/*
 * Maps the table vas_class_type. Each row pairs a FROM lot attribute with a TO lot attribute under
 * a VAS_ORDER_ID, GROUP_ID and SEQ_NO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table vas_class_type: the columns the service layer reads and writes.</summary>
    [Table("vas_class_type")]
    public partial class vas_class_type
    {
        /// <summary>
        /// Each attribute code has a matching _NAME column. Both are plain strings, so nothing
        /// keeps a code and its name in step.
        /// </summary>
        public string FROM_LOT_ATTRIBUTE { get; set; }
        public string FROM_LOT_ATTRIBUTE_NAME { get; set; }
        public string GROUP_ID { get; set; }
        public decimal SEQ_NO { get; set; }
        public string TO_LOT_ATTRIBUTE { get; set; }
        public string TO_LOT_ATTRIBUTE_NAME { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_WORK_NAME { get; set; }
    }
}
