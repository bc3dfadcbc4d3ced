/*
 * Pairs a receipt status value with its description text, both held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptSkuQueryDTO
    {
        public string RECEIPT_STATUS_SC { get; set; }
        public string RECEIPT_STATUS_SC_DESC { get; set; }
    }
}
