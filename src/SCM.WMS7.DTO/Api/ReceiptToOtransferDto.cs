/*
 * Names a receipt with its OWNER_ID and a TO_OWNER_ID; nothing here checks that they differ.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceiptToOtransferDto
    {
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string TO_OWNER_ID { get; set; }
    }
}
