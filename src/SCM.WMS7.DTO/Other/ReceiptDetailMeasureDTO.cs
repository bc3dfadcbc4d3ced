using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    /// <summary>A receipt line's length, width and height to set (batch edit of receipt lines' measures).</summary>
    public class ReceiptDetailMeasureDTO
    {
        public decimal HEIGHT { get; set; }
        public decimal LENGTH { get; set; }
        public decimal LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal WIDTH { get; set; }
    }
}
