using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.Common.Enum
{
    public class PayInfoDTOAPINew
    {
        public string billingPay { get; set; }
        public string billingPayDetail { get; set; }
        public string billingPayMac { get; set; }
        public string billingPayStatus { get; set; }
        public string billingPayable { get; set; }
        public string billingPayableDetail { get; set; }
    }
}
