using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Brirario
{
    public class ReceiptSimplifyDTO
    {
        public string Ownerid { get; set; }
        public bool Receiptid { get; set; }
        public string Skuid { get; set; }
    }
}
