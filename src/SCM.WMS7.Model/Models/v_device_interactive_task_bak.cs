/*
 * Reads rows of the v_device_interactive_task_bak view as keyless, untracked objects. Its
 * properties match v_device_interactive_task in name and type, one for one, so a row from either
 * view can be copied to the other property by property. EF Core never saves changes to these
 * objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_device_interactive_task_bak: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_device_interactive_task_bak")]
    public partial class v_device_interactive_task_bak
    {
        public string CARRY_RULE_ID { get; set; }
        public string CARRY_TASK_ID { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? DATE_SOURCE { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string DEVICE_OPERATION { get; set; }
        public string DEVICE_RULE_KEY { get; set; }
        public string DEVICE_TASK_TYPE { get; set; }
        public string DEVICE_TYPE { get; set; }
        public string DIT_UDF1 { get; set; }
        public string DIT_UDF2 { get; set; }
        public string DIT_UDF4 { get; set; }
        public string DIT_UDF5 { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public string EQUIPMENT_TYPE { get; set; }
        public string EXCEPTION_MESSAGE { get; set; }
        /// <summary>
        /// Non-nullable int, as in v_device_interactive_task; a NULL in the view makes loading the
        /// row throw.
        /// </summary>
        public int EXECUTE_STATUS { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string MODULE { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? PASSAGE { get; set; }
        public decimal? PRIORITY { get; set; }
        public string PUTAWAY_PORT_LOC { get; set; }
        public string SHIPPING_PORT_LOC { get; set; }
        public string SHIPPING_PORT_TYPE { get; set; }
        public string TASK_EXECUTE_MODE { get; set; }
        public string TASK_GROUP_ID { get; set; }
        public string TASK_ISSUED_MODE { get; set; }
        public string TASK_PUSH_MODE { get; set; }
        public string TASK_TYPE { get; set; }
        public decimal? TOTAL_EXECUTE_QTY { get; set; }
        /// <summary>
        /// Non-nullable total beside the nullable TOTAL_EXECUTE_QTY, with the same types as in
        /// v_device_interactive_task so the two classes stay interchangeable.
        /// </summary>
        public decimal TOTAL_TASK_QTY { get; set; }
        public string TO_LOC { get; set; }
        public string TRANSACTION_ID { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// Nullable int, kept the same type as in v_device_interactive_task so values move between
        /// the classes without conversion.
        /// </summary>
        public int? VERSION { get; set; }
    }
}
