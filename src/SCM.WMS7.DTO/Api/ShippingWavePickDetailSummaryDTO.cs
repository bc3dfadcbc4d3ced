/*
 * Summarises wave pick details for one SKU at a location and LPN, with a list of pick IDs and a
 * target LPN. TOTAL_ALLOCATED_QTY is never null and defaults to 0, whereas TOTAL_AVAILABLE_QTY may
 * be null. EA_UOM_ID and UOM_ID are held as separate unit fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingWavePickDetailSummaryDTO
    {
        public string EA_UOM_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public List<string> PICK_ID_LIST { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal TOTAL_ALLOCATED_QTY { get; set; }
        public decimal? TOTAL_AVAILABLE_QTY { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
