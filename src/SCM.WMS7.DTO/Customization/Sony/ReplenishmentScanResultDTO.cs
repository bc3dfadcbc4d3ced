/*
 * Reports scan progress for one order: separate finished flags for case, SKU and whole-order
 * scanning, plus the order identifiers.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Sony
{
    public class ReplenishmentScanResultDTO
    {
        public bool CASE_SCAN_IS_FINISHED { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public bool ORDER_SCAN_IS_FINISHED { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public bool SKU_SCAN_IS_FINISHED { get; set; }
    }
}
