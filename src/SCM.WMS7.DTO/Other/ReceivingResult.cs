/*
 * Reports the outcome of a receiving call: status strings, message, receipt id, total received
 * quantity, history ids and palletized line.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReceivingResult
    {
        public string ChnStatus { get; set; }
        /// <summary>
        /// DetailStatus maps a decimal key to an int status code.
        /// </summary>
        public Dictionary<decimal, int> DetailStatus { get; set; }
        public string PalletizedLineId { get; set; }
        public List<string> ReceiptDetailHistoryIds { get; set; }
        public string ReceiptID { get; set; }
        public object ReceivingInfo { get; set; }
        public string ResultStatus { get; set; }
        public string Status { get; set; }
        public decimal? TotalReceivedQty { get; set; }
        public string msg { get; set; }
    }
}
