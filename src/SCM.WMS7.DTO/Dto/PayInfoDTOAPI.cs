using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Dto
{
    public class PayInfoDTOAPI
    {
        public string billingPay { get; set; }
        public string billingPayDetail { get; set; }
        public string billingPayMac { get; set; }
    }
}
