using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ProcessAfterSaveDetailInfo
    {
        public ProcessAfterSaveDetailInfo()
        {
        }

        /// <summary>The order and the lines saved, whether to allocate them ("Y") and whether part of them may be allocated.</summary>
        public ProcessAfterSaveDetailInfo(string orderId, List<decimal> lineIds, string isAllocate, bool isAllowedPartAllocate = false)
        {
            OrderId = orderId;
            LineIds = lineIds;
            IsAllocate = isAllocate;
            IsAllowedPartAllocate = isAllowedPartAllocate;
        }

        public string IsAllocate { get; set; }
        public bool IsAllowedPartAllocate { get; set; }
        public List<decimal> LineIds { get; set; }
        public string OrderId { get; set; }
    }
}
