using System.Collections.Generic;

namespace SCM.WMS7.DTO.Api
{
    /// <summary>A receipt's lines to mark, and the radical-material flag to give them.</summary>
    public class ReceiptInfo
    {
        public string ReceiptId { get; set; }
        public List<decimal> LineIds { get; set; }
        public string IsRadicalMaterial { get; set; }
    }
}
