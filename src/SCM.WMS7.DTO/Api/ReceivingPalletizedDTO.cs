using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceivingPalletizedDTO
    {
        public string lineId { get; set; }
        public string loc { get; set; }
        public global::SCM.WMS7.DTO.Query.LotAttributeDTO lotDto { get; set; }
        public string lpn { get; set; }
        public string qty { get; set; }
        public string receiptId { get; set; }
        public string skuId { get; set; }
    }
}
