/*
 * Names a line by a nullable LineId, with a nullable Qty, DeclineType text and a remark.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceiptDetailDeclineDTO
    {
        public string DeclineType { get; set; }
        public decimal? LineId { get; set; }
        public decimal? Qty { get; set; }
        public string Remark { get; set; }
    }
}
