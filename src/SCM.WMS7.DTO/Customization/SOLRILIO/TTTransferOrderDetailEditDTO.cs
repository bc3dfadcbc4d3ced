/*
 * Edits one transfer order line; LINE_ID is required, while ORDER_QTY may be left null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.SOLRILIO
{
    public class TTTransferOrderDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string LOT_ATTR02 { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string TRANSFER_ORDER_ID { get; set; }
    }
}
