/*
 * Holds an LPN ID and a SKU ID from one receipt detail history row.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Request.CustomsDeclaration.Inb
{
    public class ReceiptDetailHistory2Dto
    {
        public string LPN_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
