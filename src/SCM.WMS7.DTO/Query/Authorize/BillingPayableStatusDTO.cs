/*
 * One status entry for an invoice: invoice id and type, integer Status and ProcessStatus, a status
 * name, a SeqNo value, execution and audit fields, and a GUID field.
 */
using System;
using System.Collections.Generic;

namespace SCM.WMS7.DTO.Query.Authorize
{
    /// <summary>The billing_invoice_status row as sent to OMS (the columns in Pascal case).</summary>
    public class BillingPayableStatusDTO
    {
        public string CreatedBy { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string ExecuteBy { get; set; }
        public DateTime? ExecuteDate { get; set; }
        public string Guid { get; set; }
        public string InvoiceId { get; set; }
        public string InvoiceType { get; set; }
        /// <summary>
        /// ProcessStatus and Status are ints that read 0 when unset, so an entry never filled in
        /// looks like status 0.
        /// </summary>
        public int ProcessStatus { get; set; }
        public decimal SeqNo { get; set; }
        public int Status { get; set; }
        public string StatusName { get; set; }
        public string UpdatedBy { get; set; }
        public string WhId { get; set; }
    }
}
