/*
 * A reduced receipt row holding owner, receipt and SKU ids, all strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Brirario
{
    public class ReceiptSimplifyDTO
    {
        public string Ownerid { get; set; }
        public string Receiptid { get; set; }
        public string Skuid { get; set; }
    }
}
