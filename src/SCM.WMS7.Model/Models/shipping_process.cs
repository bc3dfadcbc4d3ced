/*
 * Maps shipping_process, keyed by ORDER_ID alone, so each ORDER_ID has at most one row;
 * SHIPPING_ORDER_ID is an ordinary column and is not part of the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_process: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ORDER_ID))]
    [Table("shipping_process")]
    public partial class shipping_process
    {
        /// <summary>
        /// The IS_ flags below are strings, not booleans, so what they mean lies only in the text
        /// the service layer writes and compares.
        /// </summary>
        public string IS_ORDER_HANDOVER { get; set; }
        public string IS_ORDER_LOADING { get; set; }
        public string IS_ORDER_REVIEW { get; set; }
        public string IS_ORDER_STOCKUP { get; set; }
        public string IS_ORDER_WAVE { get; set; }
        public string IS_ORDER_WAVE_AFTER_ALLOCATE { get; set; }
        public string IS_ORDER_WEIGHT { get; set; }
        /// <summary>
        /// LAST_STATUS is a non-nullable int and reads as 0 on a new object until set.
        /// </summary>
        public int LAST_STATUS { get; set; }
        public string OOPS_GUID { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_OPERATION_FLOW { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string STEP_CODE_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
