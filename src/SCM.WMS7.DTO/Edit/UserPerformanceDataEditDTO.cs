/*
 * One record of a user's work: who worked, on which orders, SKU and work type, with quantities,
 * price, status and the work date and month.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class UserPerformanceDataEditDTO
    {
        public string CREATE_MODE { get; set; }
        public string GUID { get; set; }
        public string USER_ID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string FROM_CODE { get; set; }
        public string OPERATION_DEVICE_TYPE { get; set; }
        public decimal? OPERATION_PRICE { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STATUS { get; set; }
        public string USER_NAME { get; set; }
        public DateTime? WORK_DATE { get; set; }
        public string WORK_MONTH { get; set; }
        public string WORK_ORDER_ID { get; set; }
        /// <summary>
        /// WORK_QTY is the one required number and reads 0 when unset. ORIGINAL_QTY and
        /// OPERATION_PRICE are nullable, and WORK_MONTH is a string held apart from WORK_DATE.
        /// </summary>
        public decimal WORK_QTY { get; set; }
        public string WORK_TYPE_SC { get; set; }
    }
}
