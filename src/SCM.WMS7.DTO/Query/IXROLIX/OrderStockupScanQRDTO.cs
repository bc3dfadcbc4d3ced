/*
 * Carries the LPN, owner and SKU ids for one order stock-up scan.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.IXROLIX
{
    public class OrderStockupScanQRDTO
    {
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
