/*
 * One lot-level inventory row: the available quantity per owner, warehouse, zone, location, LPN,
 * case, SKU and lot, plus a picture URL.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class WmsDALotInv
    {
        /// <summary>
        /// Nullable, so a missing quantity is null rather than zero.
        /// </summary>
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string CMD_PIC_URL { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE { get; set; }
    }
}
