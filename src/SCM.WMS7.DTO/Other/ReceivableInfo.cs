/*
 * Groups a billing receivable with its detail lines and invoice status records so they travel
 * together.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReceivableInfo
    {
        public List<billing_receivable_detail> Details { get; set; }
        public billing_receivable Receivable { get; set; }
        public List<billing_invoice_status> Status { get; set; }
    }
}
