using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VInvLotLocLpnCaseQueryDTO2
    {
        public string INV_WARNING_CODE { get; set; }
        public string INV_WARNING_STATUS { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
    }
}
