using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReceiptRelatedData
    {
        public bool IsNoTracking { get; set; }
        public bool IsRegistered { get; set; }
        public decimal? LineId { get; set; }
        public string OrderId { get; set; }
    }
}
