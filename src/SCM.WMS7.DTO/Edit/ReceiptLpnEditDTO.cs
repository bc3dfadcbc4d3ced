/*
 * Identifies a receipt line by RECEIPT_ID and a string LINE_ID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptLpnEditDTO
    {
        public string LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
