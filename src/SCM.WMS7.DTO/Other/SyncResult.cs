/*
 * Carries the outcome of one sync step: ids, error text and code, captured exception, exec,
 * success and fail counts, a string success flag and an untyped DATA payload.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SyncResult
    {
        /// <summary>
        /// Typed as object, so readers must cast it back to whatever type was stored.
        /// </summary>
        public object DATA { get; set; }
        public string DATA_ID { get; set; }
        public string DATA_LINE_ID { get; set; }
        public string ERROR_MSG { get; set; }
        public string ERROR_MSG_CODE { get; set; }
        public global::System.Exception ExceptionInfo { get; set; }
        public decimal ExcessQty { get; set; }
        public int ExecCount { get; set; }
        public int FailCount { get; set; }
        public bool IS_CANCEL { get; set; }
        /// <summary>
        /// A string rather than a bool; compare it with IS_OK_Y or IS_OK_N, and note it is null
        /// until set, matching neither.
        /// </summary>
        public string IS_OK { get; set; }
        public const string IS_OK_N = "N";
        public const string IS_OK_Y = "Y";
        public bool IsLastCaseId { get; set; }
        public string LOG_ID { get; set; }
        public string NEW_ID { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public string OTHER_INFO { get; set; }
        public string ShippingOrderId { get; set; }
        public int SucCount { get; set; }
        public string WH_ID { get; set; }
        public string extentdDATA { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
