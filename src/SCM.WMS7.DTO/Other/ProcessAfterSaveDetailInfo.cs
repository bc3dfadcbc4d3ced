using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ProcessAfterSaveDetailInfo
    {
        public string IsAllocate { get; set; }
        public bool IsAllowedPartAllocate { get; set; }
        public List<decimal> LineIds { get; set; }
        public string OrderId { get; set; }
    }
}
