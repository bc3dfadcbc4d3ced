using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    /// <summary>A line of the YY service's receiving and stock check answer, set member by member (YYService CheckSkuSys, MoveCheckSkuSys, StockCheckInv, SerialReceiving); neither mapped onto the receipt nor filled from it.</summary>
    public class receiptDto
    {
        public DateTime DATE { get; set; }
        public string LOT { get; set; }
        public string LPN { get; set; }
        public string QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string VERSION_ID { get; set; }
    }
}
