using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.Common.Enum
{
    public class RecInfoDTOAPINew
    {
        public string billingRec { get; set; }
        public string billingRecDetail { get; set; }
        public string billingRecMac { get; set; }
        public List<global::SCM.WMS7.DTO.Query.BillingRecStatementStatusQueryDTO> billingRecStatus { get; set; }
        public string billingReceivable { get; set; }
        public string billingReceivableDetail { get; set; }
    }
}
